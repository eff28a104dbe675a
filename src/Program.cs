/*
 * Runs a signed MSI package through msiexec, then starts the newly installed application or, if
 * installation did not succeed, restarts the process that called the updater. Main parses the
 * command line into UpdaterCommandLineArguments and drives the whole flow. Before installing,
 * IsValidMsiFile checks four things about the package: the signer name, that it is not
 * self-signed, that it has code-signing usage, and that WinVerifyTrust accepts it. After a zero
 * exit code, the product is found through MsiHelper by package file name, and its folder and
 * version are replaced from per-user registry entries. Every step writes to Updater.log beside the
 * executable, and token values are removed from logged command lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Lantedor.SaaS.Updater
{
	internal static class Program
	{
		/// <summary>
		/// Quiet-mode installs are abandoned after 300000 ms, which is five minutes; interactive
		/// installs wait with no limit.
		/// </summary>
		private const int InstallationTimeout = 300000;

		/// <summary>
		/// Serves as the MsiHelper query filter and as the case-insensitive prefix that each
		/// product's publisher must start with. It is also set as the publisher on products read
		/// from the registry.
		/// </summary>
		private const string CompanyName = "Lantedor";

		/// <summary>
		/// Native entry point, called only from the string overload below, which builds the action
		/// GUID and WINTRUST_DATA in unmanaged memory and passes pointers to them.
		/// </summary>
		[DllImport("Wintrust.dll", EntryPoint = "WinVerifyTrust")]
		private static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWinTrustData);

		/// <summary>
		/// Steps run in a fixed order: optional delay, diagnostics (which ends the run), lookup of
		/// the caller's executable, install, then launch or restart, then optional key wait and
		/// self-deletion. A failure in one step is logged and does not stop the later steps.
		/// </summary>
		private static void Main(string[] args)
		{
			// The raw command line goes through LogCommandLine so that token values are dropped
			// before they reach the log file.
			LogCommandLine("Command line = ", Environment.CommandLine);

			var cmdLineArgs = CommandLine.SplitArguments(Environment.CommandLine);

			var arguments = new UpdaterCommandLineArguments();
			CommandLine.Process(arguments, cmdLineArgs);

			// Wait is in seconds; a Wait of 10 sleeps ten seconds before anything else happens.
			if (arguments.Wait is int delay)
			{
				Log($"Waiting {delay} seconds");
				Thread.Sleep(TimeSpan.FromSeconds(delay));
			}

			if (arguments.Diagnostics == true)
			{
				Diagnose();
				return;
			}

			// The caller's executable path is captured before installing so the fallback branch
			// can restart it later. It stays null when no process id is given or when the lookup
			// throws, for example because that process has already exited.
			string processFilename = null;

			if (arguments.ProcessId.HasValue)
			{
				try
				{
					var processId = arguments.ProcessId.Value;
					var process = Process.GetProcessById(processId);
					if (process != null)
					{
						var processModule = process.MainModule;
						if (processModule != null)
						{
							processFilename = processModule.FileName;
							Log($"Process id {processId} has been found: {processFilename}");
						}
						else
						{
							LogError($"Cannot retrieve process's main module");
						}
					}
					else
					{
						LogError($"Error: Process id {processId} could not be found");
					}
				}
				catch (Exception ex)
				{
					LogError("Unable to list processes", ex);
				}
			}

			// Becomes true only when msiexec exits with code 0 within the allowed time. It selects
			// the launch branch; otherwise the caller is restarted.
			bool success = false;
			string installerFilename = null;
			if (string.IsNullOrEmpty(arguments.Installer) == false)
			{
				try
				{
					Log($"Validating msi file certificate...");
					if (IsValidMsiFile(arguments.Installer) == false)
					{
						LogError("The msi file certificate is invalid");
					}
					else
					{
						Log("Installing...");

						// Only the file name is kept, because RetrieveProductFromInstaller matches
						// it against each product's PackageName.
						installerFilename = Path.GetFileName(arguments.Installer);

						var processStartInfo = new ProcessStartInfo("msiexec.exe");
						// The package path is quoted so that a path with spaces reaches msiexec as
						// one argument.
						var startInfoArguments = @"/i """ + arguments.Installer + @"""";
						if (arguments.QuietMode == true)
						{
							// /qb gives msiexec a basic progress UI with no prompts, which is why
							// only this mode is given a timeout.
							startInfoArguments = $"{startInfoArguments} /qb";
						}
						processStartInfo.Arguments = startInfoArguments;

						Log($"{processStartInfo.FileName} {processStartInfo.Arguments}");

						var process = Process.Start(processStartInfo);

						bool exited;
						if (arguments.QuietMode == true)
						{
							Log($"Waiting for installer... (timeout: {InstallationTimeout} ms)");
							exited = process.WaitForExit(InstallationTimeout);
						}
						else
						{
							Log("Waiting for installer...");
							process.WaitForExit();
							exited = true;
						}

						// A timed-out install counts as a failure and leads to the restart branch
						// below.
						if (exited == false)
						{
							Log($"Installation timed out");
							success = false;
						}
						else
						{
							var returnValue = process.ExitCode;
							Log($"Installer completed with code {returnValue}");

							success = returnValue == 0;

							// The package is deleted only after a successful install and only when
							// requested; a failed delete is logged but does not change success.
							if (success && arguments.DeleteInstaller == true)
							{
								try
								{
									Log($"Deleting installer file {arguments.Installer}");
									File.Delete(arguments.Installer);
								}
								catch (Exception ex)
								{
									LogError($"Failed to delete the msi file ({arguments.Installer})", ex);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					LogError("Failed to run the installer", ex);
				}
			}

			if (success)
			{
				try
				{
					// installerFilename is always set when success is true, because both are
					// assigned in the same install branch.
					var product = RetrieveProductFromInstaller(installerFilename);
					if (product != null)
					{
						Log($"Latest installation is {product.Name} {product.Version} at {product.InstallFolder}");

						// The registry entry with a matching InstallerVersion, if one exists,
						// replaces the MSI folder and version; the launch then uses whichever
						// folder remains.
						if (OverrideInstallFolderFromRegistry(product))
						{
							Log("Overriding installation folder to " + product.InstallFolder);
						}
						else
						{
							LogError("Overriding installation folder from registry failed");
						}


						if (!string.IsNullOrEmpty(arguments.Launch))
						{
							try
							{
								var exeFilename = arguments.Launch;
								var exeArguments = string.Empty;

								// Add directory and login credential options
								if (!string.IsNullOrEmpty(arguments.Directory) && !string.IsNullOrEmpty(arguments.LoginBlobFile))
								{
									// A login blob file wins over a token when both are given.
									// Without a Directory, neither option is passed and
									// exeArguments stays empty.
									exeArguments += $"/d {arguments.Directory} /lbf {arguments.LoginBlobFile}";
								}
								else if (!string.IsNullOrEmpty(arguments.Directory) && !string.IsNullOrEmpty(arguments.Token))
								{
									exeArguments += $"/d {arguments.Directory} /tx {arguments.Token}";
								}

								// Launch is resolved relative to the install folder; if Launch is
								// an absolute path, Path.Combine returns it unchanged.
								var filePath = Path.Combine(product.InstallFolder, exeFilename);


								LogCommandLine($"Running {filePath}", exeArguments);

								var processStarter = new ProcessStartInfo(filePath);
								processStarter.Arguments = exeArguments;
								// Shell execution starts the application independently of this
								// process, which may exit or delete itself right afterwards.
								processStarter.UseShellExecute = true;
								Process.Start(processStarter);
							}
							catch (Exception ex)
							{
								LogError($"Unable to start the newly installed application", ex);
							}
						}
						else
						{
							LogError($"No launch command specified");
						}
					}
					else
					{
						LogError("No Lantedor products were installed lately");
					}
				}
				catch (Exception ex)
				{
					LogError($"Unable to list the installed products", ex);
				}
			}
			else if (!string.IsNullOrEmpty(processFilename))
			{
				try
				{
					// This branch runs whenever no install succeeded, including when no installer
					// was given, provided the caller's executable path was found.
					LogError("Installation failed, restarting " + processFilename);

					var processStarter = new ProcessStartInfo(processFilename);
					processStarter.UseShellExecute = true;

					// Add directory and login credential options
					if (!string.IsNullOrEmpty(arguments.Directory) && !string.IsNullOrEmpty(arguments.LoginBlobFile))
					{
						// Arguments starts empty, so += simply sets the options. Unlike the launch
						// branch, the token form puts /sku before the directory option.
						processStarter.Arguments += $"/d {arguments.Directory} /lbf {arguments.LoginBlobFile}";
					}
					else if (!string.IsNullOrEmpty(arguments.Directory) && !string.IsNullOrEmpty(arguments.Token))
					{
						processStarter.Arguments += $"/sku /d {arguments.Directory} /tx {arguments.Token}";
					}

					LogCommandLine(processFilename, processStarter.Arguments);

					Process.Start(processStarter);
				}
				catch (Exception ex)
				{
					LogError("Unable to restart the caller process", ex);
				}
			}

			if (arguments.Debug == true)
			{
				// In debug mode the console waits for a key, which also delays the self-deletion
				// below.
				Console.ReadKey();
			}

			if (arguments.AutoDelete == true)
			{
				try
				{
					LogDebug("Self deleting...");

					// cmd waits about three seconds, using choice with a default answer, and then
					// deletes this executable. The delay lets the current process exit first so
					// the file is no longer locked.
					var path = Process.GetCurrentProcess().MainModule.FileName;
					var processInfo = new ProcessStartInfo("cmd.exe");
					processInfo.Arguments = $"/C choice /C Y /N /D Y /T 3 & del \"{path}\"";
					processInfo.WindowStyle = ProcessWindowStyle.Hidden;
					processInfo.CreateNoWindow = true;

					Process.Start(processInfo);
				}
				catch (Exception ex)
				{
					LogError($"Unable to self delete", ex);
				}
			}
		}

		/// <summary>
		/// Looks up the extension by OID and casts it to the enhanced key usage type. Returns true
		/// only when one of its usages equals the code-signing OID; returns false when the
		/// extension is absent or is of another type.
		/// </summary>
		private static bool CertificateHasCodeSigning(X509Certificate2 cert)
		{
			var x509EnhancedKeyUsageExtension = cert.Extensions["2.5.29.37"] as X509EnhancedKeyUsageExtension;
			if (null == x509EnhancedKeyUsageExtension)
			{
				return false; // There is a certificate extension, but it's not the correct extension.
			}

			// The signing certificate has a code signing extension.
			foreach (var oid in x509EnhancedKeyUsageExtension.EnhancedKeyUsages)
			{
				if (oid.Value != null && oid.Value.Equals("1.3.6.1.5.5.7.3.3"))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Prints name, version and folder for products installed in the last 15 days, newest
		/// first, after applying the registry override to each. When no version was set, the MSI
		/// installer version is shown instead.
		/// </summary>
		private static void Diagnose()
		{
			StringBuilder builder = new StringBuilder();

			var products = ListLatestLantedorProductsFromMsi(TimeSpan.FromDays(15));

			builder.AppendLine($"{products.Count} products found.");
			builder.AppendLine();

			foreach (var product in products)
			{
				OverrideInstallFolderFromRegistry(product);

				builder.AppendLine("Name: " + product.Name);
				builder.AppendLine($"Version: {product.Version ?? product.InstallerVersion}");
				builder.AppendLine("Install folder: " + product.InstallFolder);
				builder.AppendLine("-------------------------------------------------------------------------------");
			}

			Console.WriteLine(builder.ToString());
		}

		/// <summary>
		/// Applies the same filter as RetrieveProductFromInstaller with a window chosen by the
		/// caller; with 15 days, only products whose InstallDate is less than 15 days ago are kept.
		/// </summary>
		private static List<Product> ListLatestLantedorProductsFromMsi(TimeSpan range)
		{
			return
				MsiHelper.GetProducts(CompanyName, null, null, MsiHelper.UserContexts.All)
				.Where(x => (x.IsInstalled
					&& x.Publisher.StartsWith(CompanyName, StringComparison.InvariantCultureIgnoreCase)
					&& DateTime.Now - x.InstallDate < range))
				.OrderByDescending(x => x.InstallDate)
				.ToList();
		}

		/// <summary>
		/// Reads each per-user subkey whose name starts with the product prefix and keeps it only
		/// when InstallFolder is present and both version strings parse. A missing root key yields
		/// an empty list. Registry products get DateTime.MinValue as their date.
		/// </summary>
		private static List<Product> ListLatestLantedorProductsFromRegistry()
		{
			var products = new List<Product>();
			var lantedorKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Lantedor\");
			if (lantedorKey == null)
			{
				return products;
			}

			var subKeyNames = lantedorKey.GetSubKeyNames();
			if (subKeyNames != null)
			{
				foreach (var subKey in subKeyNames.Where(x => x.StartsWith("Lantedor Security Center SaaS", StringComparison.InvariantCultureIgnoreCase)))
				{
					var key = lantedorKey.OpenSubKey(subKey, false);
					if (key != null)
					{
						string installFolder = key.GetValue("InstallFolder") as string;
						string installerVersion = key.GetValue("InstallerVersion") as string;
						string scVersion = key.GetValue("SCVersion") as string;

						if ((installFolder != null) && Version.TryParse(installerVersion, out var installer) && Version.TryParse(scVersion, out var sc))
						{
							products.Add(new Product("Security Center SaaS", sc, installer, installFolder, null, CompanyName, DateTime.MinValue));
						}
					}
				}
			}

			return products;
		}


		/// <summary>
		/// Owns one unmanaged block and frees it with the Marshal call that matches its
		/// AllocMethod, either on Dispose or from the finalizer. The implicit conversion lets it be
		/// passed wherever an IntPtr is expected.
		/// </summary>
		internal sealed class UnmanagedPointer : IDisposable
		{
			private AllocMethod m_meth;
			private IntPtr m_ptr;

			internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
			{
				m_meth = method;
				m_ptr = ptr;
			}

			~UnmanagedPointer()
			{
				Dispose(false);
			}

			public void Dispose()
			{
				Dispose(true);
			}

			private void Dispose(bool disposing)
			{
				// Zeroing the pointer after freeing makes a second Dispose, or a finalizer run
				// after Dispose, do nothing.
				if (m_ptr != IntPtr.Zero)
				{
					if (m_meth == AllocMethod.HGlobal)
					{
						Marshal.FreeHGlobal(m_ptr);
					}
					else if (m_meth == AllocMethod.CoTaskMem)
					{
						Marshal.FreeCoTaskMem(m_ptr);
					}

					m_ptr = IntPtr.Zero;
				}

				if (disposing)
				{
					GC.SuppressFinalize(this);
				}
			}

			public static implicit operator IntPtr(UnmanagedPointer ptr)
			{
				return ptr.m_ptr;
			}
		}

		internal enum AllocMethod
		{
			HGlobal,
			CoTaskMem
		}

		/// <summary>
		/// These values match the native WinTrust constants carried in WINTRUST_DATA fields, so
		/// they must keep their numbers.
		/// </summary>
		internal enum RevocationCheckFlags
		{
			None = 0x00000000,
			WholeChain = 0x00000001
		}

		internal enum StateAction
		{
			Ignore = 0x00000000,
			Verify = 0x00000001,
			Close = 0x00000002,
			AutoCache = 0x00000003,
			AutoCacheFlush = 0x00000004
		}

		internal enum TrustProviderFlags
		{
			NoIE4Chain = 0x00000002,
			NoPolicyUsage = 0x00000004,
			RevocationCheckNone = 0x00000010,
			RevocationCheckEndCert = 0x00000020,
			RevocationCheckChain = 0x00000040,
			RevocationCheckChainExcludeRoot = 0x00000080,
			Safer = 0x00000100,
			HashOnly = 0x00000200,
			UseDefaultOSVerCheck = 0x00000400,
			LifetimeSigning = 0x00000800,
			UseIE4Trust = 0x00000001
		}

		internal enum UIContext
		{
			Execute = 0x00000000,
			Install = 0x00000001
		}

		internal enum UiChoice
		{
			All = 0x00000001,
			NoUI = 0x00000002,
			NoBad = 0x00000003,
			NoGood = 0x00000004
		}

		internal enum UnionChoice
		{
			File = 0x00000001,
			Catalog = 0x00000002,
			Blob = 0x00000003,
			Signer = 0x00000004,
			Cert = 0x00000005
		}

		// WINTRUST_FILE_INFO
		internal struct WINTRUST_FILE_INFO : IDisposable
		{
			public uint cbStruct;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pcwszFilePath;
			public IntPtr hFile;
			public IntPtr pgKnownSubject;

			/// <summary>
			/// cbStruct holds the marshaled size that the native side reads. A known-subject GUID
			/// is copied into HGlobal memory only when it is non-empty; WinVerifyTrust passes
			/// Guid.Empty, so nothing is allocated there.
			/// </summary>
			public WINTRUST_FILE_INFO(string fileName, Guid subject)
			{
				cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
				pcwszFilePath = fileName;

				if (subject != Guid.Empty)
				{
					pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
					Marshal.StructureToPtr(subject, pgKnownSubject, true);
				}
				else
				{
					pgKnownSubject = IntPtr.Zero;
				}
				hFile = IntPtr.Zero;
			}

			public void Dispose()
			{
				Dispose(true);
			}
			/// <summary>
			/// Frees the known-subject GUID block when one was allocated.
			/// </summary>
			private void Dispose(bool disposing)
			{
				if (pgKnownSubject != IntPtr.Zero)
				{
					Marshal.DestroyStructure(this.pgKnownSubject, typeof(Guid));
					Marshal.FreeHGlobal(this.pgKnownSubject);
				}
			}
		}

		// WINTRUST_DATA
		internal struct WINTRUST_DATA : IDisposable
		{
			public uint cbStruct;
			public IntPtr pPolicyCallbackData;
			public IntPtr pSIPCallbackData;
			public UiChoice dwUIChoice;
			public RevocationCheckFlags fdwRevocationChecks;
			public UnionChoice dwUnionChoice;
			public IntPtr pInfoStruct;
			public StateAction dwStateAction;
			public IntPtr hWVTStateData;
			private IntPtr pwszURLReference;
			public TrustProviderFlags dwProvFlags;
			public UIContext dwUIContext;

			/// <summary>
			/// Copies fileInfo into a new HGlobal block referenced by pInfoStruct. It sets the
			/// union choice to File, requests no UI and no revocation checks, and keeps no state
			/// between calls.
			/// </summary>
			public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
			{
				cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));

				pInfoStruct = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
				Marshal.StructureToPtr(fileInfo, pInfoStruct, false);

				dwUnionChoice = UnionChoice.File; //indicates that WINTRUST_FILE_INFO is in union
				pPolicyCallbackData = IntPtr.Zero;
				pSIPCallbackData = IntPtr.Zero;
				dwUIChoice = UiChoice.NoUI;
				fdwRevocationChecks = RevocationCheckFlags.None;
				dwStateAction = StateAction.Ignore;
				hWVTStateData = IntPtr.Zero;
				pwszURLReference = IntPtr.Zero;
				dwProvFlags = TrustProviderFlags.Safer;
				dwUIContext = UIContext.Execute;
			}

			public void Dispose()
			{
				Dispose(true);
			}
			/// <summary>
			/// Reads the file info back to free its GUID, and DestroyStructure releases the native
			/// copy of the path string before the block itself is freed. It must run only once for
			/// each constructed value.
			/// </summary>
			private void Dispose(bool disposing)
			{
				if (dwUnionChoice == UnionChoice.File)
				{
					WINTRUST_FILE_INFO info = (WINTRUST_FILE_INFO)Marshal.PtrToStructure(pInfoStruct, typeof(WINTRUST_FILE_INFO));
					info.Dispose();
					Marshal.DestroyStructure(pInfoStruct, typeof(WINTRUST_FILE_INFO));
				}
				Marshal.FreeHGlobal(pInfoStruct);
			}
		}

		/// <summary>
		/// Compares the signer's simple name against four exact spellings. Only the case of the
		/// suffix's first letter and the trailing period may vary; any other spelling or extra
		/// whitespace fails.
		/// </summary>
		private static bool IsCertificateNameValid(string certificateName)
		{
			if (string.IsNullOrEmpty(certificateName))
			{
				return false;
			}

			if (certificateName == "Lantedor Inc."
				|| certificateName == "Lantedor Inc"
				|| certificateName == "Lantedor inc."
				|| certificateName == "Lantedor inc")
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Counts a certificate as self-signed when its subject and issuer names are equal as
		/// strings. A null argument throws, which IsValidMsiFile's catch turns into false.
		/// </summary>
		private static bool IsCertificateSelfSigned(X509Certificate2 certificateToTest)
		{
			if (certificateToTest == null)
			{
				throw new ArgumentNullException(nameof(certificateToTest));
			}

			return certificateToTest.SubjectName.Name == certificateToTest.IssuerName.Name;
		}

		/// <summary>
		/// WinVerifyTrust returns 0 for a trusted signature; any other value is an error code and
		/// counts as untrusted.
		/// </summary>
		private static bool IsTrusted(string fileName)
		{
			return WinVerifyTrust(fileName) == 0;
		}

		/// <summary>
		/// Building an X509Certificate2 from a signed file loads the signer certificate from its
		/// Authenticode signature. An unsigned or unreadable file throws, and the catch leaves
		/// success false, as does a missing file. Checks stop at the first failure, so the native
		/// trust call runs last.
		/// </summary>
		private static bool IsValidMsiFile(string msiFilePath)
		{
			bool success = false;

			try
			{
				if (File.Exists(msiFilePath))
				{
					var certificate = new X509Certificate2(msiFilePath);

					success = IsCertificateNameValid(certificate.GetNameInfo(X509NameType.SimpleName, false)) &&
							  !IsCertificateSelfSigned(certificate) &&
							  CertificateHasCodeSigning(certificate) &&
							  IsTrusted(msiFilePath);
				}
			}
			catch
			{
				// invalid file
			}

			return success;
		}

		/// <summary>
		/// Resolved once, at type initialization, to Updater.log in the application's base
		/// directory.
		/// </summary>
		private static string LogFilePath = Path.Combine(AppContext.BaseDirectory, "Updater.log");

		/// <summary>
		/// Splits cmdLine with the same splitter Main uses. Any argument ending in token,
		/// tokenencrypted or tx, ignoring case, is dropped together with the argument after it. For
		/// example, "/d host /tx abc" logs as " /d host".
		/// </summary>
		private static void LogCommandLine(string log, string cmdLine)
		{
			StringBuilder strBuilder = new StringBuilder();

			if (!string.IsNullOrEmpty(log))
			{
				strBuilder.Append(log);
			}

			if (!string.IsNullOrEmpty(cmdLine))
			{
				string[] cmdLineArgs = CommandLine.SplitArguments(cmdLine);
				for (int i = 0; i < cmdLineArgs.Length; ++i)
				{
					var cmdLineArg = cmdLineArgs[i];
					var cmdLineArgLowerInvariant = cmdLineArg.ToLowerInvariant();

					if (cmdLineArgLowerInvariant.EndsWith("token") || cmdLineArgLowerInvariant.EndsWith("tokenencrypted") || cmdLineArgLowerInvariant.EndsWith("tx"))
					{
						++i; // skip next argument
					}
					else
					{
						strBuilder.Append(' ');
						strBuilder.Append(cmdLineArg);
					}
				}
			}

			Log(strBuilder.ToString());
		}

		/// <summary>
		/// Debug entries are written only to the file, not the console.
		/// </summary>
		private static void LogDebug(string log, Exception ex = null)
		{
			Log(log, true, ex);
		}

		/// <summary>
		/// Errors are also written only to the file, with an ERROR: prefix.
		/// </summary>
		private static void LogError(string log, Exception ex = null)
		{
			Log("ERROR: " + log, true, ex);
		}

		/// <summary>
		/// Each entry is a timestamped line, followed by the exception message and stack trace when
		/// one is given. The console gets the entry only when debug is false; the file always does.
		/// Any failure while logging, such as a locked file, is swallowed so that logging never
		/// stops the run.
		/// </summary>
		private static void Log(string log, bool debug = false, Exception ex = null)
		{
			try
			{
				StringBuilder builder = new StringBuilder();
				builder.AppendLine($"{DateTime.Now}: {log}");

				if (ex != null)
				{
					builder.AppendLine(ex.Message);
					builder.AppendLine(ex.StackTrace);
				}

				if (!debug)
				{
					Console.WriteLine(builder.ToString());
				}

				File.AppendAllText(LogFilePath, builder.ToString());
			}
			catch
			{

			}
		}

		/// <summary>
		/// Copies the folder and version of the first registry product with an equal
		/// InstallerVersion onto the given product in place. Returns false and leaves the product
		/// unchanged when there is no match.
		/// </summary>
		private static bool OverrideInstallFolderFromRegistry(Product product)
		{
			var products = ListLatestLantedorProductsFromRegistry();
			if (products != null)
			{
				var registeredProduct = products.FirstOrDefault(p => p.InstallerVersion == product.InstallerVersion);
				if (registeredProduct != null)
				{
					product.InstallFolder = registeredProduct.InstallFolder;
					product.Version = registeredProduct.Version;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Considers only installed products from the publisher installed within the last day,
		/// newest first. Returns the first whose PackageName equals the installer file name,
		/// ignoring case, or null for an empty name or no match.
		/// </summary>
		private static Product RetrieveProductFromInstaller(string installerFilename)
		{
			var listProducts =
				 MsiHelper.GetProducts(CompanyName, null, null, MsiHelper.UserContexts.All)
				.Where(x => (x.IsInstalled
					&& x.Publisher.StartsWith(CompanyName, StringComparison.InvariantCultureIgnoreCase)
					&& DateTime.Now - x.InstallDate < TimeSpan.FromDays(1)))
				.OrderByDescending(x => x.InstallDate);


			Product latestProduct = null;
			if (string.IsNullOrEmpty(installerFilename) == false)
			{

				foreach (var product in listProducts)
				{
					// Look for the product based on its file name
					if (product.PackageName.Equals(installerFilename, StringComparison.InvariantCultureIgnoreCase))
					{
						latestProduct = product;
						break;
					}
				}
			}

			return latestProduct;
		}

		/// <summary>
		/// Writes the action GUID and the WINTRUST_DATA into HGlobal blocks owned by
		/// UnmanagedPointer and calls the native function with no window handle.
		/// wintrustData.Dispose frees the file-info block that the data allocated, and the using
		/// blocks free the GUID and data blocks.
		/// </summary>
		private static uint WinVerifyTrust(string fileName)
		{
			Guid wintrust_action_generic_verify_v2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
			uint result = 0;

			using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
			using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal))
			using (UnmanagedPointer wvtDataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
			{
				WINTRUST_DATA wintrustData = new WINTRUST_DATA(fileInfo);
				IntPtr pGuid = guidPtr;
				IntPtr pWVTData = wvtDataPtr;

				Marshal.StructureToPtr(wintrust_action_generic_verify_v2, pGuid, true);
				Marshal.StructureToPtr(wintrustData, pWVTData, true);

				result = WinVerifyTrust(IntPtr.Zero, pGuid, pWVTData);
				wintrustData.Dispose();
			}

			return result;
		}
	}
}
