/*
 * Checks the forms a script can take. One case is a file with Main that references an assembly
 * beside it and imports its namespace. Others are static and instance Main, dollar signs kept
 * literal, and Visual Studio wrapper lines, a debugger line and an Exit line that must not take
 * effect.
 */
using Microsoft.CSharp;
using System;
using System.CodeDom.Compiler;
using System.IO;
using Xunit;

namespace evrilix.CSharpScript.Tests
{
    public class ScriptFormTests
    {
        [Fact]
        public void ScriptFileWithMainIncludesAssemblyBesideItAndNamespace()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evrilixTests_" + Guid.NewGuid().ToString("N"))).FullName;
            // Compiles Greetings.dll into the same temporary folder as the script, so the ref
            // include can name it by file name alone.
            var library = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = Path.Combine(folder, "Greetings.dll") },
                "namespace Greetings { public static class Greeter { public static string Greet(string name) { return \"Hello \" + name; } } }");
            Assert.False(library.Errors.HasErrors);
            var scriptPath = Path.Combine(folder, "greet.csscript");
            File.WriteAllText(scriptPath, string.Join("\n",
                "<!--#include ref=\"Greetings.dll\"-->",
                "<!--#include using=\"Greetings\"-->",
                "static void Main()",
                "{",
                "    WScript.Report(Name());",
                "}",
                "static string Name()",
                "{",
                "    return Greeter.Greet(\"script\");",
                "}"));
            var host = new Host();
            var engine = host.CreateEngine();
            engine.AddMethod("", "Report");

            // true makes the engine read the file just written.
            engine.ProcessScript(scriptPath, true);

            Assert.Equal(new[] { ".Report(Hello script)" }, host.Calls);
        }

        [Theory]
        [InlineData("static void Main()\n{\n    WScript.Report(\"$0.50, $$ and $_\");\n}", ".Report($0.50, $$ and $_)")]
        [InlineData("void Main()\n{\n    WScript.Report(\"instance\");\n}", ".Report(instance)")]
        public void MainIsRunAsWritten(string script, string call)
        {
            var host = new Host();
            var engine = host.CreateEngine();
            engine.AddMethod("", "Report");

            engine.ProcessScript(script, false);

            Assert.Equal(new[] { call }, host.Calls);
        }

        [Fact]
        public void ExitAndDebuggerLinesAreDroppedAndVisualStudioRegionIsCommentedOut()
        {
            var host = new Host();
            var engine = host.CreateEngine();
            engine.AddMethod("", "Report");

            // The region lines and the Wrapper class braces between them must not reach
            // compilation. The Launch and Exit calls must not run, because Environment.Exit would
            // end the process before the second Report.
            engine.ProcessScript(string.Join("\n",
                "#region visual studio only",
                "class Wrapper",
                "{",
                "#endregion visual studio only",
                "static void Main()",
                "{",
                "    System.Diagnostics.Debugger.Launch();",
                "    WScript.Report(\"before\");",
                "    Environment.Exit(1);",
                "    WScript.Report(\"after\");",
                "}",
                "#region visual studio only",
                "}",
                "#endregion visual studio only"), false);

            Assert.Equal(new[] { ".Report(before)", ".Report(after)" }, host.Calls);
        }
    }
}
