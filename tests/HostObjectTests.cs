using evrilix.CSharpScript.Engine;
using evrilix.CSharpScript.Utilities;
using System;
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evrilix.CSharpScript.Tests
{
    /// <summary>
    /// Host side of the script calls: handlers live in the host's AppDomain and are called across the boundary.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        public readonly List<string> Calls = new List<string>();
        public readonly List<string> Errors = new List<string>();

        public object Function(string objectName, string variableName, object[] parameter)
        {
            Calls.Add($"{objectName}.{variableName}({string.Join(",", parameter)})");
            return null;
        }

        public void Error(string lineText, int line, int position, string errorMessage)
        {
            Errors.Add($"{line},{position}: {errorMessage}");
        }

        /// <summary>
        /// Creates an engine whose errors reach <see cref="Errors"/>.
        /// </summary>
        public CSharpScriptEngine CreateEngine()
        {
            var engine = new CSharpScriptEngine();
            CSharpScriptEngine.UseErrorCallback = true;
            engine.AddErrorCallback(new ErrorHandler(Error));
            engine.AddDelegate(Constants.PARSER.GENERICFUNCTIONNAME, new FunctionHandler(Function));
            return engine;
        }
    }

    public class HostObjectTests
    {
        [Fact]
        public void StatementScriptCallsHostFunction()
        {
            var host = new Host();
            var engine = host.CreateEngine();
            engine.AddMethod(null, "Echo");

            engine.ProcessScript("WScript.Echo(\"hi\", 2);", false);

            Assert.Equal(new[] { ".Echo(hi,2)" }, host.Calls);
        }

        [Fact]
        public void ScriptReadsConstantListProperty()
        {
            var host = new Host();
            var engine = host.CreateEngine();
            engine.AddProperty("", "Users", new List<string> { "ann", "bob" }, false);
            engine.AddMethod("", "Report");

            engine.ProcessScript("WScript.Report(WScript.Users.Count, WScript.Users[1]);", false);

            Assert.Equal(new[] { ".Report(2,bob)" }, host.Calls);
        }
    }
}
