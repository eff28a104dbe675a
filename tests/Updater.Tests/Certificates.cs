using System;
using System.IO;

namespace Lantedor.SaaS.Updater.Tests
{
	/// <summary>
	/// Certificates made once with openssl: a root that WINTRUST_ROOTS names, another root, and
	/// the signers of the packages, each failing at most one of the updater's checks.
	/// </summary>
	public sealed class Certificates
	{
		public Certificates()
		{
			Directory.CreateDirectory(Folder);
			Make("root", "Test Root", null);
			Make("other-root", "Other Root", null);
			Make("signer", "Lantedor Inc.", "root");
			Make("other-name", "Someone Else", "root");
			Make("self-signed", "Lantedor Inc.", null);
			Make("no-code-signing", "Lantedor Inc.", "root", "serverAuth");
			Make("untrusted-root", "Lantedor Inc.", "other-root");
		}

		public string Folder { get; } = Path.Combine(Path.GetTempPath(), "updater-tests", "certificates-" + Guid.NewGuid().ToString("N"));

		public string Pem(string name) => Path.Combine(Folder, name + ".pem");

		private string Key(string name) => Path.Combine(Folder, name + ".key");

		private void Make(string name, string commonName, string issuer, string usage = "codeSigning")
		{
			UpdaterRun.Exec("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj \"/CN={commonName}\" -addext extendedKeyUsage={usage} -keyout \"{Key(name)}\" -out \"{Pem(name)}\""
				+ (issuer == null ? string.Empty : $" -CA \"{Pem(issuer)}\" -CAkey \"{Key(issuer)}\""));
		}
	}
}
