/*
 * A Windows console tool that talks to a serial-attached I2C EEPROM data logger. Program.Main
 * reads the command line through CommandLineMgr into the static App fields, opens the port, and
 * checks the device with a WHO handshake. It then reads the current settings into App's Current
 * values and writes any given options back through EepRomCtrl. Last, it runs one erase or read
 * command, and DataDisplay prints the read bytes. Each EepRomCtrl request sends an ASCII-encoded
 * command line, waits for an echoed acknowledgement line, then reads a fixed-length raw binary
 * reply.
 */
namespace ModifiedSerialPort
{
	using System;
	using System.IO;
	using System.IO.Ports;

	/// <summary>
	/// SerialPort subclass that keeps hold of the stream it opened, so Dispose can close that
	/// stream itself before the base class disposes.
	/// </summary>
	class MSerialPort : SerialPort
	{
		/// <summary>
		/// Static, so it is shared by every instance; the constructor resets it to null and the
		/// latest Open overwrites it.
		/// </summary>
		static Stream openedBaseStream = null;

		public  MSerialPort() : base()
		{
			openedBaseStream = null;
		}

		/// <summary>
		/// Declared without override, so this version runs only when called through an MSerialPort
		/// reference; it captures BaseStream right after the base open succeeds.
		/// </summary>
		public void Open()
		{
			base.Open();

			openedBaseStream = BaseStream;
		}

		/// <summary>
		/// Closes the captured stream first and ignores UnauthorizedAccessException from that
		/// close, so base.Dispose always runs afterwards.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (openedBaseStream != null)
				{
					openedBaseStream.Close();
				}

				openedBaseStream = null;
			}
			catch (UnauthorizedAccessException)
			{
			}

			base.Dispose(disposing);
		}
	}
}

namespace I2cEepRomTool
{
	using System;
	using System.IO;
	using System.IO.Ports;
	using System.Threading;
	using ModifiedSerialPort;

	/// <summary>
	/// Each value goes out as the first raw byte of a command line, and the device acknowledges by
	/// echoing that byte as a one-character line.
	/// </summary>
	enum COMCmd : int
	{
		DEVINFO = 0x28,
		STARTDATE = 0x29,
		WRITE = 0x23,
		READ = 0x24,
		ERASE = 0x5B,

		WHO = 0x40,
		RET_UNKNOWN_CMD = 0x3F,
		RET_ERROR = 0x3F,
	}

	/// <summary>
	/// Only one request runs at a time on comCtrl: clear input, write the command, read the
	/// acknowledgement, then read the binary reply. SetSerialPort must be called before any request
	/// except DeviceContact.
	/// </summary>
	class EepRomCtrl
	{
		private const string DEVICE_NAME = "I2CEEPROM";
		private const int DATA_BUF_SIZE = 512;

		/// <summary>
		/// Every outgoing command ends with this newline, and replies read by ReadString end with
		/// it too.
		/// </summary>
		const char END_CODE = '\n';
		static readonly char[] TXD_END_CODE = new char[] { END_CODE };

		/// <summary>
		/// These selectors travel in the 16-bit address field of SendCommand, not as payload.
		/// </summary>
		const int SETDEVINFO_SET_DEVINFO   = 0x01;
		const int SETDEVINFO_SET_SENSORPARAM = 0x02;
		const int RSV_BYTELENGTH_DEVINFO = 4;

		private MSerialPort comCtrl;

		const int SETSTARTDATE_SETPARAM = 0x01;
		const int SETSTARTDATE_GETPARAM = 0x00;
		const int RSV_BYTELENGTH_STARTDATE = 6;

		/// <summary>
		/// Static and reset at the start of Command, ReadString and GetRsvBytes, so it reflects
		/// only the most recent of those calls across all instances.
		/// </summary>
		public static bool IsComError{ get; private set; }

		public EepRomCtrl()
		{
			IsComError = false;
		}

		public void SetSerialPort(MSerialPort msp)
		{
			this.comCtrl = msp;
		}

		/// <summary>
		/// Temporarily points comCtrl at the port under test, sends WHO with no payload, and passes
		/// only if no error occurred and the trimmed reply equals DEVICE_NAME. The previous port is
		/// restored whatever the result.
		/// </summary>
		public bool DeviceContact(MSerialPort testComPort)
		{
			if (testComPort == null ||
				!testComPort.IsOpen)
			{
				return false;
			}

			MSerialPort origCom = this.comCtrl;

			this.comCtrl = testComPort;
			this.Command(COMCmd.WHO, new byte[]{});
			string SidStr = this.ReadString();

			bool result = !IsComError && (SidStr == DEVICE_NAME);

			this.comCtrl = origCom;

			return result;
		}

