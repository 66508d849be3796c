/*
 * Checks how the engine keeps script AppDomains. A kept domain holds a script's static fields
 * across runs until it is reset or unloaded. It still runs scripts after the cache folder changes.
 * AbortExecution, called from another thread, stops a script that loops forever.
 */
using System.Threading;
using Xunit;

namespace evrilix.CSharpScript.Tests
{
    public class AppDomainTests
    {
        [Fact]
        public void KeptAppDomainKeepsStaticFieldUntilResetOrUnloaded()
        {
            Host.UseNewCache(10);
            var host = new Host();
            var engine = host.CreateEngine();
            engine.AddMethod("", "Report");
            engine.InitializeDomain(101);
            engine.KeepAppDomainsLoaded = true;
            // Each run increments runs and reports the new value, so a 2 shows that the same
            // domain and its static field served the run before.
            const string script = "static int runs;\nstatic void Main()\n{\n    WScript.Report(++runs);\n}";

            engine.ProcessScript(script, false);
            engine.ProcessScript(script, false);
            engine.ResetAppDomain();
            engine.ProcessScript(script, false);
            engine.ProcessScript(script, false);
            engine.UnloadFinishedPersistentAppDomains();
            engine.ProcessScript(script, false);

            // Trace: the first two runs share a domain and report 1 and 2, the reset starts over
            // with 1 and 2, and unloading gives 1 again.
            Assert.Equal(new[] { ".Report(1)", ".Report(2)", ".Report(1)", ".Report(2)", ".Report(1)" }, host.Calls);
        }

        [Fact]
        public void KeptAppDomainRunsScriptsAfterCacheMoves()
        {
            Host.UseNewCache(10);
            var host = new Host();
            var engine = host.CreateEngine();
            engine.AddMethod("", "Report");
            engine.InitializeDomain(102);
            engine.KeepAppDomainsLoaded = true;

            engine.ProcessScript("WScript.Report(\"before move\");", false);
            // The cache moves to a new folder while the domain stays loaded, and both reports must
            // still arrive.
            Host.UseNewCache(10);
            engine.ProcessScript("WScript.Report(\"after move\");", false);
            engine.UnloadFinishedPersistentAppDomains();

            Assert.Equal(new[] { ".Report(before move)", ".Report(after move)" }, host.Calls);
        }

        [Fact]
        public void AbortExecutionEndsEndlessScript()
        {
            var host = new Host();
            var engine = host.CreateEngine();
            engine.AddMethod("", "Report");
            var run = new Thread(() => engine.ProcessScript("WScript.Report(\"looping\");\nwhile (true) { }", false)) { IsBackground = true };

            run.Start();
            // Waiting for the first Report means the script is running before the abort, rather
            // than racing its start.
            Assert.True(host.Called.WaitOne(30000));
            engine.AbortExecution();

            Assert.True(run.Join(30000));
        }
    }
}
