using evrilix.CSharpScript.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace evrilix.CSharpScript.Engine
{
    ///<summary>
    ///This wrapper class provides methods for logging to a text log target. It supports writing to a log file, using a <see cref="StreamWriter"/>, as well as writing to the trace output through <see cref="System.Diagnostics.Trace"/>.
    ///</summary>
    ///<remarks>
    ///All methods that don't allow for forced writes depend on the <see cref="ForceLogging"/> property.
    ///</remarks>

    public static class Logger
    {
        private static readonly object _streamWriterLock = new object();
        private static readonly ThreadLocal<bool> _forceLogging;
        private static readonly StreamWriter _fileWriter;

        /// <summary>
        /// Determines if the next logged lines will be forcefully written to the log target, thread local.
        /// This is useful to debug singular issues that debug mode fails to cover, without restarting the application
        /// in debug mode and without a hit on performance over time.
        /// </summary>
        public static bool ForceLogging
        {
            get { return _forceLogging.Value; }
            set { _forceLogging.Value = value; }
        }

        static Logger()
        {
            // The file is opened in append mode as UTF-16. ReadWrite sharing lets other handles
            // open the file while it stays open here.
            _fileWriter = new StreamWriter(new FileStream(Constants.LOGGER.LOGFILENAME, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.Unicode);
            // Every thread starts with forced logging off, whatever another thread has set.
            _forceLogging = new ThreadLocal<bool>(() => false);
            ForceLogging = false;    
        }

        /// <summary>
        /// Writes a Line with a custom message to log targets, only if <see cref="ForceLogging"/> is set to true or if debug mode is enabled.
        /// </summary>
        /// <param name="line">The message</param>
        public static void WriteLine(string line)
        {
            // Passing the negation means a forced line is treated as a release line, so it also
            // goes to Trace and is kept in builds without DEBUG.
            WriteLine(line, !ForceLogging);
        }

        /// <summary>
        /// Write a Line with a custom message to log targets, depending on the current debug setting.
        /// </summary>
        /// <param name="line">The message</param>
        /// <param name="debugOnly">If true, then the message will only be pushed to log targets if debug mode is enabled (DEBUG is defined).</param>
        public static void WriteLine(string line, bool debugOnly)
        {
            WriteLine(line, debugOnly, true);
        }

        private static void WriteLine(string line, bool debugOnly, bool withStackInformation)
        {
            var className = "<unknown>";
            var methodName = "<unknown>";

            if (withStackInformation)
            {
                
                try
                {
                    var st = new StackTrace();
                    var frameIndex = 0;
                    var frameMethod = st.GetFrame(frameIndex).GetMethod();
                    // This skips every frame named WriteLine so that the name reported is the
                    // caller of whichever overload was used. A caller that is itself named
                    // WriteLine is skipped as well.
                    while(frameMethod.Name == "WriteLine")
                    {
                        frameIndex++;
                        frameMethod = st.GetFrame(frameIndex).GetMethod();
                    }
                    methodName = frameMethod.Name;
                    className = frameMethod.DeclaringType.Name;
                }
                catch (NullReferenceException e)
                {
                    // Passing false for stack information keeps this report from recursing. The
                    // original line is still written, tagged <unknown>.<unknown>().
                    WriteLine(string.Format("NullReferenceException while trying to get StackTrace:{0}{1}", Environment.NewLine, e.ToString()), debugOnly, false);
                }
            }
            line =  string.Format("{0} ({1} - Thread {2}): [ {3}.{4}() ] {5}", DateTime.Now.ToString("dd.MM.yyyy, HH:mm:ss"), Constants.LOGGER.PROCESSNAME, Thread.CurrentThread.ManagedThreadId, className, methodName, line);

            if (debugOnly)
                WriteDebugOnly(line);
            else
                WriteDebugAndRelease(line);
        }

        private static void WriteToFile(string line)
        {
            lock(_streamWriterLock)
            {
                _fileWriter.WriteLine(line);
                // Flushing after every line keeps the file current. The lock serializes callers,
                // because StreamWriter is shared by all threads.
                _fileWriter.Flush();
            }
        }

        /// <summary>
        /// Calls are removed when DEBUG is not defined, so debug-only lines are dropped entirely
        /// and never reach Trace.
        /// </summary>
        [Conditional("DEBUG")]
        private static void WriteDebugOnly(string line)
        {
            WriteToFile(line);
        }

        private static void WriteDebugAndRelease(string line)
        {
            Trace.WriteLine(line);
            WriteToFile(line);
        }
    }
}
