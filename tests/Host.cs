using evrilix.CSharpScript.Engine;
using evrilix.CSharpScript.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evrilix.CSharpScript.Tests
{
    /// <summary>
    /// Host side of the script calls: handlers live in the host's AppDomain and are called across the boundary.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        /// <summary>
        /// These lists live in the host's domain. Script calls reach them through the proxy, so the
        /// tests read them directly.
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        public readonly List<string> Errors = new List<string>();
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        /// <summary>
        /// Set on every function call; tests wait on it to know a script has started.
        /// </summary>
        public readonly ManualResetEvent Called = new ManualResetEvent(false);

        public object Get(string objectName, string variableName)
        {
            // Keys are "parent.name", e.g. ".Count" for an empty parent. A missing key throws, so
            // tests fill Values before the script reads it.
            return Values[$"{objectName}.{variableName}"];
        }

        public void Set(string objectName, string variableName, object parameter)
        {
            Values[$"{objectName}.{variableName}"] = parameter;
        }

        public object Function(string objectName, string variableName, object[] parameter)
        {
            // Recorded as "parent.name(args)", e.g. ".Report(2,bob)"; a null argument prints as
            // nothing.
            Calls.Add($"{objectName}.{variableName}({string.Join(",", parameter)})");
            Called.Set();
            return null;
        }

        public void Error(string lineText, int line, int position, string errorMessage)
        {
            Errors.Add($"{line},{position}: {errorMessage}");
        }

        /// <summary>
        /// Creates an engine whose errors reach <see cref="Errors"/> and whose scripts reach the handlers.
        /// </summary>
        public CSharpScriptEngine CreateEngine()
        {
            var engine = new CSharpScriptEngine();
            // This flag is static, so it applies to every engine, not only this one.
            CSharpScriptEngine.UseErrorCallback = true;
            engine.AddErrorCallback(new ErrorHandler(Error));
            engine.AddDelegate(Constants.PARSER.GENERICGETTERNAME, new VarHandlerGet(Get));
            engine.AddDelegate(Constants.PARSER.GENERICSETTERNAME, new VarHandlerSet(Set));
            engine.AddDelegate(Constants.PARSER.GENERICFUNCTIONNAME, new FunctionHandler(Function));
            return engine;
        }

        /// <summary>
        /// Points the cache at a new folder that holds at most <paramref name="cacheSize"/> scripts.
        /// </summary>
        /// <returns>The cache folder.</returns>
        public static string UseNewCache(int cacheSize)
        {
            // A new unique folder per call keeps tests from seeing each other's compiled scripts.
            // These static settings apply to every later engine, so tests run one at a time.
            Cache.CacheFileLocation = Path.Combine(Path.GetTempPath(), "evrilixTests_" + Guid.NewGuid().ToString("N"));
            Cache.CacheSize = cacheSize;
            return Cache.CacheFileLocation;
        }

        /// <summary>
        /// Lists the folders of the compiled scripts in a cache folder.
        /// </summary>
        public static string[] ScriptFolders(string cache)
        {
            // Only folders with the engine's prefix count as compiled scripts.
            return Directory.GetDirectories(cache, Constants.CSHARPSCRIPTENGINE.TEMPFOLDERPREFIX + "*");
        }
    }
}