		/// <summary>
		/// Encodes the low four bits as a letter 'A' to 'P', so every payload byte goes out as two
		/// printable characters; for example 0x3C becomes 'D' then 'M'.
		/// </summary>
		private byte itoc(int n)
		{
			return (byte)((n & 0x0F) + 'A');
		}

		private byte ctoi(byte c)
		{
			return (byte)(c - 'A');
		}

		/// <summary>
		/// Builds the raw command byte followed by each value as high-nibble then low-nibble
		/// letters, and then writes the newline separately. Any write exception, such as a
		/// WriteTimeout, is only recorded in IsComError.
		/// </summary>
		private void Command(COMCmd cmd, params byte[] values)
		{
			IsComError = false;
			byte[] buf = null;

			using (MemoryStream ms = new MemoryStream())
			{
				ms.WriteByte((byte)cmd);

				for (int i = 0; i < values.Length; i++)
				{
					ms.WriteByte(itoc(values[i] >> 4));
					ms.WriteByte(itoc(values[i] ));
				}

				buf = ms.ToArray();
			}

			try
			{
				// Discards stale input so the next ReadString sees the reply to this command, not
				// leftovers.
				RecieveBufClear();
				comCtrl.Write(buf, 0, buf.Length);

				comCtrl.Write(TXD_END_CODE, 0, TXD_END_CODE.Length);
			}
			catch (Exception)
			{
				IsComError = true;
			}
		}

		/// <summary>
		/// Drops whatever is already buffered, then waits 20 ms before the caller continues.
		/// </summary>
		private void RecieveBufClear()
		{
			comCtrl.ReadExisting();
			Thread.Sleep(20);
		}

		/// <summary>
		/// Blocks until a newline or ReadTimeout, then trims surrounding whitespace such as a
		/// trailing carriage return. On any exception it returns null with IsComError set.
		/// </summary>
		private string ReadString()
		{
			IsComError = false;
			string resultStr = null;

			try
			{
				resultStr = comCtrl.ReadLine();
			
				resultStr = resultStr.Trim();
			}
			catch (Exception)
			{
				IsComError = true;
			}

			return resultStr;
		}


		/// <summary>
		/// Succeeds only if the acknowledgement line is exactly the command character; for READ
		/// (0x24) the expected line is "$".
		/// </summary>
		private bool WriteCommandIsDone(COMCmd cmd)
		{
			string retStr = this.ReadString();

			if (IsComError)
			{
				return false;	// com error
			}

			string str = ((char)cmd).ToString();

			return (str == retStr);
		}

		/// <summary>
		/// The payload starts with address and length as big-endian 16-bit values, so bits above
		/// 0xFFFF are dropped, and any values follow. For example, READ with adrs 512 and length
		/// 512 sends bytes 02 00 02 00, encoded "ACAAACAA".
		/// </summary>
		private bool SendCommand(COMCmd cmd, int adrs, int length, params byte[] values)
		{
			byte[] bufVals = new byte[]{
				HiByte(adrs), LoByte(adrs), HiByte(length), LoByte(length)};

			if (0 < values.Length)
			{
				using (MemoryStream ms = new MemoryStream())
				{
					ms.Write(bufVals, 0, bufVals.Length);
					ms.Write(values , 0, values.Length);

					bufVals = ms.ToArray();
				}
			}

			this.Command(cmd, bufVals);

			return this.WriteCommandIsDone(cmd);
		}

		private byte HiByte(int n)
		{
			return (byte)((n >> 8) & 0x00FF);
		}

		private byte LoByte(int n)
		{
			return (byte)(n & 0x00FF);
		}

		// (0, 0) to (255, 255)
		public bool SetDeviceInfo(byte memSizeKByte, byte pageSizeByte)
		{
			// Sends selector 1 with the two bytes, then needs the four-byte device-info reply; its
			// contents are not used, only its length.
			byte[] datas = new byte[]{memSizeKByte, pageSizeByte};

			bool result = this.SendCommand(COMCmd.DEVINFO, SETDEVINFO_SET_DEVINFO, datas.Length, datas);

			if (!result)
			{
				return false;
			}

			datas = this.GetRsvBytes(RSV_BYTELENGTH_DEVINFO);

			return (datas.Length == RSV_BYTELENGTH_DEVINFO);
		}

