using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace com.visualisierung.mobil
{
	/// <summary>
	/// Runs shell commands as root through the su binary of a rooted device.
	/// </summary>
	public static class ExecuteAsRootBase
	{
		private static readonly string[] suPaths = { "/system/xbin/su", "/system/bin/su", "/sbin/su" };

		/// <summary>
		/// True when an su binary exists and a command run through it succeeds.
		/// </summary>
		public static bool canRunRootCommands()
		{
			return suPaths.Any(File.Exists) && Execute("id");
		}

		/// <summary>
		/// Switches the USB port to RNDIS, which turns USB tethering on.
		/// </summary>
		public static bool connectUSBTethering()
		{
			return Execute("svc usb setFunctions rndis");
		}

		public static bool Execute(string command)
		{
			try
			{
				using (Process process = Process.Start(new ProcessStartInfo("su", "-c \"" + command + "\"") { UseShellExecute = false, RedirectStandardInput = true }))
				{
					process.StandardInput.Close();
					return process.WaitForExit(5000) && process.ExitCode == 0;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
