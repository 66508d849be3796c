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
    }
}
