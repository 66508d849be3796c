/*
 * Runs one script file named on the command line and prints every error the engine reports with
 * its line and column. With no argument it writes usage to standard error and sets exit code 1.
 */
using evrilix.CSharpScript.Engine;
using evrilix.CSharpScript.Utilities;
using System;

namespace evrilix.CSharpScript.Example
{
    /// <summary>
    /// A console host that runs the script file named by its first argument.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: ExampleHost <script file>");
                Environment.ExitCode = 1;
                return;
            }

            var engine = new CSharpScriptEngine();
            // UseErrorCallback is static, so setting it affects every engine in the process.
            CSharpScriptEngine.UseErrorCallback = true;
            engine.AddErrorCallback(new ErrorHandler((lineText, line, position, errorMessage) =>
                Console.WriteLine($"Error at line {line}, column {position}: {errorMessage}")));
            // Passing true makes the argument a file path to read, as in ScriptFormTests; the
            // tests pass false with script text instead.
            engine.ProcessScript(args[0], true);
        }
    }
}
