/*
 * Holds shared names, file names and a few numbers for the script components as static readonly
 * fields, grouped into nested structs by area: module names, logging, the script engine, caching,
 * script files, the parser and the compiler. Nothing here has behaviour of its own. Only the
 * logging values are computed, once per process, when that group is first used.
 */
using System.IO;

namespace evrilix.CSharpScript.Utilities
{
    /// <summary>
    /// The fields are static readonly rather than const, so other assemblies read them at run time
    /// instead of compiling copies of the values into their own code.
    /// </summary>
    public static class Constants
    {
        public struct MISC
        {
            public static readonly string INTERFACEMODULENAME = "evrilix.CSharpScript28.Interface.x86";
            public static readonly string ENGINEMODULENAME = "evrilix.CSharpScript28.Engine.x86";
        }

        public struct LOGGER
        {
            /// <summary>
            /// Built at run time by joining Path.GetTempPath() with a fixed file name, so the log
            /// location follows the running process's temp directory setting.
            /// </summary>
            public static readonly string LOGFILENAME = Path.Combine(Path.GetTempPath(), @"evrilixCSharpScript.log");
            /// <summary>
            /// Read once, on the first access to a LOGGER field, and kept for the life of the
            /// process; ProcessName has no file extension.
            /// </summary>
            public static readonly string PROCESSNAME = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            public static readonly string WHITESPACEINDENT = new string(' ', 10);
        }

        public struct CSHARPSCRIPTENGINE
        {
            public static readonly string CACHEFILENAME = "evrilixCSharpScriptCache_v3.cache";
            public static readonly string TEMPFOLDERPREFIX = "evrilixCSharpScript_";
        }

        public struct CACHE
        {
            public static readonly int DEFAULTCACHEDITEMS = 50;
            public static readonly string DEBUGSCRIPTPOSTFIX = "_DebugInformationIncludedInScript";
            public static readonly string DEFAULTCACHENAME = "evrilixCSharpScriptDefaultCacheDir";
        }

        public struct EXE
        {
            public static readonly string SCRIPTFILEEXTENSION = "csscript";
        }

        public struct PARSER
        {
            public static readonly string CONSTPROPERTYFIELDPREFIX = "_";
            public static readonly string ENTRYPOINTMETHODNAME = "Main";
            public static readonly string COPYRIGHTTEXT = "Copyright © evrilix GmbH";
            public static readonly string DUMMYMETHODNAME = "MethodToBeReplacedByMain_IG2A683HSE1M";
            public static readonly string GENERICFUNCTIONNAME = "GenericFunctionHandler";
            public static readonly string GENERICGETTERNAME = "GenericGetterMethod";
            public static readonly string GENERICSETTERNAME = "GenericSetterMethod";
            public static readonly string MAINCLASSNAME = "CSharpScript";
            public static readonly string NAMESPACENAME = "evrilixCSharpScript";
            public static readonly string SCRIPTOBJECTNAME = "WScript";
        }

        public struct COMPILER
        {
            public static readonly string ASSEMBLYNAME = "evrilix.CSharpScript.ScriptAssembly";
        }
    }
}
