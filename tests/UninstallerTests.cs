/*
 * Runs the built executable as a Mono child process with a chosen registry folder and PATH, then
 * checks its exit code and the lines it leaves in uninstall.log. Sample is one shared run with the
 * Stubs folder ahead of the usual PATH, and most facts read it. The last two facts make their own
 * runs, one with a narrowed PATH and one with a registry that lacks the 32-bit key.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RedistributableUninstaller.Tests
{
	public class UninstallerTests
	{
		#region Helpers

		/// <summary>
		/// Four levels above the test output folder; the stubs and the build output are found
		/// relative to it.
		/// </summary>
		static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
		static readonly string Stubs = Path.Combine(Root, "stubs");
		/// <summary>
		/// Being static, this run happens once and every fact reading Sample shares its result; ":"
		/// is the Unix PATH separator Mono expects.
		/// </summary>
		static readonly (int Code, string[] Log) Sample = Run(Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));

		// The constructor ends the process, so the built program runs as a child under Mono
		// against the sample registry, in a fresh folder that gets its own uninstall.log.
		static (int Code, string[] Log) Run(string path, string registry = "registry")
		{
			var folder = Directory.CreateTempSubdirectory().FullName;
			var start = new ProcessStartInfo("mono", Path.Combine(Root, "src/bin/Debug/net48/RedistributableUninstaller.exe")) { WorkingDirectory = folder };
			start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Stubs, registry);
			start.Environment["PATH"] = path;
			using var process = Process.Start(start);
			process.WaitForExit();
			var log = Path.Combine(folder, "uninstall.log");
			// A missing log yields an empty array, so the count checks fail instead of throwing.
			return (process.ExitCode, File.Exists(log) ? File.ReadAllLines(log) : new string[0]);
		}

		#endregion

		[Fact]
		public void Starts_and_exits_with_code_0() => Assert.Equal(0, Sample.Code);

		[Fact]
		public void Each_2017_redistributable_is_uninstalled_once_32_bit_view_first()
		{
			var log = Sample.Log;
			// FindIndex gives -1 when no line contains the part.
			int At(string part) => Array.FindIndex(log, line => line.Contains(part));
			Assert.Equal(4, log.Length);
			// Every line for the first pair of entries must come before any line for the second
			// pair.
			Assert.True(Math.Max(At("C239CEA1"), At("{0b5e8e8a")) < Math.Min(At("427ada59"), At("unins000")));
			Assert.DoesNotContain(log, line => line.Contains("d992c12e") || line.Contains(@"C:\Other"));
		}

		[Fact]
		public void Command_forms_are_silent()
		{
			Assert.Contains("MsiExec.exe /X{C239CEA1-D49E-4E16-8E87-8C055765F7EC} /quiet", Sample.Log);
			Assert.Contains(@"cmd.exe /C C:\ProgramData\Package Cache\{0b5e8e8a-1d1e-4b8e-9a6f-5c2d7f3e9a01}\VC_redist.x86.exe /uninstall /quiet", Sample.Log);
			Assert.Contains(@"cmd.exe /C C:\ProgramData\Package Cache\{427ada59-85e7-4bc8-b8d5-ebf59db60423}\VC_redist.x64.exe /uninstall /quiet", Sample.Log);
			Assert.Contains(@"cmd.exe /C C:\Program Files\Redist Tools\unins000.exe /SILENT", Sample.Log);
		}

		[Fact]
		public void An_uninstaller_that_cannot_start_does_not_stop_the_others()
		{
			// Only the cmd.exe stand-in is on PATH, so MsiExec.exe fails in the 32-bit view
			// before the 64-bit view's packages run.
			var folder = Directory.CreateTempSubdirectory().FullName;
			// The link lets this folder, used as the whole PATH, hold only cmd.exe.
			File.CreateSymbolicLink(Path.Combine(folder, "cmd.exe"), Path.Combine(Stubs, "cmd.exe"));
			var (code, log) = Run(folder);
			Assert.Equal(0, code);
			Assert.Equal(3, log.Length);
			Assert.DoesNotContain(log, line => line.StartsWith("MsiExec"));
		}

		[Fact]
		public void A_machine_without_the_32_bit_key_still_uninstalls_the_64_bit_view()
		{
			// The store holds the native Uninstall key alone, with no WOW6432Node key.
			var registry = Directory.CreateTempSubdirectory().FullName;
			Directory.CreateDirectory(Path.Combine(registry, "LocalMachine/software"));
			// Linking the sample's native branch keeps every other key the same as in Sample's
			// registry.
			Directory.CreateSymbolicLink(Path.Combine(registry, "LocalMachine/software/microsoft"), Path.Combine(Stubs, "registry/LocalMachine/software/microsoft"));
			var (code, log) = Run(Stubs + ":" + Environment.GetEnvironmentVariable("PATH"), registry);
			Assert.Equal(0, code);
			Assert.Equal(3, log.Length);
			// The C:\Other entry, absent from Sample's log, is expected to appear in this run.
			Assert.Contains(log, line => line.Contains(@"C:\Other"));
		}
	}
}
