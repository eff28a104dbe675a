/*
 * Runs the built updater end to end through UpdaterRun, each test in its own folder and HOME, and
 * checks its console, Updater.log, the product store under HOME/.msi, files kept or deleted and
 * the records of launched scripts. The class shares one Certificates fixture, whose root PEM
 * becomes WINTRUST_ROOTS and whose signer PEMs end each package.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Lantedor.SaaS.Updater.Tests
{
	/// <summary>
	/// One test a job, each starting the built updater under mono as a user does.
	/// </summary>
	public class UpdaterTests : IClassFixture<Certificates>
	{
		/// <summary>
		/// Written into packages and, after a successful install, the name of the store file read
		/// under HOME/.msi.
		/// </summary>
		private const string ProductCode = "{6F1E2D3C-4B5A-4978-8695-A4B3C2D1E0F0}";

		private readonly Certificates certificates;

		public UpdaterTests(Certificates certificates)
		{
			this.certificates = certificates;
		}

		[Fact]
		public void RestartsTheCallerWithItsOptionsAndKeepsTheTokenOutOfConsoleAndLog()
		{
			var run = new UpdaterRun();
			using (var caller = run.StartCaller())
			{
				// The three consoles are joined so the last check covers every run; the first two
				// name the live caller, with short and then long option names.
				var console = run.Run($"/pid {caller.Id} /d https://directory.test /token secret")
					+ run.Run($"/pid {caller.Id} /Directory https://directory.test /LoginBlobFile blob.bin")
					+ run.Run("/pid 999999999 /d https://directory.test /lbf blob.bin");
				// Disposing the Process would not end the 60-second sleep, so it is killed.
				caller.Kill();

				Assert.Contains($"/pid {caller.Id} /d https://directory.test", console);
				Assert.Contains($"Process id {caller.Id} has been found: {run.CallerPath}", run.Log);
				// After a /token run the caller is expected back with /sku and the directory,
				// without the token.
				Assert.Contains($"{run.CallerPath} /sku /d https://directory.test{Environment.NewLine}", run.Log);
				Assert.Contains($"{run.CallerPath} /d https://directory.test /lbf blob.bin", run.Log);
				Assert.Contains("ERROR: Unable to list processes", run.Log);
				Assert.DoesNotContain("secret", console + run.Log);
			}
		}

		[Fact]
		public void WaitsBeforeAnythingElse()
		{
			var run = new UpdaterRun();
			var watch = Stopwatch.StartNew();
			run.Run("/wait 1 /pid 999999999");

			Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(1));
			// Index 1 is the second log line, so waiting must be logged straight after the first.
			Assert.EndsWith("Waiting 1 seconds", run.Log.Split('\n')[1]);
		}

		[Fact]
		public void BareDebugWaitsForAKey()
		{
			var run = new UpdaterRun();
			// script gives the updater a terminal; a lone /d has no value after it, so Process
			// sets the Debug flag.
			using (var terminal = run.Start("script", $"-qec \"mono '{run.Exe}' /d\" /dev/null"))
			{
				// Still running after three seconds shows it waits; one written key must then let
				// it end.
				Assert.False(terminal.WaitForExit(3000));
				terminal.StandardInput.Write("x");
				terminal.StandardInput.Flush();
				Assert.True(terminal.WaitForExit(15000));
			}
		}

		[Fact]
		public void InstallsThenLaunchesFromTheInstallFolderOrTheRegisteredFolder()
		{
			var run = new UpdaterRun(certificates.Pem("root"));
			var installFolder = Path.Combine(run.Folder, "Program Files", "App");
			var registeredFolder = Path.Combine(run.Folder, "Registered");
			var launched = Path.Combine(run.Folder, "launched");
			UpdaterRun.WriteScript(Path.Combine(installFolder, "App.exe"), launched);
			UpdaterRun.WriteScript(Path.Combine(registeredFolder, "App.exe"), launched + "-registered");
			var package = WritePackage(run, ProductCode, installFolder, "signer");

			// A successful install removes the package and starts App.exe from the package's
			// INSTALLFOLDER with only the /d and /lbf options.
			run.Run($"/i \"{package}\" /q /di /l App.exe /d https://directory.test /lbf blob.bin");

			Assert.False(File.Exists(package));
			Assert.Contains("PackageName=Setup 3.1.msi", File.ReadAllText(Path.Combine(run.Home, ".msi", ProductCode)));
			// WriteScript renames its record into place, so once the file exists it holds the
			// whole line.
			UpdaterRun.WaitUntil(() => File.Exists(launched));
			Assert.Equal("/d https://directory.test /lbf blob.bin\n", File.ReadAllText(launched));

			// With a registered key, the next launch comes from its InstallFolder and /token
			// reaches the app as /tx.
			run.Register("Lantedor Security Center SaaS 3", registeredFolder, "3.1.0.0", "3.1.7.42");
			run.Run($"/i \"{WritePackage(run, ProductCode, installFolder, "signer")}\" /l App.exe /d https://directory.test /token secret");

			UpdaterRun.WaitUntil(() => File.Exists(launched + "-registered"));
			Assert.Equal("/d https://directory.test /tx secret\n", File.ReadAllText(launched + "-registered"));
		}

		[Theory]
		// msiexec's ERROR_INSTALL_PACKAGE_INVALID (1620) reaches the updater cut to 8 bits, as 84.
		[InlineData("signer", null, "Installer completed with code 84")]
		[InlineData("other-name", ProductCode, "The msi file certificate is invalid")]
		[InlineData("self-signed", ProductCode, "The msi file certificate is invalid")]
		[InlineData("no-code-signing", ProductCode, "The msi file certificate is invalid")]
		[InlineData("untrusted-root", ProductCode, "The msi file certificate is invalid")]
		public void RestartsTheCallerWhenNothingIsInstalled(string signer, string productCode, string reason)
		{
			var run = new UpdaterRun(certificates.Pem("root"));
			// A null product code leaves ProductCode out, so msiexec rejects the package; every
			// other row fails the certificate check.
			var package = WritePackage(run, productCode, Path.Combine(run.Folder, "App"), signer);
			using (var caller = run.StartCaller())
			{
				run.Run($"/i \"{package}\" /q /di /l App.exe /pid {caller.Id} /d https://directory.test /lbf blob.bin");
				caller.Kill();
			}

			Assert.True(run.Log.Contains(reason), run.Log);
			Assert.False(Directory.Exists(Path.Combine(run.Home, ".msi")));
			Assert.Contains($"Installation failed, restarting {run.CallerPath}", run.Log);
		}

		[Fact]
		public void DiagnosticsListsRecentProductsNewestFirstAndDoesNothingElse()
		{
			var run = new UpdaterRun(certificates.Pem("root"));
			Record(run, "{00000000-0000-0000-0000-000000000001}", "Older", "3.0.0.0", DateTime.Today.AddDays(-3));
			Record(run, "{00000000-0000-0000-0000-000000000002}", "Newer", "4.0.0.0", DateTime.Today);
			Record(run, "{00000000-0000-0000-0000-000000000003}", "Stale", "2.0.0.0", DateTime.Today.AddDays(-20));
			run.Register("Lantedor Security Center SaaS", "/opt/registered", "3.0.0.0", "3.0.5.1");
			var package = WritePackage(run, ProductCode, Path.Combine(run.Folder, "App"), "signer");
			string console;
			using (var caller = run.StartCaller())
			{
				// /diag must only list products, despite /i, /l, /ad and /pid on the same line.
				console = run.Run($"/diag /i \"{package}\" /l App.exe /ad /pid {caller.Id} /d https://directory.test /lbf blob.bin");
				caller.Kill();
			}

			Assert.Contains("2 products found.", console);
			// Newer comes first; Older takes SCVersion and InstallFolder from the registered key;
			// the 20-day-old record is left out.
			var newer = console.IndexOf("Name: Newer\nVersion: 4.0.0.0\nInstall folder: /opt/Newer\n");
			var older = console.IndexOf("Name: Older\nVersion: 3.0.5.1\nInstall folder: /opt/registered\n");
			Assert.True(newer >= 0 && older > newer, console);
			Assert.DoesNotContain("Stale", console);
			Assert.True(File.Exists(package));
			Assert.Equal(3, Directory.GetFiles(Path.Combine(run.Home, ".msi")).Length);
			Assert.DoesNotContain("restarting", run.Log);
			Assert.DoesNotContain("Self deleting", run.Log);
		}

		[Fact]
		public void AutoDeleteRemovesTheStartingExecutableAfterTheUpdaterEnds()
		{
			var run = new UpdaterRun();
			var copy = Path.Combine(run.Folder, "Updater");
			// A copy of this process's own executable is the starting program that /ad must
			// remove.
			File.Copy(Process.GetCurrentProcess().MainModule.FileName, copy);

			using (var updater = run.Start(copy, $"\"{run.Exe}\" /ad"))
			{
				Assert.True(updater.WaitForExit(60000));
			}

			// The copy outlives the updater's exit and disappears only afterwards.
			Assert.True(File.Exists(copy));
			UpdaterRun.WaitUntil(() => !File.Exists(copy));
		}

		private string WritePackage(UpdaterRun run, string productCode, string installFolder, string signer)
		{
			// Every package gets the same spaced path, so each call replaces the last; the
			// signer's PEM follows the text fields.
			var package = Path.Combine(run.Folder, "Downloaded Files", "Setup 3.1.msi");
			Directory.CreateDirectory(Path.GetDirectoryName(package));
			File.WriteAllText(package, (productCode == null ? string.Empty : $"ProductCode={productCode}\n")
				+ $"ProductName=Security Center SaaS\nManufacturer=Lantedor Inc.\nProductVersion=3.1.0.0\nINSTALLFOLDER={installFolder}\n"
				+ File.ReadAllText(certificates.Pem(signer)));
			return package;
		}

		/// <summary>
		/// Records a product in the store of stubs/msi.dll as installed on the given day.
		/// </summary>
		private static void Record(UpdaterRun run, string productCode, string name, string version, DateTime installDate)
		{
			Directory.CreateDirectory(Path.Combine(run.Home, ".msi"));
			// One file per product code holds the fields MsiHelper.GetProducts reads; State=5
			// counts as installed, and InstallDate is written as yyyyMMdd.
			File.WriteAllText(Path.Combine(run.Home, ".msi", productCode),
				$"ProductName={name}\nPublisher=Lantedor Inc.\nVersionString={version}\nInstallLocation=/opt/{name}\n"
				+ $"PackageName={name}.msi\nInstallDate={installDate:yyyyMMdd}\nState=5\n");
		}
	}
}
