#!/usr/bin/env python3
# Stand-in for the humidity/temperature logger device (its I2C EEPROM behind a serial line).
# The real device can't be had here. This serves the requests that EepRomCtrl sends on a
# pseudo-terminal linked as COM<n> in the current folder, which .NET's SerialPort opens as a path.
# Usage: python3 stubs/i2c_eeprom_device.py COM<n> [image]
import os
import pty
import sys
import tty

WHO, DEVINFO, STARTDATE, READ, ERASE = 0x40, 0x28, 0x29, 0x24, 0x5B


class Device:
    def __init__(self, image):
        self.memory = bytearray(image) if image is not None else bytearray(b"\xff" * 16 * 1024)
        self.page_size = 64
        self.interval = 1
        self.start_date = bytes(6)

    def answer(self, cmd, payload):
        if cmd == WHO:
            return b"I2CEEPROM\n"
        address = (payload[0] << 8) + payload[1]
        length = (payload[2] << 8) + payload[3]
        data = payload[4:]
        block = None
        if cmd == DEVINFO:
            if address == 1:
                size = data[0] * 1024
                self.memory = self.memory[:size] + b"\xff" * (size - len(self.memory))
                self.page_size = data[1]
            elif address == 2:
                self.interval = data[0]
            top = (len(self.memory) - 1) & 0xFFFF
            block = bytes([top >> 8, top & 0xFF, self.page_size, self.interval])
        elif cmd == STARTDATE:
            if address == 1:
                self.start_date = bytes(data[:6])
            block = self.start_date
        elif cmd == READ:
            block = bytes(self.memory[address:address + length]).ljust(length, b"\xff")
        elif cmd == ERASE:
            self.memory = bytearray(data[0:1] * len(self.memory))
        else:
            return b""
        return bytes([cmd]) + b"\n" + (block + b"\n" if block is not None else b"")


def decode(line):
    pairs = line[1:]
    return line[0], bytes(((pairs[i] - 65) << 4) | (pairs[i + 1] - 65) for i in range(0, len(pairs) - 1, 2))


def main():
    port = sys.argv[1]
    image = None
    if len(sys.argv) > 2:
        with open(sys.argv[2], "rb") as f:
            image = f.read()
    device = Device(image)
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    print("%s ready on %s" % (port, os.ttyname(slave)), flush=True)
    pending = b""
    while True:
        pending += os.read(master, 4096)
        while b"\n" in pending:
            line, pending = pending.split(b"\n", 1)
            if line:
                os.write(master, device.answer(*decode(line)))


if __name__ == "__main__":
    main()
