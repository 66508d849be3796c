using evrilix.CSharpScript.Engine;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace evrilix.CSharpScript.Utilities
{
    /// <summary>
    /// Provides static helper methods that are used throughout this package.
    /// </summary>
    public static class HelperMethods
    {

        #region Private Variables

        // Lock object used to synchronize threads while copying files
        private static readonly object _fileCopyLock = new object();

        #endregion
        #region Methods

        /// <summary>
        /// Find full path of assembly in PATH and current directory
        /// </summary>
        /// <param name="partialAssemblyPath">Is expanded in given directories</param>
        /// <returns>Full path of assembly if found</returns>
        internal static string FindAssemblyPathInEnvironmentVariables(string partialAssemblyPath)
        {
            // Environment variables are expanded before the existence check. PATH is searched only
            // for a bare file name that does not exist relative to the current directory.
            partialAssemblyPath = Environment.ExpandEnvironmentVariables(partialAssemblyPath);
            if (!File.Exists(partialAssemblyPath) && Path.GetDirectoryName(partialAssemblyPath) == string.Empty)
            {
                var pEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
                // Splits on ';', the Windows PATH separator. Blank entries are skipped and the
                // first hit wins.
                foreach (var dir in pEnv.Split(';'))
                {
                    var tPath = dir.Trim();
                    if (!String.IsNullOrEmpty(tPath))
                    {
                        tPath = Path.Combine(tPath, partialAssemblyPath);
                        if (File.Exists(tPath))
                            return Path.GetFullPath(tPath);
                    }
                }
            }

            // Not found anywhere: the path is returned resolved against the current directory,
            // even if the file does not exist.
            return Path.GetFullPath(partialAssemblyPath);
        }

        /// <summary>
        /// Generates a <see cref="Guid"/> <see cref="string"/>.
        /// </summary>
        /// <returns>The <see cref="string"/> representation of a random <see cref="Guid"/>.</returns>
        internal static string GenerateGUID()
        {
            // The "N" format gives 32 hex digits with no hyphens or braces.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Returns the directory of the main module of the current process.
        /// </summary>
        /// <returns>A <see cref="string"/> containing the directory of the main module of the current process.</returns>
        internal static string GetExecutionDir()
        {
            // This is the current AppDomain's base directory, so inside a child AppDomain it is
            // that domain's base.
            string path = AppDomain.CurrentDomain.BaseDirectory;
            Logger.WriteLine($"Getting directory of executing assembly: {path}");
            return path;
        }


        /// <summary>
        /// Checks if two files are equal by comparing their length and the LastWrite attribute.
        /// </summary>
        /// <param name="path1">The first path to check.</param>
        /// <param name="path2">The second path to check.</param>
        /// <returns><c>True</c> if equal, <c>False</c> otherwise.</returns>
        internal static bool AreFilesEqual(string path1, string path2)
        {
            var fileInfo1 = new FileInfo(path1);
            var fileInfo2 = new FileInfo(path2);
            // Only length and UTC write time are compared, not contents, so a same-size file with
            // the same timestamp counts as equal. FileInfo.Length throws FileNotFoundException if
            // either file is missing.
            return fileInfo1.Length == fileInfo2.Length && File.GetLastWriteTimeUtc(path1) == File.GetLastWriteTimeUtc(path2);
        }

        /// <summary>
        /// Reads the content of an text file into a <see cref="string"/>.
        /// </summary>
        /// <param name="path">The path of the file to read.</param>
        /// <returns>The text from the file.</returns>
        internal static string ReadTextFromFile(string path)
        {
            Logger.WriteLine($"Reading contents of script file as text");
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Returns the script object name if the given type name is the main class name or empty.
        /// </summary>
        /// <param name="typeName">The name to check.</param>
        /// <returns>The type name or a default.</returns>
        public static string GetCorrectTypeName(string typeName)
        {
            // Null, empty and the main class name all map to the script object name.
            if (typeName == Constants.PARSER.MAINCLASSNAME || string.IsNullOrEmpty(typeName))
            {
                // No Scriptobject is specified, assume a single class script
                return Constants.PARSER.SCRIPTOBJECTNAME;
            }

            return typeName;
        }


        /// <summary>
        /// Copies all non-system assemblies to the specified directory if their <see cref="DateTime"/> are different or they do not exist.
        /// </summary>
        /// <param name="assemblyCollection">The assemblies to copy to the specified directory.</param>
        /// <param name="assemblyBaseDirectory">The destination assembly base directory.</param>
        /// <returns><c>True</c> if all assemblies were copied, <c>False</c> otherwise.</returns>
        internal static bool CopyAssembliesToDirectory(IEnumerable<string> assemblyCollection,
            string assemblyBaseDirectory)
        {
            string executionPath = HelperMethods.GetExecutionDir();
            foreach (var assembly in assemblyCollection)
            {
                var assemblyPath = assembly;
                // A name without a backslash is resolved against the execution directory; anything
                // containing a backslash is used as given.
                if (!assembly.Contains("\\"))
                    assemblyPath = Path.Combine(executionPath, assembly);

                if (File.Exists(assemblyPath))
                {
                    try
                    {
                        string targetPath = Path.Combine(assemblyBaseDirectory, Path.GetFileName(assemblyPath));
                        // The lock makes the exists, compare and copy sequence atomic among
                        // threads of this AppDomain.
                        lock (_fileCopyLock)
                        {
                            // Only copy the assembly if its not already there or if it differs in length or last write time
                            if (File.Exists(targetPath))
                            {
                                Logger.WriteLine($"File '{targetPath}' already exists, checking if new version is equal to old version");
                                if (!AreFilesEqual(assemblyPath, targetPath))
                                {
                                    File.Copy(assemblyPath, targetPath, true);
                                    Logger.WriteLine($"Files are not equal, copied assembly to temp dir: {assemblyPath}");
                                }
                                else
                                {
                                    Logger.WriteLine($"Files are equal, not copying anything");
                                }
                            }
                            else
                            {
                                // Without overwrite this throws if the target appeared in the
                                // meantime, and the catch then returns false.
                                File.Copy(assemblyPath, targetPath);
                                Logger.WriteLine($"Copied assembly to temp dir: {assemblyPath}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLine($"Exception while copying non-system assemblies to temp dir:{Environment.NewLine}{Constants.LOGGER.WHITESPACEINDENT}{ex.ToString()}");
                        // The first failure stops the loop; assemblies already copied stay in
                        // place.
                        return false;
                    }
                }
                else
                {
                    // A missing source is logged and skipped and does not make the result false.
                    Logger.WriteLine($"Assembly \"{assemblyPath} was not copied to temp dir\"");
                }
            }

            return true;
        }
        #endregion
    }
}
