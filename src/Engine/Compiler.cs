/*
 * Compiles a CodeDOM snippet unit into a DLL in a caller-supplied folder using the C# CodeDOM
 * provider with compiler version v4.0, then records the output path. Errors and warnings are
 * reported with line numbers shifted back by a caller-supplied offset. They go to the engine's
 * error callback when that is enabled, otherwise to a message box, and always to the log. In DEBUG
 * builds with debug information on, the generated source is first written to a single file in the
 * temp folder.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

using evrilix.CSharpScript.Utilities;

using Microsoft.CSharp;

namespace evrilix.CSharpScript.Engine
{
  class Compiler
  {
    /// <summary>
    /// Static, so writes to the one shared dump file are serialized across all Compiler instances.
    /// </summary>
    static readonly object _lock = new object();

    internal bool IncludeDebugInformation { get; set; }
    internal string CompiledAssemblyPath { get; private set; }

    string _tempDirectory = "";
    string _assemblyPostfix = "";

    public Compiler(string tempDirectory,string assemblyPostfix)
    {
      Logger.WriteLine("Entering compiler constructor");
      _tempDirectory = tempDirectory;
      _assemblyPostfix = assemblyPostfix;
      Logger.WriteLine("Leaving compiler constructor");
    }

    /// <summary>
    /// Returns true when there are no errors; warnings alone still count as success.
    /// </summary>
    internal bool Compile(CodeSnippetCompileUnit compileUnit, int errorLineOffset)
    {
      bool bCompileSuccess = false;
      Logger.WriteLine("Compiling");
      CSharpCodeProvider codeProvider = new CSharpCodeProvider(new Dictionary<string, string>() { { "CompilerVersion", "v4.0" } });

      CompilerParameters compilerParams = new CompilerParameters();
      compilerParams.GenerateExecutable = false;
      compilerParams.GenerateInMemory = false;
      compilerParams.IncludeDebugInformation = IncludeDebugInformation;
      // The postfix lets several compiled scripts share one folder without clashing file names.
      compilerParams.OutputAssembly = Path.Combine(_tempDirectory, $"{Constants.COMPILER.ASSEMBLYNAME}_{_assemblyPostfix}.dll");
      // advanced Compiler Options
      compilerParams.CompilerOptions = IncludeDebugInformation ? "" : "/optimize"; // optimize the code when no debug symbols
      if (IncludeDebugInformation)
      {
        compilerParams.TempFiles = new TempFileCollection(_tempDirectory, true); // keep our temp files in our directory if we do a debug compilation
      }

      // Because DumpScriptText is marked Conditional("DEBUG"), this call is removed entirely from
      // release builds.
      DumpScriptText(codeProvider, compileUnit);
      CompilerResults results = codeProvider.CompileAssemblyFromDom(compilerParams, compileUnit);
      Logger.WriteLine("Compiling finished");

      CompilerErrorCollection errors = results.Errors;
      bool errorsFound = errors.HasErrors;
      bool warningsFound = errors.HasWarnings;

      if (errorsFound || warningsFound)
      {
        string warningString = LanguageResources.Warnings + ":";
        string errorString = LanguageResources.Errors + ":";
        foreach (CompilerError err in errors)
        {
          int errLine = err.Line;
          if ((err.Line - errorLineOffset) >= 0)
          {
            errLine = err.Line - errorLineOffset;
          }

          if (err.IsWarning)
          {
            // The header makes the string non-empty from the start, so every message begins on its
            // own line below it.
            if (warningString.Length > 0)
            {
              warningString += Environment.NewLine;
            }

            warningString += string.Format("{0} " + LanguageResources.AtLine + " {1}, " + LanguageResources.Column + " {2}", err.ErrorText, errLine, err.Column);
          }
          else
          {
            if (errorString.Length > 0)
            {
              errorString += Environment.NewLine;
            }

            errorString += string.Format("{0} " + LanguageResources.AtLine + " {1}, " + LanguageResources.Column + " {2}", err.ErrorText, errLine, err.Column);
          }

          // Invoked once per diagnostic, warnings included, with an empty string as the first
          // argument.
          if (CSharpScriptEngine.UseErrorCallback && CSharpScriptEngine.ErrorHandler != null)
            CSharpScriptEngine.ErrorHandler.Invoke("", errLine, err.Column, err.ErrorText);
        }
        // Errors come first, warnings second, separated by a newline only when both kinds are
        // present.
        string retString = (errorsFound ? errorString : string.Empty)
            + (errorsFound && warningsFound ? Environment.NewLine : string.Empty)
            + (warningsFound ? warningString : string.Empty);

        if(!(CSharpScriptEngine.UseErrorCallback && CSharpScriptEngine.ErrorHandler != null))
          MessageBox.Show(retString, "C# Script – " + LanguageResources.CompilationError);
        Logger.WriteLine(string.Format("Compiler " + LanguageResources.Errors + "/" + LanguageResources.Warnings + ":{0}{1}{2}", Environment.NewLine, Constants.LOGGER.WHITESPACEINDENT, retString));

      }
      if (!errorsFound)
        bCompileSuccess = true;

      // Set even when compilation failed, so the path may not point to an existing file.
      CompiledAssemblyPath = compilerParams.OutputAssembly;

      return bCompileSuccess;
    }

    /// <summary>
    /// Overwrites the same file on each call, so only the most recently compiled unit is kept.
    /// </summary>
    [Conditional("DEBUG")]
    void DumpScriptText(CSharpCodeProvider codeProvider, CodeSnippetCompileUnit compileUnit)
    {
      if (IncludeDebugInformation)
      {
        // Dump genereated source to file if debug is enabled, format the code so we can read it
        var path = Path.Combine(Path.GetTempPath(), Constants.COMPILER.ASSEMBLYNAME + ".cs");
        lock (_lock)
        {
          // Write the code to the file
          using (StreamWriter sw = new StreamWriter(path, false))
          {
            CodeGeneratorOptions options = new CodeGeneratorOptions();
            options.BracingStyle = "C";
            options.VerbatimOrder = true;
            options.BlankLinesBetweenMembers = true;

            codeProvider.GenerateCodeFromCompileUnit(compileUnit, sw, options);
          }
        }
      }
    }
  }
}