		// (1 to 255)
		public bool SetSensorInterval(byte minute)
		{
			// Zero is raised to 1 so the device always receives an interval from 1 to 255.
			if (minute == 0)
			{
				minute = 1;
			}

			byte[] datas = new byte[]{minute};

			bool result = this.SendCommand(COMCmd.DEVINFO, SETDEVINFO_SET_SENSORPARAM, datas.Length, datas);

			if (!result)
			{
				return false;
			}

			datas = this.GetRsvBytes(RSV_BYTELENGTH_DEVINFO);

			return (datas.Length == RSV_BYTELENGTH_DEVINFO);
		}

		/// <summary>
		/// Sends DEVINFO with address 0 and length 0, then expects four bytes: memory size high,
		/// memory size low, page size, sensor interval. All outputs stay 0 on failure.
		/// </summary>
		public bool GetDeviceInfo(out byte memSizeKByte, out byte pageSizeByte, out byte sensorInterval)
		{
			memSizeKByte = 0;
			pageSizeByte = 0;
			sensorInterval = 0;

			bool result = this.SendCommand(COMCmd.DEVINFO, 0, 0);

			if (!result)
			{
				return false;
			}

			byte[] datas = this.GetRsvBytes(RSV_BYTELENGTH_DEVINFO);

			if (datas.Length != RSV_BYTELENGTH_DEVINFO)
			{
				return false;
			}

			int idx = 0;

			int msB = datas[idx++];
			int lsB = datas[idx++];
			pageSizeByte = datas[idx++];
			sensorInterval = datas[idx++];

			// The 16-bit value is turned into KBytes as (value + 1) / 1024; for example 0x3FFF
			// gives 16384 / 1024 = 16. The result is truncated to a byte.
			int memSize = (msB << 8) + lsB;
			memSizeKByte = (byte)((memSize + 1) / 1024);

			return true;
		}

		/// <summary>
		/// Each argument goes out as a big-endian 16-bit pair; for example 2013, 1006 and 1830
		/// become 07 DD, 03 EE, 07 26. The six-byte echo is checked only for length.
		/// </summary>
		public bool SetStartDate(int yyyy, int mmdd, int hhmm)
		{
			byte[] datas = new byte[]{
				HiByte(yyyy), LoByte(yyyy),
				HiByte(mmdd), LoByte(mmdd),
				HiByte(hhmm), LoByte(hhmm)};

			bool result = this.SendCommand(COMCmd.STARTDATE, SETSTARTDATE_SETPARAM, datas.Length, datas);

			if (!result)
			{
				return false;
			}

			datas = this.GetRsvBytes(RSV_BYTELENGTH_STARTDATE);

			return (datas.Length == RSV_BYTELENGTH_STARTDATE);
		}

		/// <summary>
		/// Rebuilds the three values from the six reply bytes in the same big-endian order that
		/// SetStartDate writes them.
		/// </summary>
		public bool GetStartDate(out int yyyy, out int mmdd, out int hhmm)
		{
			yyyy = 0;
			mmdd = 0;
			hhmm = 0;

			bool result = this.SendCommand(COMCmd.STARTDATE, SETSTARTDATE_GETPARAM, 0);

			if (!result)
			{
				return false;
			}

			byte[] datas = this.GetRsvBytes(RSV_BYTELENGTH_STARTDATE);

			if (datas.Length != RSV_BYTELENGTH_STARTDATE)
			{
				return false;
			}

			int idx = 0;

			int msB = datas[idx++];
			int lsB = datas[idx++];
			yyyy = (msB << 8) + lsB;

			msB = datas[idx++];
			lsB = datas[idx++];
			mmdd = (msB << 8) + lsB;

			msB = datas[idx++];
			lsB = datas[idx++];
			hhmm = (msB << 8) + lsB;

			return true;
		}

