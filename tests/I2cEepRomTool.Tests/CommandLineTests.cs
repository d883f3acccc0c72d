/*
 * Checks argument handling: the tool run without arguments must print its help, and Parse feeds
 * arguments straight to CommandLineMgr, first resetting the App statics so each call sees only its
 * own arguments.
 */
namespace I2cEepRomTool.Tests
{
	using System.IO;
	using System.Linq;
	using Xunit;

	public class CommandLineTests
	{
		[Fact]
		public void WithoutComTheHelpIsShown()
		{
			var (output, exitCode) = ToolRunner.Run(Path.GetTempPath(), "");

			Assert.Equal(0, exitCode);
			Assert.Contains("[Usage]", output);
			foreach (string option in new[] { "-com<n>", "-m<n>", "-p<n>", "-t<n>", "-d<n>" })
			{
				// The newline makes each option count only where it starts a line.
				Assert.Contains("\n" + option, output);
			}
			foreach (string command in new[] { "r", "d", "e" })
			{
				Assert.Contains("\n" + command + " : ", output);
			}
			Assert.Contains("[Serial port]", output);
			Assert.Contains("Press any key.", output);
		}

		private static string[] Parse(params string[] args)
		{
			App.portName = null;
			App.InitParam();
			new CommandLineMgr().SelectCommandLineParam(args);

			return App.options.Cast<string>().ToArray();
		}

		[Fact]
		public void OptionsAreCheckedAndCommandsPicked()
		{
			// -m is given in Kbit and kept in KByte (128 / 8 = 16); -com only sets the port name
			// and is not listed.
			Assert.Equal(new[] { "-m", "-p", "-t", "-d" }, Parse("-m128", "-p32", "-t30", "-d201310061830", "-com4"));
			Assert.Equal(16, App.memSizeKByte.Option);
			Assert.Equal(32, App.pageSizeByte.Option);
			Assert.Equal(30, App.sensorInterval.Option);
			Assert.Equal(2013, App.startDate.yyyy.Option);
			Assert.Equal(1006, App.startDate.mmdd.Option);
			Assert.Equal(1830, App.startDate.hhmm.Option);
			Assert.Equal("COM4", App.portName);
			Assert.Empty(App.commands);

			foreach (string rejected in new[] { "-m0", "-m1024", "-p0", "-t0", "-t256", "-d20131006183" })
			{
				Assert.Empty(Parse(rejected));
			}

			// A repeated option is listed once, keeping the last value.
			Assert.Equal(new[] { "-t" }, Parse("-t5", "-t9"));
			Assert.Equal(9, App.sensorInterval.Option);

			// D is taken as d, while unknown words and the repeated r are dropped.
			Assert.Empty(Parse("r", "D", "x", "read", "e", "r"));
			Assert.Equal(new[] { "r", "d", "e" }, App.commands.Cast<string>());
		}
	}
}
