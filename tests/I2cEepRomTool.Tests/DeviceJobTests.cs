/*
 * Runs the built tool against a DeviceStandIn process that serves a memory image on its own COM
 * port, and checks what the tool prints. Image makes 1024 bytes, shown by default as 8Kbit
 * (1KByte), and Dump renders an image in the layout the d command should print. Each test uses a
 * distinct port, and settings written by one run are read back by the next run on the same device.
 */
namespace I2cEepRomTool.Tests
{
	using System.Linq;
	using System.Text;
	using Xunit;

	public class DeviceJobTests
	{
		private static byte[] Image(byte fill)
		{
			return Enumerable.Repeat(fill, 1024).ToArray();
		}

		private static string Dump(byte[] image)
		{
			StringBuilder dump = new StringBuilder();

			for (int i = 0; i < image.Length; i += 16)
			{
				// Sixteen bytes per line as upper-case hex pairs split by spaces, each line ending
				// in a newline.
				dump.Append(string.Join(" ", image.Skip(i).Take(16).Select(b => b.ToString("X2")))).Append('\n');
			}

			return dump.ToString();
		}

		[Fact]
		public void ComAloneShowsTheSettings()
		{
			using (DeviceStandIn device = new DeviceStandIn("COM11", Image(0xFF)))
			{
				var (output, exitCode) = ToolRunner.Run(device.Folder, "-com11");

				Assert.Equal(0, exitCode);
				Assert.Contains("メモリ容量  : 8Kbit (1KByte)\n  ページサイズ: 64byte\n  測定間隔    : 1分ごと\n  測定開始日時: 0/00/00 - 00:00", output);
			}
		}

		[Fact]
		public void MemoryAndPageSizeAreSetAndKept()
		{
			using (DeviceStandIn device = new DeviceStandIn("COM12", Image(0xFF)))
			{
				// The second run passes only -com12, so the sizes must come from the device, not
				// the arguments.
				Assert.Contains("16Kbit (2KByte)\n  ページサイズ: 32byte", ToolRunner.Run(device.Folder, "-com12 -m16 -p32").Output);
				Assert.Contains("16Kbit (2KByte)\n  ページサイズ: 32byte", ToolRunner.Run(device.Folder, "-com12").Output);
			}
		}

		[Fact]
		public void MemoryOrPageSizeAloneKeepsTheOther()
		{
			using (DeviceStandIn device = new DeviceStandIn("COM13", Image(0xFF)))
			{
				Assert.Contains("8Kbit (1KByte)\n  ページサイズ: 32byte", ToolRunner.Run(device.Folder, "-com13 -p32").Output);
				Assert.Contains("16Kbit (2KByte)\n  ページサイズ: 32byte", ToolRunner.Run(device.Folder, "-com13 -m16").Output);
			}
		}

		[Fact]
		public void IntervalAndStartDateAreSet()
		{
			using (DeviceStandIn device = new DeviceStandIn("COM14", Image(0xFF)))
			{
				var (output, exitCode) = ToolRunner.Run(device.Folder, "-com14 -t30 -d201310061830");

				Assert.Equal(0, exitCode);
				Assert.Contains("測定間隔    : 30分ごと\n  測定開始日時: 2013/10/06 - 18:30", output);
			}
		}

		[Fact]
		public void RecordsAreShownInIndexOrder()
		{
			byte[] image = Image(0xFF);
			// Each record is seven bytes: two index bytes, days, hours, minutes, humidity,
			// temperature, so the first reads "2: 1-10-05 60%RH 22'C". The expected list puts
			// index 1 first and leaves out the repeated index 2 and the record with 0xFF days.
			new byte[]
			{
				2, 0, 1, 10, 5, 60, 22,
				1, 0, 0, 3, 4, 55, 21,
				2, 0, 9, 9, 9, 9, 9,
				3, 0, 0xFF, 1, 1, 1, 1,
			}.CopyTo(image, 0);
			image[1022] = 4;
			image[1023] = 0;

			using (DeviceStandIn device = new DeviceStandIn("COM15", image))
			{
				var (output, exitCode) = ToolRunner.Run(device.Folder, "-com15 r");

				Assert.Equal(0, exitCode);
				Assert.Contains("測定開始日時: 0/00/00 - 00:00\nidx: 経過日数-時間-分 相対湿度%RH 温度'C\n"
								+ "1: 0-03-04 55%RH 21'C\n2: 1-10-05 60%RH 22'C\nPress any key.", output);
			}
		}

		[Fact]
		public void DumpShowsTheMemoryAsHex()
		{
			// Multiplying by 7 and truncating to a byte varies every line, e.g. byte 37 is 259 -
			// 256 = 3.
			byte[] image = Enumerable.Range(0, 1024).Select(i => (byte)(i * 7)).ToArray();

			using (DeviceStandIn device = new DeviceStandIn("COM16", image))
			{
				var (output, exitCode) = ToolRunner.Run(device.Folder, "-com16 d");

				Assert.Equal(0, exitCode);
				Assert.Contains("\n" + Dump(image) + "Press any key.", output);
			}
		}

		[Fact]
		public void EraseFillsTheMemoryWithFF()
		{
			using (DeviceStandIn device = new DeviceStandIn("COM17", Image(0x00)))
			{
				Assert.Equal(0, ToolRunner.Run(device.Folder, "-com17 e").ExitCode);
				// The dump is a separate run, so the 0xFF fill must have been written to the
				// device.
				Assert.Contains("\n" + Dump(Image(0xFF)) + "Press any key.", ToolRunner.Run(device.Folder, "-com17 d").Output);
			}
		}

		[Fact]
		public void ErrorPathsEndAsTheToolSays()
		{
			using (DeviceStandIn device = new DeviceStandIn("COM18", Image(0xFF)))
			{
				var (output, exitCode) = ToolRunner.Run(device.Folder, "-com19");
				Assert.Equal(1, exitCode);
				Assert.Contains("COM19 open error.", output);

				(output, exitCode) = ToolRunner.Run(device.Folder, "-com18 -m0");
				Assert.Equal(0, exitCode);
				Assert.Contains("8Kbit (1KByte)\n  ページサイズ: 64byte", output);

				// The port stays open but nothing answers, which the tool reports as NG.
				device.Freeze();
				(output, exitCode) = ToolRunner.Run(device.Folder, "-com18");
				Assert.Equal(1, exitCode);
				Assert.Contains("COM18 NG.", output);
			}
		}
	}
}