		/// <summary>
		/// Reads in chunks of at most DATA_BUF_SIZE, each with its own READ command and address;
		/// for example 1000 bytes go as 512 then 488. It returns null for zero length or a failed
		/// acknowledgement, and an empty array if a chunk's binary read fails.
		/// </summary>
		public byte[] ReadData(int adrs, int length)
		{
			if (length == 0)
			{
				return null;
			}

			byte[] result = new byte[length];

			Console.Write("read bytes n/{0}...", length);
			int idx = 0;

			while (idx < length)
			{
				int readLength = Math.Min(length - idx, DATA_BUF_SIZE);
				bool ret = this.SendCommand(COMCmd.READ, adrs, readLength);

				if (!ret)
				{
					return null;
				}

				byte[] rxd = this.GetRsvBytes(readLength);

				// An empty chunk means GetRsvBytes hit an error, so the whole result becomes that
				// empty array and the caller's length check fails.
				if (rxd.Length == 0)
				{
					result = rxd;
					break;
				}

				Array.Copy(rxd, 0, result, idx, readLength);

				idx	  += readLength;
				adrs  += readLength;
				Console.Write(" {0}", idx);
			}
			Console.WriteLine();
			return result;
		}

		/// <summary>
		/// Loops because a serial Read may return fewer bytes than asked. A timeout or other
		/// exception gives an empty array, never a partial one.
		/// </summary>
		private byte[] GetRsvBytes(int length)
		{
			byte[] buf = new byte[length];
			int offset = 0;
			int cnt = buf.Length;
			IsComError = false;

			try
			{
				while (0 < cnt)
				{
					int rxdCnt = this.comCtrl.Read(buf, offset, cnt);
					offset += rxdCnt;
					cnt    -= rxdCnt;
				}	
			}
			catch
			{
				IsComError = true;
				return new byte[]{};
			}
			finally
			{
				// Runs on both success and failure, so any bytes sent after the expected length
				// are thrown away before the next command.
				RecieveBufClear();
			}

			return buf;
		}

		/// <summary>
		/// Sends the fill byte as the only payload and reports only whether the device
		/// acknowledged.
		/// </summary>
		public bool Erace(byte data)
		{
			return this.SendCommand(COMCmd.ERASE, 0, 0, data);
		}
	}
}

namespace I2cEepRomTool
{
	using System;
	using System.Collections.Specialized;
	using System.Threading;
	using System.IO.Ports;
	using ModifiedSerialPort;

	/// <summary>
	/// Process-wide settings shared by CommandLineMgr, Program and DataDisplay. Option holds a
	/// value from the command line, with 0 meaning not given, and Current holds the value last read
	/// from or written to the device.
	/// </summary>
	static class App
	{
		public struct TTwoByteVal
		{
			public byte Option;
			public byte Current;
		}

		public struct TTwoWordVal
		{
			public int  Option;
			public int  Current;
		}

		public struct TStartDate
		{
			public TTwoWordVal yyyy;
			public TTwoWordVal mmdd;
			public TTwoWordVal hhmm;
		}

		public static string portName = null;
		public static TTwoByteVal memSizeKByte;
		public static TTwoByteVal pageSizeByte;
		public static TTwoByteVal sensorInterval;
		public static TStartDate  startDate;
		public static StringCollection options = null;
		public static StringCollection commands = null;

		/// <summary>
		/// True only when both device-info and start-date reads succeeded; ShowSystemSetting prints
		/// nothing otherwise.
		/// </summary>
		public static bool isCurrentValueAvailable = false;

		public static void InitParam()
		{
			App.memSizeKByte.Option    = 0;
			App.pageSizeByte.Option    = 0;
			App.sensorInterval.Option  = 0;
			App.startDate.yyyy.Option = 0;
			App.startDate.mmdd.Option = 0;
			App.startDate.hhmm.Option = 0;
		}

		/// <summary>
		/// Start date is not filled here, because -d sets all three of its parts at once.
		/// </summary>
		public static void CopyCurrentToOption()
		{
			if (App.memSizeKByte.Option == 0)
			{
				App.memSizeKByte.Option	  = App.memSizeKByte.Current;
			}

			if (App.pageSizeByte.Option == 0)
			{
				App.pageSizeByte.Option   = App.pageSizeByte.Current;
			}

			if (App.sensorInterval.Option == 0)
			{
				App.sensorInterval.Option = App.sensorInterval.Current;
			}
		}
	}

	/// <summary>
	/// Used directly as the process exit code by AppClose.
	/// </summary>
	enum ErrorCode : int
	{
		NormalTermination = 0x00,
		COM_Error = 0x01,

		Error = 0xFF,
	}

	class Program
	{
		const string APP_VER = "v1.00";

		private static MSerialPort comCtrl;
		private static string[]    COMPortNameList;
		private static EepRomCtrl  eepromCtrl;

