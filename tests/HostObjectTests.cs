/*
 * Checks how scripts reach host values. WScript methods and named parents such as Shop call the
 * host's Function handler. Properties added with true are read and written through Get and Set
 * under "parent.name" keys. Properties added with false carry their own value into the script.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace evrilix.CSharpScript.Tests
{
    public class HostObjectTests
    {
        [Fact]
        public void StatementScriptCallsHostFunction()
        {
            var host = new Host();
            var engine = host.CreateEngine();
            // This test passes a null parent where the others pass an empty string. Both show up
            // as the leading dot of .Echo.
            engine.AddMethod(null, "Echo");

            engine.ProcessScript("WScript.Echo(\"hi\", 2);", false);

            Assert.Equal(new[] { ".Echo(hi,2)" }, host.Calls);
        }

        [Fact]
        public void ScriptReadsConstantListProperty()
        {
            var host = new Host();
            var engine = host.CreateEngine();
            // With false, the list itself is what the script reads, so Count gives 2 and index 1
            // gives bob.
            engine.AddProperty("", "Users", new List<string> { "ann", "bob" }, false);
            engine.AddMethod("", "Report");

            engine.ProcessScript("WScript.Report(WScript.Users.Count, WScript.Users[1]);", false);

            Assert.Equal(new[] { ".Report(2,bob)" }, host.Calls);
        }

        [Fact]
        public void ConstantPropertyThatCannotReachScriptIsReportedInsteadOfRunning()
        {
            var host = new Host();
            var engine = host.CreateEngine();
            // Stopwatch is not serializable, so this constant cannot be carried to the script, and
            // a SerializationException is reported at 0,0.
            engine.AddProperty("", "Clock", new Stopwatch(), false);

            engine.ProcessScript("int unused = 1;", false);

            Assert.Contains(host.Errors, error => error.StartsWith("0,0: System.Runtime.Serialization.SerializationException"));
        }

        [Fact]
        public void PropertyIsReadAndWrittenThroughHandlers()
        {
            var host = new Host();
            host.Values[".Count"] = 41;
            var engine = host.CreateEngine();
            // With true and a null value, the read goes to Get and the write goes to Set under key
            // .Count, so 41 + 1 comes back as 42.
            engine.AddProperty("", "Count", null, true);

            engine.ProcessScript("WScript.Count = WScript.Count + 1;", false);

            Assert.Equal(42, host.Values[".Count"]);
        }

        [Fact]
        public void PropertyWithoutSetterCannotBeAssigned()
        {
            var host = new Host();
            var engine = host.CreateEngine();
            engine.AddProperty("", "Total", null, false);

            engine.ProcessScript("WScript.Total = 1;", false);

            Assert.Contains(host.Errors, error => error.StartsWith("1,") && error.Contains("WScript.Total") && error.Contains("read-only"));
        }

        [Fact]
        public void NamedParentOffersPropertyAndFunction()
        {
            var host = new Host();
            host.Values["Shop.Count"] = 3;
            var engine = host.CreateEngine();
            engine.AddProperty("Shop", "Count", null, true);
            engine.AddMethod("Shop", "Buy");

            // Shop.Count reads 3 through Get before Buy is called, so the call records both
            // arguments.
            engine.ProcessScript("Shop.Buy(\"apple\", Shop.Count);", false);

            Assert.Equal(new[] { "Shop.Buy(apple,3)" }, host.Calls);
        }
    }
}
