/*
 * Declares the options the updater accepts; CommandLine.Process binds each property through its
 * CommandLineOption attribute, which gives a short and a long name. Nullable types let Main tell
 * an absent option from a given one: flags are tested with == true, and Wait and ProcessId through
 * HasValue or a pattern match.
 */
using System;

namespace Lantedor.SaaS.Updater
{
	public sealed class UpdaterCommandLineArguments
	{
		[CommandLineOption(Name = "d", LongName = "Debug", Description = "Debug mode")]
		public bool? Debug { get; set; }

		[CommandLineOption(Name = "diag", LongName = "Diagnostics", Description = "Display information to help diagnose installation issues")]
		public bool? Diagnostics { get; set; }

		[CommandLineOption(Name = "q", LongName = "Quiet", Description = "Flag indicating if we should install in quiet mode")]
		public bool? QuietMode { get; set; }

		[CommandLineOption(Name = "l", LongName = "Launch", Description = "Launch command line")]
		public string Launch { get; set; }

		/// <summary>
		/// Number of seconds Main sleeps before any other step.
		/// </summary>
		[CommandLineOption(Name = "wait", LongName = "Wait", Description = "Wait before starting the application (used for remote debugging)")]
		public int? Wait { get; set; }

		[CommandLineOption(Name = "ad", LongName = "AutoDelete", Description = "Auto delete our self")]
		public bool? AutoDelete { get; set; }

		[CommandLineOption(Name = "i", LongName = "Installer", Description = "Installer's package")]
		public string Installer { get; set; }

		[CommandLineOption(Name = "di", LongName = "DeleteInstaller", Description = "Delete the installer's package after installation")]
		public bool? DeleteInstaller { get; set; }

		[CommandLineOption(Name = "d", LongName = "Directory", Description = "The Directory address to connect to")]
		public string Directory { get; set; }

		[CommandLineOption(Name = "lbf", LongName = "LoginBlobFile", Description = "Specifies the information required to authenticate to the Directory")]
		public string LoginBlobFile { get; set; }

		/// <summary>
		/// Main uses it to find the caller's executable before installing, so that the caller can
		/// be restarted if installation fails.
		/// </summary>
		[CommandLineOption(Name = "pid", LongName = "ProcessId", Description = "The calling process id")]
		public int? ProcessId { get; set; }

		/// <summary>
		/// Both option names end in token, so LogCommandLine drops the value that follows them from
		/// the log.
		/// </summary>
		[CommandLineOption(Name = "token", LongName = "Token", Description = "Directory authentication token (encrypted)")]
		public string Token { get; set; }

		[CommandLineOption(Name = "iv", LongName = "InstallVersion", Description = "Version to be installed")]
		public string Version { get; set; }
	}
}
