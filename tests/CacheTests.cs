using evrilix.CSharpScript.Utilities;
using System.IO;
using Xunit;

namespace evrilix.CSharpScript.Tests
{
    public class CacheTests
    {
        [Fact]
        public void SameScriptIsCompiledOnce()
        {
            var cache = Host.UseNewCache(10);
            var host = new Host();
            var engine = host.CreateEngine();
            engine.AddMethod("", "Report");
            // The unused variable makes the compile emit warnings, so an unchanged error count
            // after the second run shows nothing was compiled again.
            const string script = "int unused = 0;\nWScript.Report(\"cached\");";

            engine.ProcessScript(script, false);
            var warnings = host.Errors.Count;
            engine.ProcessScript(script, false);

            Assert.Equal(new[] { ".Report(cached)", ".Report(cached)" }, host.Calls);
            Assert.NotEqual(0, warnings);
            Assert.Equal(warnings, host.Errors.Count);
            Assert.Single(Host.ScriptFolders(cache));
        }

        [Fact]
        public void FullCacheDeletesOldestScript()
        {
            // With room for one script, the second script's folder must replace the first one.
            var cache = Host.UseNewCache(1);
            var host = new Host();
            var engine = host.CreateEngine();
            engine.AddMethod("", "Report");

            engine.ProcessScript("WScript.Report(\"first\");", false);
            var first = Assert.Single(Host.ScriptFolders(cache));
            engine.ProcessScript("WScript.Report(\"second\");", false);

            Assert.NotEqual(first, Assert.Single(Host.ScriptFolders(cache)));
        }

        [Fact]
        public void ReferenceCachingCopiesReferencesIntoScriptFolder()
        {
            var cache = Host.UseNewCache(10);
            var host = new Host();
            var engine = host.CreateEngine();
            engine.AddMethod("", "Report");

            engine.ProcessScript("// <!--#pragma referencecaching-->\nWScript.Report(\"copied\");", false);

            Assert.Equal(new[] { ".Report(copied)" }, host.Calls);
            var folder = Assert.Single(Host.ScriptFolders(cache));
            // The engine module dll in the compiled script's folder shows that the references were
            // copied there.
            Assert.True(File.Exists(Path.Combine(folder, Constants.MISC.ENGINEMODULENAME + ".dll")));
        }
    }
}
