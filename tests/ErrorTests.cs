using Xunit;

namespace evrilix.CSharpScript.Tests
{
    public class ErrorTests
    {
        [Fact]
        public void UnresolvedIncludeReportsItsOwnMessage()
        {
            var host = new Host();
            var engine = host.CreateEngine();

            engine.ProcessScript("<!--#include ref=\"NoSuch.Thing\"-->\nConsole.WriteLine(1);", false);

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

            engine.ProcessScript("int a = 1;\nConsole.WriteLine(b);", false, true);

            Assert.Contains("2,19: The name `b' does not exist in the current context", host.Errors);
        }
    }
}