		/// <summary>
		/// Every AppClose call ends the process through Environment.Exit, so each failure branch
		/// below stops execution there.
		/// </summary>
		static void Main(string[] args)
		{
			AppDomain.CurrentDomain.UnhandledException
					 += new UnhandledExceptionEventHandler(Application_UnhandledException);

			// ■初期化．
			App.InitParam();

			CommandLineMgr cmdLineMgr = new CommandLineMgr();
			cmdLineMgr.SelectCommandLineParam(args);

			// Collected before the help check so ShowHelp can list the available ports.
			COMPortNameList = SerialPort.GetPortNames();

			// ■何も環境設定／コマンドのない起動時はヘルプを表示する．
			if (String.IsNullOrEmpty(App.portName))
			{
				ShowHelp();
				AppClose(null, ErrorCode.NormalTermination);
			}

			// These timeouts bound every ReadLine and Read in EepRomCtrl, so an unresponsive
			// device fails after 5 seconds instead of hanging.
			comCtrl = new MSerialPort();

			comCtrl.ReadTimeout  = 5000;
			comCtrl.WriteTimeout = 5000;
			comCtrl.BaudRate     = 4800;
			comCtrl.PortName     = App.portName;

			try
			{
				comCtrl.Open();
			}
			catch
			{
				AppClose(comCtrl.PortName + " open error.", ErrorCode.COM_Error);
			}

			eepromCtrl = new EepRomCtrl();

			// comCtrl is handed to EepRomCtrl only after the handshake passes; DeviceContact
			// restores its own port field to the previous null.
			if (eepromCtrl.DeviceContact(comCtrl))
			{
				eepromCtrl.SetSerialPort(comCtrl);
			}
			else
			{
				AppClose(comCtrl.PortName + " NG.", ErrorCode.COM_Error);
			}

			// ■ウォームアップ
			System.GC.Collect();

			// The && skips the start-date read if device info fails, and either failure ends the
			// program.
			App.isCurrentValueAvailable
					= eepromCtrl.GetDeviceInfo(out App.memSizeKByte.Current,
											   out App.pageSizeByte.Current,
											   out App.sensorInterval.Current)
				   && eepromCtrl.GetStartDate(out App.startDate.yyyy.Current,
											  out App.startDate.mmdd.Current,
											  out App.startDate.hhmm.Current);

			if (!App.isCurrentValueAvailable)
			{
				string errMes = "本システムの設定取得に失敗しました。"
							+ Environment.NewLine
							+ "デバイスが正しく接続されていることを確認してください。";
							
				AppClose(errMes, ErrorCode.Error);
			}

			// An option that was not given keeps 0 and picks up the device value read above.
			App.CopyCurrentToOption();

			// ■環境設定／コマンドのない起動時はシステムの現在の設定表示のみ．
			if (App.options.Count == 0 && App.commands.Count == 0)
			{
				// Reached when only -com was given, because -com is never stored in App.options.
				ShowSystemSetting();
				AppClose(null, ErrorCode.NormalTermination);
			}

			// ■環境設定処理
			string resultStr;
				
			// Options are applied before commands, so a read uses any memory size just written.
			bool result = ActionOption(out resultStr);
			if (!result)
			{
				AppClose(resultStr, ErrorCode.Error);
			}
			else
			{
				if (0 < App.options.Count)
				{
					ShowSystemSetting();
				}
			}
			
			// ■コマンド処理
			result = ActionCommand(out resultStr);
			if (!result)
			{
				AppClose(resultStr, ErrorCode.Error);
			}

			AppClose(null, ErrorCode.NormalTermination);
		}

		static void Application_UnhandledException(object sender,
													UnhandledExceptionEventArgs e)
		{
			Console.WriteLine("予期しないエラーが発生しました。アプリを終了します。");
		}

		/// <summary>
		/// Exceptions from Close are swallowed, including when comCtrl was never created or never
		/// opened.
		/// </summary>
		private static void AppClose(string mes, ErrorCode code)
		{
			if (mes != null)
			{
				Console.WriteLine(mes + Environment.NewLine);
			}

			try
			{
				comCtrl.Close();
			}
			catch
			{
			}
			
			Console.WriteLine("Press any key.");
			Console.ReadKey();
			Environment.Exit((int)code);
		}

		private static void ShowHelpHeader()
		{
			Console.WriteLine("湿度／温度ロガー アクセスツール {0:s}", APP_VER);
			Console.WriteLine("(C)LoggerTools/2013  http://logger-tools.example");
			Console.WriteLine();
		}

