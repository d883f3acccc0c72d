namespace I2cEepRomTool.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;

	/// <summary>
	/// Runs the built tool as a user does: on a terminal (script's pseudo-terminal), with one key
	/// for its closing "Press any key.".
	/// </summary>
	static class ToolRunner
	{
		public static (string Output, int ExitCode) Run(string folder, string args)
		{
			string tool = Path.Combine(AppContext.BaseDirectory, "I2cEepRomTool.dll");
			ProcessStartInfo info = new ProcessStartInfo("script", new[] { "-qec", "dotnet \"" + tool + "\" " + args, "/dev/null" })
			{
				WorkingDirectory = folder,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
			};

			using (Process script = Process.Start(info))
			{
				script.StandardInput.Write("x");
				script.StandardInput.Flush();

				var output = script.StandardOutput.ReadToEndAsync();

				if (!script.WaitForExit(60000))
				{
					script.Kill(true);
					throw new TimeoutException("I2cEepRomTool " + args + " did not end.");
				}

				return (output.Result.Replace("\r", ""), script.ExitCode);
			}
		}
	}

	/// <summary>
	/// The device's stand-in (stubs/i2c_eeprom_device.py) serving a memory image as COM&lt;n&gt; in a
	/// temporary folder of its own.
	/// </summary>
	sealed class DeviceStandIn : IDisposable
	{
		public readonly string Folder = Directory.CreateTempSubdirectory("eeprom").FullName;

		private readonly Process device;

		public DeviceStandIn(string port, byte[] image)
		{
			File.WriteAllBytes(Path.Combine(this.Folder, "image.bin"), image);

			string stub = Path.Combine(AppContext.BaseDirectory, "i2c_eeprom_device.py");
			ProcessStartInfo info = new ProcessStartInfo("python3", new[] { stub, port, "image.bin" })
			{
				WorkingDirectory = this.Folder,
				RedirectStandardOutput = true,
			};

			this.device = Process.Start(info);
			this.device.StandardOutput.ReadLine();
		}

		/// <summary>Stops the device's process, so the port stays but nothing answers.</summary>
		public void Freeze()
		{
			Process.Start("kill", "-STOP " + this.device.Id).WaitForExit();
		}

		public void Dispose()
		{
			this.device.Kill();
			this.device.WaitForExit();
			Directory.Delete(this.Folder, true);
		}
	}
}
