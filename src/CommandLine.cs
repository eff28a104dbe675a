using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Lantedor.SaaS.Updater
{
	/// <summary>
	/// Splits a command line as Windows does and binds its options to the properties that carry
	/// CommandLineOptionAttribute.
	/// </summary>
	public static class CommandLine
	{
		/// <summary>
		/// White space separates arguments and double quotes group them; 2n backslashes before a
		/// quote give n backslashes and the quote opens or closes a group, 2n+1 give n backslashes
		/// and a literal quote; other backslashes stay as they are.
		/// </summary>
		public static string[] SplitArguments(string commandLine)
		{
			var arguments = new List<string>();
			var argument = new StringBuilder();
			bool inArgument = false;
			bool quoted = false;

			for (int i = 0; i < commandLine.Length; ++i)
			{
				var c = commandLine[i];
				if (c == '\\')
				{
					int backslashes = 0;
					while (i < commandLine.Length && commandLine[i] == '\\')
					{
						++backslashes;
						++i;
					}

					if (i < commandLine.Length && commandLine[i] == '"')
					{
						argument.Append('\\', backslashes / 2);
						if (backslashes % 2 == 1)
						{
							argument.Append('"');
						}
						else
						{
							quoted = !quoted;
						}
					}
					else
					{
						argument.Append('\\', backslashes);
						--i;
					}
					inArgument = true;
				}
				else if (c == '"')
				{
					quoted = !quoted;
					inArgument = true;
				}
				else if (char.IsWhiteSpace(c) && !quoted)
				{
					if (inArgument)
					{
						arguments.Add(argument.ToString());
						argument.Clear();
						inArgument = false;
					}
				}
				else
				{
					argument.Append(c);
					inArgument = true;
				}
			}

			if (inArgument)
			{
				arguments.Add(argument.ToString());
			}

			return arguments.ToArray();
		}

		/// <summary>
		/// A token /name starts the options whose Name or LongName is name, ignoring case; every
		/// other token is a value. A bool? option is a flag; a string or int? option takes the value
		/// after it, and one that does not convert leaves the property unset. Where a short name is
		/// shared, a following value binds the option that takes one, else the flag is set.
		/// </summary>
		public static void Process(object target, string[] args)
		{
			var options = target.GetType().GetProperties()
				.Select(p => new { Property = p, Option = p.GetCustomAttribute<CommandLineOptionAttribute>() })
				.Where(x => x.Option != null)
				.ToList();

			Func<string, List<PropertyInfo>> find = token => options
				.Where(x => token.StartsWith("/")
					&& (string.Equals(token.Substring(1), x.Option.Name, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(token.Substring(1), x.Option.LongName, StringComparison.OrdinalIgnoreCase)))
				.Select(x => x.Property)
				.ToList();

			for (int i = 0; i < args.Length; ++i)
			{
				var properties = find(args[i]);
				var valueProperty = properties.FirstOrDefault(p => p.PropertyType != typeof(bool?));
				if (valueProperty != null && i + 1 < args.Length && find(args[i + 1]).Count == 0)
				{
					var type = Nullable.GetUnderlyingType(valueProperty.PropertyType) ?? valueProperty.PropertyType;
					try
					{
						valueProperty.SetValue(target, Convert.ChangeType(args[++i], type, CultureInfo.InvariantCulture));
					}
					catch (Exception ex) when (ex is FormatException || ex is OverflowException)
					{
						// The property stays unset.
					}
				}
				else
				{
					properties.FirstOrDefault(p => p.PropertyType == typeof(bool?))?.SetValue(target, true);
				}
			}
		}
	}
}