		private static void ShowHelp()
		{
			ShowHelpHeader();


			Console.Write("[Usage]"
				+ Environment.NewLine + ">I2cEepRomTool.exe -com<n> [-m<n>] [-p<n>] [-t<n>] [-d<n>]" 
				+ Environment.NewLine + ">I2cEepRomTool.exe -com<n> {r|d|e}"
				+ Environment.NewLine + Environment.NewLine);

			Console.Write("[Options]"
				+ Environment.NewLine + "-com<n> : COMポート番号. 例)'-com4'"
				+ Environment.NewLine + "-m<n>   : I2C-EEPROMのメモリ容量(Kbit単位). 例)'-m128' ←128Kbit(16KByte)"
				+ Environment.NewLine + "-p<n>   : I2C-EEPROMのページサイズ(byte単位). 例)'-p64' ←1ページ64byte"
				+ Environment.NewLine + "-t<n>   : 測定間隔(1分単位) 1～255分. 例)'-t30' ←30分ごとに測定する"
				+ Environment.NewLine + "-d<n>   : 測定開始時刻 年月日時分. 例)'-d201310061830' ←2013/10/06-18:30"
				+ Environment.NewLine + Environment.NewLine);

			Console.Write("[Commands]"
				+ Environment.NewLine + "r : I2C-EEPROMの内容を読み込む(データ表示)."
				+ Environment.NewLine + "d : I2C-EEPROMの内容を読み込む(メモリダンプ)."
				+ Environment.NewLine + "e : I2C-EEPROMの内容を消去する(0xFFで埋める). ※確認なしで即実行【注意】"
				+ Environment.NewLine + Environment.NewLine);

			Console.Write("オプション/コマンドなし(-com<n>のみ)で本システムの現在の設定を表示します."
				+ Environment.NewLine);

			Console.WriteLine();

			Console.WriteLine("[Serial port]");

			for (int i = 0; i < COMPortNameList.Length; i++)
			{
				Console.Write(COMPortNameList[i] + " ");
			}
			Console.WriteLine();
			Console.WriteLine();
		}

		private static void ShowSystemSetting()
		{
			if (!App.isCurrentValueAvailable)
			{
				return;
			}

			ShowHelpHeader();

			string str = "本システムは次のように設定されています。"
						+ Environment.NewLine
						+ "  メモリ容量  : {3}Kbit ({0}KByte)"
						+ Environment.NewLine
						+ "  ページサイズ: {1}byte"
						+ Environment.NewLine
						+ "  測定間隔    : {2}分ごと"
						+ Environment.NewLine
						+ "  測定開始日時: {4}/{5:D2}/{6:D2} - {7:D2}:{8:D2}"
						+ Environment.NewLine;

			// Argument 3 turns KBytes into Kbits (times 8), and mmdd and hhmm split by 100; for
			// example mmdd 1006 prints as 10/06.
			Console.WriteLine(str,
							  App.memSizeKByte.Current, App.pageSizeByte.Current, App.sensorInterval.Current,
							  App.memSizeKByte.Current * 8,
							  App.startDate.yyyy.Current, App.startDate.mmdd.Current / 100, App.startDate.mmdd.Current % 100,
							  App.startDate.hhmm.Current / 100, App.startDate.hhmm.Current % 100);
			Console.WriteLine();
		}

		/// <summary>
		/// Tries each option group independently and collects every failure message, so a -t
		/// failure does not stop -d from being sent. Current values change only after the device
		/// accepts them.
		/// </summary>
		private static bool ActionOption(out string errMes)
		{
			errMes = "";
			bool resultStatus = true;

			// Either flag sends both sizes, and the other one already holds the device value from
			// CopyCurrentToOption.
			if (App.options.Contains("-m") || App.options.Contains("-p"))
			{
				if (eepromCtrl.SetDeviceInfo(App.memSizeKByte.Option,
											 App.pageSizeByte.Option))
				{
					App.memSizeKByte.Current = App.memSizeKByte.Option;
					App.pageSizeByte.Current = App.pageSizeByte.Option;
				}
				else
				{
					errMes += "-m -p の操作に失敗しました."
							+ Environment.NewLine;
					resultStatus = false;
				}
			}

			if (App.options.Contains("-t"))
			{
				if (eepromCtrl.SetSensorInterval(App.sensorInterval.Option))
				{
					App.sensorInterval.Current = App.sensorInterval.Option;
				}
				else
				{
					errMes += "-t の操作に失敗しました."
							+ Environment.NewLine;
					resultStatus = false;
				}
			}

			if (App.options.Contains("-d"))
			{
				if (eepromCtrl.SetStartDate(App.startDate.yyyy.Option,
											App.startDate.mmdd.Option,
											App.startDate.hhmm.Option))
				{
					App.startDate.yyyy.Current = App.startDate.yyyy.Option;
					App.startDate.mmdd.Current = App.startDate.mmdd.Option;
					App.startDate.hhmm.Current = App.startDate.hhmm.Option;
				}
				else
				{
					errMes += "-d の操作に失敗しました."
							+ Environment.NewLine;
					resultStatus = false;
				}
			}

			return resultStatus;
		}

