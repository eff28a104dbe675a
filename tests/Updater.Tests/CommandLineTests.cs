/*
 * Checks CommandLine.SplitArguments on quoting and backslash runs, and how CommandLine.Process
 * binds tokens to UpdaterCommandLineArguments.
 */
using Xunit;

namespace Lantedor.SaaS.Updater.Tests
{
	public class CommandLineTests
	{
		[Theory]
		[InlineData("a  b\tc", new[] { "a", "b", "c" })]
		[InlineData("\"a b\" c\"d e\"f", new[] { "a b", "cd ef" })]
		[InlineData(@"a\\\\""b c"" d", new[] { @"a\\b c", "d" })]
		[InlineData(@"a\\\""b c", new[] { @"a\""b", "c" })]
		[InlineData(@"C:\dir\ x\\", new[] { @"C:\dir\", @"x\\" })]
		public void SplitsByTheWindowsRules(string commandLine, string[] expected)
		{
			Assert.Equal(expected, CommandLine.SplitArguments(commandLine));
		}

		[Fact]
		public void BindsOptionsByNameOrLongNameAndSkipsWhatNothingTakes()
		{
			var arguments = new UpdaterCommandLineArguments();
			// /opt/Updater.exe binds nothing, since find matches the whole text after the slash;
			// /D with a value binds Directory rather than the Debug flag; stray is skipped; /wait
			// consumes soon, whose failed conversion leaves Wait null.
			CommandLine.Process(arguments, new[] { "/opt/Updater.exe", "/D", "/tmp/directory", "/LAUNCH", "App.exe", "stray", "/wait", "soon", "/pid", "12" });

			Assert.Equal("/tmp/directory", arguments.Directory);
			Assert.Null(arguments.Debug);
			Assert.Equal("App.exe", arguments.Launch);
			Assert.Null(arguments.Wait);
			Assert.Equal(12, arguments.ProcessId);
			Assert.Null(arguments.Installer);

			var debug = new UpdaterCommandLineArguments();
			// With another option right after it, /d sets the Debug flag.
			CommandLine.Process(debug, new[] { "/d", "/q" });

			Assert.True(debug.Debug);
			Assert.True(debug.QuietMode);
			Assert.Null(debug.Directory);
		}
	}
}
