using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Lantedor.SaaS.Updater
{
	/// <summary>
	/// Reads the installed products from Windows Installer through msi.dll.
	/// </summary>
	internal static class MsiHelper
	{
		/// <summary>
		/// MSIINSTALLCONTEXT flags.
		/// </summary>
		[Flags]
		public enum UserContexts
		{
			UserManaged = 1,
			UserUnmanaged = 2,
			Machine = 4,
			All = UserManaged | UserUnmanaged | Machine
		}

		private const uint ErrorSuccess = 0;

		/// <summary>
		/// A product code is a GUID in braces: 38 characters and the terminating null.
		/// </summary>
		private const int ProductCodeLength = 39;

		[DllImport("msi.dll", EntryPoint = "MsiEnumProductsExW", CharSet = CharSet.Unicode)]
		private static extern uint MsiEnumProductsEx(string szProductCode, string szUserSid, UserContexts dwContext, uint dwIndex, StringBuilder szInstalledProductCode, out UserContexts pdwInstalledContext, IntPtr szSid, IntPtr pcchSid);

		[DllImport("msi.dll", EntryPoint = "MsiGetProductInfoExW", CharSet = CharSet.Unicode)]
		private static extern uint MsiGetProductInfoEx(string szProductCode, string szUserSid, UserContexts dwContext, string szProperty, StringBuilder szValue, ref uint pcchValue);

		/// <summary>
		/// Enumerates the products until Windows Installer has no more and keeps those whose
		/// Publisher starts with publisher, ignoring case. The MSI records no product version, so
		/// Version stays null.
		/// </summary>
		public static List<Product> GetProducts(string publisher, string productCode, string userSid, UserContexts contexts)
		{
			var products = new List<Product>();
			var code = new StringBuilder(ProductCodeLength);

			for (uint index = 0; MsiEnumProductsEx(productCode, userSid, contexts, index, code, out var context, IntPtr.Zero, IntPtr.Zero) == ErrorSuccess; ++index)
			{
				var installedCode = code.ToString();
				var productPublisher = GetProductInfo(installedCode, userSid, context, "Publisher");
				if (productPublisher == null || !productPublisher.StartsWith(publisher, StringComparison.InvariantCultureIgnoreCase))
				{
					continue;
				}

				Version.TryParse(GetProductInfo(installedCode, userSid, context, "VersionString"), out var installerVersion);
				DateTime.TryParseExact(GetProductInfo(installedCode, userSid, context, "InstallDate"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var installDate);

				products.Add(new Product(
					GetProductInfo(installedCode, userSid, context, "ProductName"),
					null,
					installerVersion,
					GetProductInfo(installedCode, userSid, context, "InstallLocation"),
					GetProductInfo(installedCode, userSid, context, "PackageName"),
					productPublisher,
					installDate)
				{
					IsInstalled = GetProductInfo(installedCode, userSid, context, "State") == "5"
				});
			}

			return products;
		}

		/// <summary>
		/// Asks for the value's length first, then for the value; null when the product or the
		/// property is unknown.
		/// </summary>
		private static string GetProductInfo(string productCode, string userSid, UserContexts context, string property)
		{
			uint length = 0;
			if (MsiGetProductInfoEx(productCode, userSid, context, property, null, ref length) != ErrorSuccess)
			{
				return null;
			}

			var value = new StringBuilder((int)++length);
			return MsiGetProductInfoEx(productCode, userSid, context, property, value, ref length) == ErrorSuccess ? value.ToString() : null;
		}
	}
}
