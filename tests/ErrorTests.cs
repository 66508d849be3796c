/*
 * Checks where errors reach the host's Error handler. Compile errors carry the line and column of
 * the script as written, even after an include, a dropped debugger line or the extra true
 * argument. Runtime exceptions and unresolved includes arrive at 0,0.
 */
using Xunit;

namespace evrilix.CSharpScript.Tests
{
    public class ErrorTests
    {
        [Theory]
        [InlineData("int c = 1;\nConsole.WriteLine(b);", "2,19")]
        [InlineData("<!--#include using=\"System.Text\"-->\nstatic void Main()\n{\n    Console.WriteLine(b);\n}", "4,23")]
        public void CompileErrorIsReportedAtItsScriptLine(string script, string position)
        {
            var host = new Host();
            var engine = host.CreateEngine();

            engine.ProcessScript(script, false);

            Assert.Contains(position + ": The name `b' does not exist in the current context", host.Errors);
        }

        [Fact]
        public void RuntimeExceptionIsReported()
        {
            var host = new Host();
            var engine = host.CreateEngine();

            engine.ProcessScript("throw new InvalidOperationException(\"boom\");", false);

            Assert.Contains(host.Errors, error => error.StartsWith("0,0: System.InvalidOperationException: boom"));
        }

        [Fact]
        public void EmptyScriptRunsNothingAndReportsNothing()
        {
            var cache = Host.UseNewCache(10);
            var host = new Host();
            var engine = host.CreateEngine();

            // Whitespace-only input must yield neither an error nor a cache folder.
            engine.ProcessScript(" \n\t\n", false);

            Assert.Empty(host.Errors);
            Assert.Empty(Host.ScriptFolders(cache));
        }

        [Fact]
        public void UnresolvedIncludeReportsItsOwnMessage()
        {
            var host = new Host();
            var engine = host.CreateEngine();

            engine.ProcessScript("<!--#include ref=\"NoSuch.Thing\"-->\nConsole.WriteLine(1);", false);

            // Single requires the include message to be the only error, with no compile errors
            // after it.
            var error = Assert.Single(host.Errors);
            Assert.StartsWith("0,0: Could not resolve assembly 'NoSuch.Thing'.", error);
        }

        [Fact]
        public void CompileErrorAfterDroppedDebuggerLineIsReportedAtItsScriptLine()
        {
            var host = new Host();
            var engine = host.CreateEngine();

            engine.ProcessScript("static void Main()\n{\n    System.Diagnostics.Debugger.Launch();\n    undefined();\n}", false);

            Assert.Contains("4,5: The name `undefined' does not exist in the current context", host.Errors);
        }

        [Fact]
        public void CompileErrorWithDebugInformationIsReportedAtItsScriptLine()
        {
            var host = new Host();
            var engine = host.CreateEngine();

            // The extra true argument must not shift the position, which matches the first inline
            // case.
            engine.ProcessScript("int a = 1;\nConsole.WriteLine(b);", false, true);

            Assert.Contains("2,19: The name `b' does not exist in the current context", host.Errors);
        }
    }
}