		/// <summary>
		/// Erase takes precedence and returns at once, so r or d given with e are ignored.
		/// Otherwise the whole memory is read once and shared by both displays.
		/// </summary>
		private static bool ActionCommand(out string errMes)
		{
			errMes = null;

			if (App.commands.Count == 0)
			{
				return true;
			}

			bool result;

			if (App.commands.Contains("e"))
			{
				result = eepromCtrl.Erace(0xFF);

				if (!result)
				{
					errMes = "デバイスの消去に失敗しました.";
				}

				return result;
			}

			// The size comes from Current, which ActionOption may have just changed; for example
			// 16 KBytes reads 16384 bytes from address 0.
			int dataLength = App.memSizeKByte.Current * 1024;
			byte[] datas = eepromCtrl.ReadData(0, dataLength);

			result = (datas != null) && (datas.Length == dataLength);

			if (!result)
			{
				errMes = "データの読み込みに失敗しました.";
				return false;
			}

			DataDisplay dspMgr = new DataDisplay();

			if (App.commands.Contains("r"))
			{
				dspMgr.RecordForm(datas);
			}

			if (App.commands.Contains("d"))
			{
				dspMgr.DumpListForm(datas);
			}

			return true;
		}
	}
}

namespace I2cEepRomTool
{
	using System;
	using System.Collections.Specialized;

	class CommandLineMgr
	{
		private void SafeScAdd(StringCollection sc, string str)
		{
			if (!sc.Contains(str))
			{
				sc.Add(str);
			}
		}

		/// <summary>
		/// Replaces App.options and App.commands on every call and ignores unrecognised arguments.
		/// </summary>
		public void SelectCommandLineParam(string[] cmdLineArgs)
		{
			App.options  = new StringCollection();
			App.commands = new StringCollection();

			if (cmdLineArgs.Length == 0)
			{
				return;
			}

			foreach(string arg in cmdLineArgs)
			{
				if (string.IsNullOrEmpty(arg))
				{
					continue;
				}

				// Lower-casing makes "-COM4" and "-com4" equivalent and lets commands be typed in
				// either case.
				string str = arg.Trim().ToLower();

				if (string.IsNullOrEmpty(str))
				{
					continue;
				}

				// SafeScAdd keeps each option key once, but SetAppOptionParam still runs for every
				// repeat, so the last valid value wins.
				if (str.StartsWith("-"))
				{
					string capt = this.SetAppOptionParam(str);

					if (capt != null)
					{
						SafeScAdd(App.options, capt);
					}
				}
				else if (str == "r" ||
						 str == "d" ||
						 str == "e")
				{
					SafeScAdd(App.commands, str);
				}
			}
		}

