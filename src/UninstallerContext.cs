/*
 * Finds every entry in the machine-wide 32-bit and 64-bit Uninstall registry keys whose display
 * name contains "Microsoft Visual C++ 2017 Redistributable", and runs each entry's uninstall
 * command silently, one after another. Constructing the context does the whole run and then ends
 * the process. A single static key field is closed and reopened for each subkey visited. The
 * public dictionary records each matched subkey, so a name already handled in the 32-bit view is
 * skipped in the 64-bit view.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using Microsoft.Win32;

namespace RedistributableUninstaller
{
	internal class UninstallerContext : ApplicationContext
	{
		#region default

		/// <summary>
		/// All work runs synchronously here, and the exit code is 0 whatever the uninstallers did.
		/// Environment.Exit ends the process, so the caller never receives this context.
		/// </summary>
		public UninstallerContext()
		{
			GetDisplayNamesAndPCsForAll();
            Environment.Exit(0);
        }

		#endregion

		#region Private methods

		private static void GetDisplayNamesAndPCsForAll()
		{
			// Clearing makes the dictionary describe only this scan.
			PrerequisiteCodeVsName.Clear();

			// A machine without the 32-bit Uninstall key has no 32-bit view to scan, and goes on
			// to the 64-bit view.
			appRegistryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\");
			// A missing key gives an empty array, so the loop body, which closes the key, never
			// runs on null.
			var subKeyNames = appRegistryKey?.GetSubKeyNames() ?? new string[0];
			foreach (var subKeyName in subKeyNames)
			{
				if (!string.IsNullOrEmpty(subKeyName))
				{
					// Releases the previously opened key (the parent on the first pass, the last
					// subkey afterwards), so only one subkey handle is open at a time.
					appRegistryKey.Close();
					appRegistryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + subKeyName);
					var appRegValueNames = appRegistryKey.GetValueNames();
					if (appRegValueNames.Contains("UninstallString"))
					{
						// Convert.ToString turns a missing DisplayName into an empty string, which
						// simply fails the match below.
						var appDisplayName = Convert.ToString(appRegistryKey.GetValue("DisplayName"));
						var appUninstallString = Convert.ToString(appRegistryKey.GetValue("UninstallString"));
						if (appDisplayName.ToUpper().Contains("MICROSOFT VISUAL C++ 2017 REDISTRIBUTABLE"))
						{
							// Subkey names are unique within one view, so this check matters when
							// the same name appears in both views.
							if (!PrerequisiteCodeVsName.Keys.Contains(subKeyName))
							{
								PrerequisiteCodeVsName.Add(subKeyName, appDisplayName);
								ModifyPrerequisite(appUninstallString);
							}
						}
					}
				}
			}

			// 64 bit registry
			appRegistryKey?.Close();
			// Opening the base key with Registry64 reads the native 64-bit view even from a 32-bit
			// process.
			var rKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			appRegistryKey = rKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\");
			var subKeyNames64 = appRegistryKey.GetSubKeyNames();
			foreach (var subKeyName in subKeyNames64)
			{
				if (!string.IsNullOrEmpty(subKeyName))
				{
					appRegistryKey.Close();
					appRegistryKey = rKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + subKeyName);
					var appRegValueNames = appRegistryKey.GetValueNames();
					if (appRegValueNames.Contains("UninstallString"))
					{
						var appDisplayName = Convert.ToString(appRegistryKey.GetValue("DisplayName"));
						var appUninstallString = Convert.ToString(appRegistryKey.GetValue("UninstallString"));
						if (appDisplayName.ToUpper().Contains("MICROSOFT VISUAL C++ 2017 REDISTRIBUTABLE"))
						{
							if (!PrerequisiteCodeVsName.Keys.Contains(subKeyName))
							{
								PrerequisiteCodeVsName.Add(subKeyName, appDisplayName);
								ModifyPrerequisite(appUninstallString);
							}
						}
					}
				}
			}
			appRegistryKey.Close();
			rKey.Close();
		}

		/// <summary>
		/// Exceptions are swallowed, so one failed uninstall does not stop the scan of the
		/// remaining entries.
		/// </summary>
		private static void ModifyPrerequisite(string uninstallString)
		{
			try
			{
				var args = "";
				var uninstall = new Process();
				if (uninstallString.ToUpper().StartsWith("MSIEXEC")) // EG. - MSIExec.exe /X{B5DFC2C2-0FB2-4F42-83A9-74092E23C53A}
				{
					// For "MSIExec.exe /X{B5DF...}", the second space-separated token
					// "/X{B5DF...}" is kept, and args becomes "/X{B5DF...} /quiet". Any further
					// tokens are dropped.
					string GUID = uninstallString.Split(' ')[1];
					uninstall.StartInfo.FileName = "MsiExec.exe";
					args = GUID + (GUID.Contains("quiet") ? "" : " /quiet");
				}
				else
				{
					// Other uninstall strings run through "cmd /C", which parses the program path
					// together with its own arguments.
					uninstall.StartInfo.FileName = "cmd.exe";
					uninstall.StartInfo.CreateNoWindow = true;
					uninstall.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					if (uninstallString.ToUpper().Contains("UNINS000.EXE"))
						args = "/C " + uninstallString + " /SILENT";
					else args = "/C " + uninstallString + (uninstallString.Contains("quiet") ? "" : " /quiet");
				}

				uninstall.StartInfo.Arguments = args;
				uninstall.StartInfo.Verb = "runas";
				// UseShellExecute must be false for the redirects below to be allowed.
				uninstall.StartInfo.UseShellExecute = false;
				uninstall.StartInfo.RedirectStandardOutput = true;
				uninstall.StartInfo.RedirectStandardError = true;
				uninstall.Start();
				// Both redirected streams are read to the end, so this call returns only after the
				// uninstaller has closed its output, keeping packages from uninstalling at the
				// same time. Standard output is read alongside standard error, so an uninstaller
				// that fills its output pipe is not left waiting on it.
				var stdoutRead = uninstall.StandardOutput.ReadToEndAsync();
				uninstall.StandardError.ReadToEnd();
				stdoutRead.Wait();
				uninstall.Dispose();
			}
			catch (Exception) { }
		}

		#endregion

		#region Public interface

		/// <summary>
		/// Maps each matched subkey name to its display name.
		/// </summary>
		public static SortedDictionary<string, string> PrerequisiteCodeVsName = new SortedDictionary<string, string>();

		#endregion

		#region Private members

		/// <summary>
		/// Shared by both scans. It holds whichever Uninstall key or subkey was opened last.
		/// </summary>
		private static RegistryKey appRegistryKey = null;

		#endregion
	}
}
