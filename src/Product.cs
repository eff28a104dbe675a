/*
 * Holds one installed product's details; the constructor fills the read-only ones, while Version,
 * InstallFolder and IsInstalled stay settable so later steps can fill them in, as
 * MsiHelper.GetProducts does with IsInstalled while leaving Version null.
 */
using System;

namespace Lantedor.SaaS.Updater
{
	/// <summary>
	/// An installed product, as Windows Installer or the per user registry records it.
	/// </summary>
	public sealed class Product
	{
		public Product(string name, Version version, Version installerVersion, string installFolder, string packageName, string publisher, DateTime installDate)
		{
			Name = name;
			Version = version;
			InstallerVersion = installerVersion;
			InstallFolder = installFolder;
			PackageName = packageName;
			Publisher = publisher;
			InstallDate = installDate;
		}

		public string Name { get; }

		public Version Version { get; set; }

		public Version InstallerVersion { get; }

		public string InstallFolder { get; set; }

		public string PackageName { get; }

		public string Publisher { get; }

		public DateTime InstallDate { get; }

		public bool IsInstalled { get; set; }
	}
}