		/// <summary>
		/// Returns the two-character key to record, or null when the option is -com or is invalid;
		/// a null key leaves the option uncounted.
		/// </summary>
		private string SetAppOptionParam(string option)
		{
			// The rest of the argument is used as is; "-com4" gives "COM4".
			if (option.StartsWith("-com"))
			{
				App.portName = "COM" + option.Substring(4);
				return null;
			}

			byte byteVal = 0;
			int intVal = 0;

		    // The value is in Kbits and is stored as KBytes; for example -m128 gives 16. Integer
		    // division means 8 to 519 Kbit is accepted, covering 1 to 64 KBytes.
		    if (option.StartsWith("-m") && ParseInt(option.Substring(2), out intVal))
			{
				byteVal = (byte)(intVal / 8);

				if (0 >= intVal / 8 || 64 < intVal / 8)
				{
					return null;
				}

				App.memSizeKByte.Option   = byteVal;

				return option.Substring(0, 2);
			}

			// Byte parsing plus the zero check limit -p and -t to 1..255; "0" or "256" are
			// rejected.
			if (option.StartsWith("-p") && ParseByte(option.Substring(2), out byteVal)
				&& (0 < byteVal))
			{
				App.pageSizeByte.Option   = byteVal;

				return option.Substring(0, 2);
			}

			if (option.StartsWith("-t") && ParseByte(option.Substring(2), out byteVal)
				 && (0 < byteVal))
			{
				App.sensorInterval.Option = byteVal;

				return option.Substring(0, 2);
			}

			int yyyy = 0, mmdd = 0, hhmm = 0;

			// Needs "-d" followed by at least 12 digits in fixed fields; for example
			// -d201310061830 gives 2013, 1006 and 1830, and any characters after the 14th are
			// ignored.
			if (option.StartsWith("-d") &&
				option.Length >= 14 &&
				ParseInt(option.Substring(2,4), out yyyy) &&
				ParseInt(option.Substring(6,4), out mmdd) &&
				ParseInt(option.Substring(10, 4), out hhmm))
			{
				App.startDate.yyyy.Option = yyyy;
				App.startDate.mmdd.Option = mmdd;
				App.startDate.hhmm.Option = hhmm;

				return option.Substring(0, 2);
			}

			return null;
		}

		// note: base class method 'Parse' is not catch FormatException
		private bool ParseByte(string strNum, out byte byteNum)
		{
			byteNum = 0;
			bool comResult = true;

			try
			{
				byteNum = Byte.Parse(strNum);
			}
			catch
			{
				comResult = false;
			}

			return comResult;
		}

		/// <summary>
		/// Any parse exception, including overflow or bad format, becomes false with intNum left at
		/// 0.
		/// </summary>
		private bool ParseInt(string strNum, out int intNum)
		{
			intNum = 0;
			bool comResult = true;

			try
			{
				intNum = int.Parse(strNum);
			}
			catch
			{
				comResult = false;
			}

			return comResult;
		}
	}
}

namespace I2cEepRomTool
{
	using System;
	using System.Collections;

	/// <summary>
	/// Formats the raw memory image read by ActionCommand, either as decoded records or as a hex
	/// dump.
	/// </summary>
	class DataDisplay
	{
		/// <summary>
		/// Splits the data into 7-byte records, drops a trailing partial record, and prints the
		/// rest sorted by index under the start date from App.
		/// </summary>
		public void RecordForm(byte[] datas)
		{
			SortedList record = new SortedList();

			for (int idx = 0; (idx < datas.Length) && (idx + 7 <= datas.Length); idx += 7)
			{
				// The index is little-endian; for example bytes 05 01 give 0x0105 = 261.
				int n = ((datas[idx + 1] << 8) + datas[idx]);
				int[] actVal = new int[5] {
					datas[idx + 2],
					datas[idx + 3],
					datas[idx + 4],
					datas[idx + 5],
					datas[idx + 6]
				};

				// A first value byte of 0xFF is the erase fill value, so such records are skipped.
				// For a repeated index, the first record in memory order is kept.
				if (record.ContainsKey(n) ||
					(actVal[0] == 0xFF))
				{
					continue;
				}

				record.Add(n, actVal);
			}

			string str = "測定開始日時: {0}/{1:D2}/{2:D2} - {3:D2}:{4:D2}";

			Console.WriteLine(str,
							  App.startDate.yyyy.Current, App.startDate.mmdd.Current / 100,
							  App.startDate.mmdd.Current % 100,
							  App.startDate.hhmm.Current / 100, App.startDate.hhmm.Current % 100);
			Console.WriteLine("idx: 経過日数-時間-分 相対湿度%RH 温度'C");
			for (int i = 0; i < record.Count; i++)
			{
				int n = (int)record.GetKey(i);
				int[] actVal = (int[])record[n];

				str = "{0}: {1}-{2:D2}-{3:D2} {4}%RH {5}'C";
				Console.WriteLine(str, n, actVal[0],
								  actVal[1], actVal[2], actVal[3], actVal[4]);
			}
		}

		/// <summary>
		/// Prints 16 space-separated hex bytes per line; a final partial line gets no trailing
		/// newline.
		/// </summary>
		public void DumpListForm(byte[] datas)
		{
			for (int i = 0; i < datas.Length; i++)
			{
				if ((i % 16) != 0)
				{
					Console.Write(" ");
				}

				Console.Write("{0:X2}", datas[i]);

				if ((i % 16) == 15)
				{
					Console.WriteLine();
				}
			}
		}
	}
}
