using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Lantedor.SaaS.Updater.Tests
{
	/// <summary>
	/// A copy of the built Updater.exe in a new folder, started under mono as a user starts it,
	/// with a new HOME (an empty registry and product store) and the stand-ins of stubs/ in reach.
	/// </summary>
	internal sealed class UpdaterRun
	{
		private static readonly string Stubs = FindStubs();

		public UpdaterRun(string trustedRoots = null)
		{
			Directory.CreateDirectory(Home);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe"), Exe);
			TrustedRoots = trustedRoots;
		}

		public string Folder { get; } = Path.Combine(Path.GetTempPath(), "updater-tests", Guid.NewGuid().ToString("N"));

		public string Home => Path.Combine(Folder, "home");

		public string Exe => Path.Combine(Folder, "Updater.exe");

		public string Log => File.Exists(Path.Combine(Folder, "Updater.log")) ? File.ReadAllText(Path.Combine(Folder, "Updater.log")) : string.Empty;

		public string TrustedRoots { get; }

		public Process Start(string fileName, string arguments)
		{
			var info = new ProcessStartInfo(fileName, arguments)
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				WorkingDirectory = Folder
			};
			info.EnvironmentVariables["HOME"] = Home;
			info.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
			info.EnvironmentVariables["LD_LIBRARY_PATH"] = Stubs;
			info.EnvironmentVariables.Remove("WINTRUST_ROOTS");
			if (TrustedRoots != null)
			{
				info.EnvironmentVariables["WINTRUST_ROOTS"] = TrustedRoots;
			}
			return Process.Start(info);
		}

		/// <summary>
		/// Runs mono Updater.exe with the arguments to its end and returns its console.
		/// </summary>
		public string Run(string arguments)
		{
			using (var process = Start("mono", $"\"{Exe}\" {arguments}"))
			{
				var console = process.StandardOutput.ReadToEnd();
				Assert.True(process.WaitForExit(60000));
				return console;
			}
		}

		/// <summary>
		/// Writes the per user registry key as Mono keeps it: folders in lower case, values.xml.
		/// </summary>
		public void Register(string subKey, string installFolder, string installerVersion, string scVersion)
		{
			var key = Path.Combine(Home, ".mono/registry/CurrentUser/software/lantedor", subKey.ToLowerInvariant());
			Directory.CreateDirectory(key);
			File.WriteAllText(Path.Combine(key, "values.xml"),
				$"<values><value name=\"InstallFolder\" type=\"string\">{installFolder}</value>" +
				$"<value name=\"InstallerVersion\" type=\"string\">{installerVersion}</value>" +
				$"<value name=\"SCVersion\" type=\"string\">{scVersion}</value></values>");
		}

		public string CallerPath => Path.Combine(Folder, "Caller");

		/// <summary>
		/// Starts a copy of sleep as the caller whose process id the updater is given.
		/// </summary>
		public Process StartCaller()
		{
			File.Copy("/bin/sleep", CallerPath);
			return Start(CallerPath, "60");
		}

		/// <summary>
		/// Puts a script that records its arguments in recordFile where the updater may start it.
		/// </summary>
		public static void WriteScript(string path, string recordFile)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, $"#!/bin/sh\necho \"$@\" > \"{recordFile}.new\" && mv \"{recordFile}.new\" \"{recordFile}\"\n");
			Exec("chmod", $"+x \"{path}\"");
		}

		public static void Exec(string fileName, string arguments)
		{
			using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardError = true }))
			{
				var error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				Assert.True(process.ExitCode == 0, error);
			}
		}

		public static void WaitUntil(Func<bool> condition)
		{
			for (var watch = Stopwatch.StartNew(); !condition() && watch.Elapsed < TimeSpan.FromSeconds(15);)
			{
				Thread.Sleep(100);
			}
			Assert.True(condition());
		}

		private static string FindStubs()
		{
			var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!File.Exists(Path.Combine(folder.FullName, "stubs", "msi.dll")))
			{
				folder = folder.Parent ?? throw new InvalidOperationException("stubs/msi.dll is not built: run make -C stubs");
			}
			return Path.Combine(folder.FullName, "stubs");
		}
	}
}
