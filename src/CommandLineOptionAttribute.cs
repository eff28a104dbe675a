using System;

namespace Lantedor.SaaS.Updater
{
	/// <summary>
	/// Marks a property that CommandLine.Process binds from the option /Name or /LongName.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class CommandLineOptionAttribute : Attribute
	{
		public string Name { get; set; }

		public string LongName { get; set; }

		public string Description { get; set; }
	}
}
