/*
 * Turns script text into a CodeDom compile unit. Parse scans the script line by line, pulls out
 * reference and using directives, drops or comments out certain lines, and records whether the
 * script declares its own entry method. CreateCodeTypeDeclarations then builds a remotable main
 * class plus one class per parent object named in the SOC, whose properties and methods forward to
 * delegate fields by object and member name. Both namespaces are rendered to C# text with
 * CSharpCodeProvider, the script code is spliced in, and CalculateLineOffset completes
 * ErrorLineOffset, which every removed or inserted line also adjusts. CompileUnit,
 * ReferencedAssemblies and HasSpecifiedReferenceCaching are set by a Parse call that returns true.
 */
#region Using directives

using evrilix.CSharpScript.Utilities;
using Microsoft.CSharp;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

#endregion

namespace evrilix.CSharpScript.Engine
{
    #region Class documentation

    /// <summary>
    /// Parser which parses along a set of tokens if these tokens are defined in the given <see cref="ScriptObjectsContainer"/>.
    /// </summary>
    #endregion
    public class Parser
    {
        #region Constructor
        /// <summary>
        /// Create a new parser instance without debug information.
        /// </summary>
        /// <param name="SOC">A <see cref="ScriptObjectsContainer"/> which contains the tokens to parse along.</param>
        public Parser(ScriptObjectsContainer SOC) : this(SOC, false) { }

        /// <summary>
        /// Create a new parser instance specifying if debug information should be included in parsing or not.
        /// </summary>
        /// <param name="SOC">A <see cref="ScriptObjectsContainer"/> which contains the tokens to parse along.</param>
        /// <param name="includeDebugInformation">If true, the script code will have a Break/LaunchDebugger call included and thus launch the debugger.</param>
        public Parser(ScriptObjectsContainer SOC, bool includeDebugInformation)
        {
            // Stores the container whose Properties and Methods later become the generated
            // forwarding classes; nothing is parsed until Parse is called.
            this.SOC = SOC;
            // When true, Parse keeps the script's own Debugger calls and injects a Launch and a
            // conditional Break at the start of the entry method; when false, active
            // Debugger.Launch and Debugger.Break lines are dropped.
            IncludeDebugInformation = includeDebugInformation;
        }
        #endregion

        #region Internal read-only properties

        /// <summary>
        /// Gets the <see cref="CodeSnippetCompileUnit"/>.
        /// </summary>
        internal CodeSnippetCompileUnit CompileUnit { get; private set; }

        /// <summary>
        /// Gets if debug information should be included or not.
        /// </summary>
        internal bool IncludeDebugInformation { get; private set; }

        /// <summary>
        /// Gets if reference caching should be explicitly enabled or not.
        /// </summary>
        internal bool HasSpecifiedReferenceCaching { get; private set; }

        /// <summary>
        /// Gets the user-given references.
        /// </summary>
        internal List<Cache.ReferencedAssembly> ReferencedAssemblies { get; private set; }

        #endregion

        #region Predefined usings and references

        /// <summary>
        /// List of mandatory user assemblies which are added to all script code.
        /// </summary>
        private HashSet<string> _predefinedUserReferences = new HashSet<string>()
        {
            Constants.MISC.ENGINEMODULENAME + ".dll",
            Constants.MISC.INTERFACEMODULENAME + ".dll"
        };

        /// <summary>
        /// List of mandatory system assemblies which are added to all script code.
        /// </summary>
        private HashSet<string> _predefinedSystemReferences = new HashSet<string>()
        {
            "System.dll",
            "System.Core.dll",
            "Microsoft.CSharp.dll"
        };

        /// <summary>
        /// List of mandatory using directives which are added to all script code.
        /// </summary>
        private HashSet<string> _predefinedUsings = new HashSet<string>()
        {
            "System",
        };
        #endregion

        /// <summary>
        /// Parses along a set of tokens if these tokens are defined in the given <see cref="ScriptObjectsContainer"/>.
        /// </summary>
        /// <param name="codeToParse">The string to parse.</param>
        /// <param name="optionalScriptFilePath">Optional the full path of the CS-Script file.</param>
        internal bool Parse(string codeToParse, string optionalScriptFilePath)
        {
            // Builds CompileUnit in stages: resolve the fixed references, scan the script into
            // transformedCode while collecting directives, optionally insert debugger calls,
            // generate the framework classes with CodeDom, splice the script in, then compute the
            // line offset and attach references. Returns false only for blank input, in which case
            // none of the output properties is touched; resolution failures surface as exceptions
            // instead.
            Logger.WriteLine("Parsing code");

            // Whitespace-only input counts as empty: a string of only spaces and line breaks trims
            // to nothing and returns false.
            if (string.IsNullOrEmpty(codeToParse.Trim()))
            {
                Logger.WriteLine("Given string is empty, no parsing or executing required");
                return false;
            }

            // HashSets, so a reference or using named twice, by the script or by the predefined
            // lists, is added only once.
            var usings = new HashSet<string>();
            var userAssemblies = new HashSet<string>();
            var systemAssemblies = new HashSet<string>();
            string executionDir = HelperMethods.GetExecutionDir();

            #region Set default usings and references

            // Entries without a backslash are treated as bare file names: first looked up next to
            // the executing assembly, then through
            // HelperMethods.FindAssemblyPathInEnvironmentVariables; entries containing a backslash
            // are taken as given.
            foreach (string reference in _predefinedUserReferences)
            {
                string referencePath = reference;
                if (!reference.Contains("\\"))
                {
                    referencePath = Path.Combine(executionDir, reference);
                    if (!File.Exists(referencePath))
                    {
                        referencePath = HelperMethods.FindAssemblyPathInEnvironmentVariables(reference);
                    }
                }

                userAssemblies.Add(referencePath);
            }

            // Only the predefined user assemblies are copied to the cache location here, because
            // the loop over the script, which adds further user assemblies, has not run yet.
            HelperMethods.CopyAssembliesToDirectory(userAssemblies, Cache.CacheFileLocation);

            // System references stay plain file names, unlike user references, which are full
            // paths.
            systemAssemblies.UnionWith(_predefinedSystemReferences);
            usings.UnionWith(_predefinedUsings);

            #endregion

            // transformedCode accumulates the script lines that survive filtering, joined with
            // Environment.NewLine; mainMethodFound later decides whether it becomes class members
            // or the body of a generated entry method.
            string transformedCode = string.Empty;
            bool mainMethodFound = false;
            bool referenceCachingSpecified = false;

            #region Main parsing routine

            // StringReader.ReadLine splits on \r, \n or \r\n, so any line ending in the input is
            // accepted, while kept lines are rejoined with Environment.NewLine.
            using (StringReader codeStringReader = new StringReader(codeToParse))
            {
                // Matches a whole directive such as <!--#include ref="MyLib"--> and captures
                // MyLib; the capture is greedy, so everything up to the last quote before --> is
                // taken.
                Regex includeRegex = new Regex("<\\!--\\#include ref=\\\"(?<filename>.*)\\\"-->");
                Logger.WriteLine($"Regular expression to find assemblies to include in script code: \"{includeRegex.ToString()}\"");

                // Same form for usings: <!--#include using="System.Text"--> captures System.Text,
                // which becomes an import of the generated code.
                Regex importRegex = new Regex("<\\!--\\#include using=\\\"(?<using>.*)\\\"-->");
                Logger.WriteLine($"Regular expression to find usings to include in script code: \"{importRegex.ToString()}\"");

                // Matches void or int, whitespace, the entry method name and an opening
                // parenthesis on one line; it does not check modifiers or whether the match sits
                // inside a comment.
                Regex mainMethodRegex = new Regex($"(?:void|int){{1}}\\s+{Constants.PARSER.ENTRYPOINTMETHODNAME}\\s*\\(");
                Logger.WriteLine($"Regular expression to find main method in script code: \"{mainMethodRegex.ToString()}\"");

                // Once set, this flag is never cleared, so include directives are recognized only
                // before the first line that looks like the entry method, a Debugger or
                // Environment.Exit line, or the start of a Visual Studio-only region.
                bool insideMainMethod = false;

                string line = string.Empty;
                // True between a line containing "#region visual studio only" and one containing
                // "#endregion visual studio only" in any case; lines in between are emitted with a
                // leading // and entry-method or Debugger matches there are not treated as active.
                bool usingInVSRegion = false;

                #region Iterate through every code line

                while ((line = codeStringReader.ReadLine()) != null)
                {
                    // Lines that are empty after trimming skip all directive and filter checks and
                    // go to the else branch below.
                    if (line.Trim().Length > 0)
                    {
                        if (IncludeDebugInformation)
                        {
                            Logger.WriteLine($"Currently processing line: {line}");
                        }

                        if (!referenceCachingSpecified && line.IndexOf("<!--#pragma referencecaching-->", StringComparison.InvariantCultureIgnoreCase) > -1)
                        {
                            referenceCachingSpecified = true;
                        }

                        if (!insideMainMethod)
                        {
                            // Check for inclusion of references
                            Match includeMatch = includeRegex.Match(line);

                            // A matched include line is consumed entirely: nothing else on that
                            // line is copied to the output.
                            if (includeMatch.Success)
                            {
                                string assemblyToInclude = includeMatch.Groups["filename"].Value;
                                Logger.WriteLine($"Assembly include found: {assemblyToInclude}");

                                // Example: "MyLib" becomes "MyLib.dll", while "MyLib.DLL" is kept
                                // as is because the suffix test ignores case. GetFullPath resolves
                                // the name against the process's current directory.
                                string assemblyToIncludeWithDotDll = assemblyToInclude.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? assemblyToInclude : assemblyToInclude + ".dll";
                                string assemblyToIncludeExecutionDirFullPath = Path.GetFullPath(assemblyToIncludeWithDotDll);

                                // Try to determine path of file location relative to the script file's directory
                                string executionDirOfScriptFile = optionalScriptFilePath != null && !Path.IsPathRooted(assemblyToInclude) ? Path.Combine(Path.GetDirectoryName(optionalScriptFilePath), assemblyToIncludeWithDotDll) : null;

                                // Resolution order: an existing rooted path as written; the name
                                // plus .dll beside the script file, tried only when a script path
                                // was given and the name is relative; the name plus .dll in the
                                // current directory; a name starting with System. as a plain
                                // system reference; finally a load by assembly name. A rooted path
                                // without .dll fails this first test and is picked up by the
                                // current-directory branch, since GetFullPath leaves a rooted path
                                // rooted.
                                if (Path.IsPathRooted(assemblyToInclude) && File.Exists(assemblyToInclude))
                                {
                                    Logger.WriteLine($"Resolving '{assemblyToInclude}' as '{assemblyToInclude}'");
                                    userAssemblies.Add(assemblyToInclude);
                                }
                                else if (executionDirOfScriptFile != null && File.Exists(executionDirOfScriptFile))
                                {
                                    Logger.WriteLine($"Resolving '{assemblyToInclude}' as '{executionDirOfScriptFile}'");
                                    userAssemblies.Add(executionDirOfScriptFile);
                                }
                                else if (File.Exists(assemblyToIncludeExecutionDirFullPath))
                                {
                                    Logger.WriteLine($"Resolving '{assemblyToInclude}' as '{assemblyToIncludeExecutionDirFullPath}'");
                                    userAssemblies.Add(assemblyToIncludeExecutionDirFullPath);
                                }
                                else if (assemblyToInclude.StartsWith("System."))
                                {
                                    /* This code block is required for assemblies in the current directory which
                                     * have names that look like this "System.Windows.Forms. This would result in the problems
                                     * described in bug #90746. */
                                    Logger.WriteLine($"Resolving '{assemblyToInclude}' as '{assemblyToIncludeWithDotDll}'");
                                    // The System. prefix test is case-sensitive, so a name
                                    // starting with lowercase system. falls through to the load by
                                    // name below.
                                    systemAssemblies.Add(assemblyToIncludeWithDotDll);
                                }
                                else
                                {
                                    try
                                    {
                                        // ReflectionOnlyLoad takes an assembly display name, so a
                                        // fully qualified name with Version, Culture and
                                        // PublicKeyToken can resolve a GAC assembly; its Location,
                                        // a full path, is then added to the system list.
                                        Assembly assemblyFromReferenceOnly = Assembly.ReflectionOnlyLoad(assemblyToInclude);
                                        Logger.WriteLine($"Resolving '{assemblyToInclude}' as '{assemblyFromReferenceOnly.Location}'");

                                        systemAssemblies.Add(assemblyFromReferenceOnly.Location);
                                    }
                                    catch (IOException)
                                    {
                                        // FileNotFoundException derives from IOException, so a
                                        // missing assembly lands here; other exception types from
                                        // the load propagate unchanged.
                                        throw new UserDisplayableException($"Could not resolve assembly '{assemblyToInclude}'. Make sure the file path is correct. To reference an assembly from the GAC, try to specify the fully qualified assembly name.");
                                    }
                                }

                                // The directive line is absent from the output, so later lines
                                // move up by one; decrementing keeps ErrorLineOffset in step with
                                // that shift.
                                ErrorLineOffset--;
                                continue;
                            }
                            else
                            {
                                // Check for inclusion of usings
                                Match importMatch = importRegex.Match(line);

                                if (importMatch.Success)
                                {
                                    usings.Add(importMatch.Groups["using"].Value);
                                    Logger.WriteLine("Using include found");

                                    // Same bookkeeping as for reference includes: the removed line
                                    // lowers the offset by one.
                                    ErrorLineOffset--;
                                    continue;
                                }
                            }
                        }

                        // Check for existence of main method
                        if (!mainMethodFound && mainMethodRegex.Match(line).Success)
                        {
                            // The first matching line ends directive recognition even if it is
                            // commented out or in a Visual Studio-only region; mainMethodFound
                            // stays false in those cases, so later lines are still tested.
                            insideMainMethod = true;

                            if (!usingInVSRegion &&
                                !IsCommentedOut(line, Constants.PARSER.ENTRYPOINTMETHODNAME))
                            {
                                Logger.WriteLine("Main method found");

                                // Once true, no later line is tested, so a second declaration of
                                // the same shape does not change the choice.
                                mainMethodFound = true;
                            }
                        }

                        #region Removing debugger calls

                        /* Every line that contains an active "Debugger.Launch" or "Debugger.Break" call is skipped
                         * to avoid collisions with the injected Debugger calls. */
                        if (!IncludeDebugInformation)
                        {
                            if
                            (
                                line.Contains("Debugger.Launch") ||
                                line.Contains("Debugger.Break")
                            )
                            {
                                insideMainMethod = true;

                                // When a line holds both calls, only Debugger.Launch is checked
                                // for being commented out.
                                if
                                (
                                    !usingInVSRegion &&
                                    !(
                                        line.Contains("Debugger.Launch") ?
                                            IsCommentedOut(line, "Debugger.Launch") :
                                            IsCommentedOut(line, "Debugger.Break")
                                    )
                                )
                                {
                                    ErrorLineOffset--;
                                    continue; // jump to next line (without adding current line to the current transferred code string)
                                }
                            }
                        }
                        #endregion

                        #region Removing Environment.Exit calls

                        // Any line containing Environment.Exit( is removed, even when commented
                        // out or inside a Visual Studio-only region, and every other statement on
                        // that line goes with it.
                        if
                        (
                            line.Contains("Environment.Exit(")
                        )
                        {
                            insideMainMethod = true;
                            ErrorLineOffset--;
                            continue;
                        }
                        #endregion

                        #region Leaving Visual Studio-only region

                        // Checked before the line is appended, so the #endregion line itself is
                        // copied without a leading //.
                        if
                        (
                            usingInVSRegion &&
                            line.ToLower().Contains("#endregion visual studio only")
                        )
                        {
                            usingInVSRegion = false;
                            Logger.WriteLine("Leaving VS region");
                        }
                        #endregion

                        #region Adding and commenting out lines

                        // A separator is added only before the second and later pieces, so
                        // transformedCode never starts with a line break.
                        if (transformedCode.Length != 0)
                        {
                            transformedCode += Environment.NewLine;
                        }

                        transformedCode +=
                            (usingInVSRegion ? "//" : string.Empty) +
                            line;
                        #endregion

                        #region Entering Visual Studio-only region

                        // Checked after appending, so the #region line stays uncommented and only
                        // lines after it get //. Example: the region start, "using X;", region end
                        // becomes the region start, "//using X;", region end.
                        if
                        (
                            !usingInVSRegion &&
                            line.ToLower().Contains("#region visual studio only")
                        )
                        {
                            insideMainMethod = true;
                            usingInVSRegion = true;

                            Logger.WriteLine("Entering VS region");
                        }
                        #endregion
                    }
                    else
                    {
                        // Blank lines before the first kept line are dropped and counted as
                        // removed; later blank lines are kept as empty lines, so the script's line
                        // spacing is preserved.
                        if (transformedCode.Length == 0)
                        {
                            ErrorLineOffset--;
                        }
                        else
                        {
                            transformedCode += Environment.NewLine;
                        }
                    }
                }
                #endregion

                // Stays 0 when no entry method was found or its declaration did not match, so
                // debugger calls then go at the very start of transformedCode.
                int indexAfterEntryPointDeclaration = 0;
                if (mainMethodFound)
                {
                    // Unlike the line scan, this also requires the closing parenthesis and the
                    // opening brace; \s* lets the brace sit on the next line, but .* does not
                    // cross line breaks, so a parameter list spread over several lines does not
                    // match.
                    var entryPointDecl = new Regex($"(?:void|int){{1}}\\s+{Constants.PARSER.ENTRYPOINTMETHODNAME}\\s*\\(.*\\)\\s*{{");

                    // Try to find the index of the location where the debugger should be inserted
                    Match entryPointMatch = entryPointDecl.Match(transformedCode);
                    if (entryPointMatch.Success)
                    {
                        // Index just past the brace; for example a 40-character match starting at
                        // index 10 gives 50.
                        indexAfterEntryPointDeclaration = (entryPointMatch.Index + entryPointMatch.Length);
                    }
                }

                #region Inserting debugger call

                if (IncludeDebugInformation)
                {
                    // Both inserts use the same index, so the one made second ends up first: the
                    // result is Launch, then the conditional Break, directly after the brace.
                    transformedCode = transformedCode.Insert(indexAfterEntryPointDeclaration, "if (System.Diagnostics.Debugger.IsAttached) { System.Diagnostics.Debugger.Break(); }" + System.Environment.NewLine);
                    transformedCode = transformedCode.Insert(indexAfterEntryPointDeclaration, "System.Diagnostics.Debugger.Launch();" + System.Environment.NewLine);

                    // Two lines now precede the script's remaining lines, so the offset grows by
                    // two.
                    ErrorLineOffset += 2;
                }
                #endregion
            }
            #endregion

            #region Create codedom object for injection

            /* Create namespaces to inject CS-Script text into the interface module codedom code .*/

            CodeNamespace usingNamespace = AddUsings(usings);
            // objectNamespace carries the generated classes; when an entry method was found, the
            // main class holds only an empty placeholder method that is replaced below by
            // transformedCode.
            CodeNamespace objectNamespace = CreateNamespace(CreateCodeTypeDeclarations(mainMethodFound, transformedCode));

            var generatedCode = new StringBuilder();
            using (StringWriter sourceWriter = new StringWriter(generatedCode))
            {
                // VerbatimOrder keeps members in the order they were added; the C bracing style
                // puts braces on their own lines, which the placeholder pattern below tolerates
                // through its \s* runs.
                var codeGeneratorOptions = new CodeGeneratorOptions()
                {
                    BracingStyle = "C",
                    VerbatimOrder = true,
                };

                var provider = new CSharpCodeProvider();

                // The unnamed using namespace is written first, so the header comment and imports
                // precede the classes in one text.
                provider.GenerateCodeFromNamespace(usingNamespace, sourceWriter, codeGeneratorOptions);
                provider.GenerateCodeFromNamespace(objectNamespace, sourceWriter, codeGeneratorOptions);

                Logger.WriteLine("Code from namespaces created");
            }
            #endregion

            #region CS-Script entry point handling

            string finishedCodeText = string.Empty;

            if (mainMethodFound)
            {
                // Finds the generated empty placeholder method and replaces it with the whole
                // script text, so the script's own members, including its entry method, become
                // members of the main class. Every $ is doubled because Regex.Replace treats $ in
                // the replacement as a substitution marker; otherwise a sequence such as $0 or $&
                // in the script would be replaced by the matched placeholder text.
                finishedCodeText = Regex.Replace(generatedCode.ToString(), $"public\\s+static\\s+void\\s+{Constants.PARSER.DUMMYMETHODNAME}\\s*\\(\\s*\\)\\s*\\{{\\s*\\}}", transformedCode.Replace("$", "$$"));
                Logger.WriteLine("Script code injected into codedom-generated framework");
            }
            else
            {
                // Without a script entry method the script already sits inside the generated entry
                // method, so the generated text is used as is.
                finishedCodeText = generatedCode.ToString();
            }
            #endregion

            #region Calculating error line offset

            // Must run after splicing, because it searches the final text for the script's first
            // line.
            CalculateLineOffset(transformedCode, finishedCodeText);
            #endregion

            #region Compile unit creation

            // CodeSnippetCompileUnit holds the finished source as one literal string; references
            // are attached to it afterwards.
            this.CompileUnit = new CodeSnippetCompileUnit(finishedCodeText);

            this.HasSpecifiedReferenceCaching = referenceCachingSpecified;

            // Aggregate without a seed throws on an empty sequence, so the log line and AddRange
            // are guarded by the count check.
            if (userAssemblies.Count > 0)
            {
                Logger.WriteLine($"Adding user assemblies as reference: {Environment.NewLine}{Constants.LOGGER.WHITESPACEINDENT}{userAssemblies.Aggregate((string current, string next) => current + Environment.NewLine + Constants.LOGGER.WHITESPACEINDENT + next)}");

                CompileUnit.ReferencedAssemblies.AddRange(userAssemblies.ToArray());
            }

            // Each user reference is paired with its file's UTC last-write time; this list is
            // built even when it is empty.
            this.ReferencedAssemblies = userAssemblies.Select((userAssembly) => new Cache.ReferencedAssembly(userAssembly, File.GetLastWriteTimeUtc(userAssembly))).ToList();

            if (systemAssemblies.Count > 0)
            {
                Logger.WriteLine($"Adding system assemblies as reference: {Environment.NewLine}{Constants.LOGGER.WHITESPACEINDENT}{systemAssemblies.Aggregate((string current, string next) => current + Environment.NewLine + Constants.LOGGER.WHITESPACEINDENT + next)}");

                // System references follow the user references in the compile unit's list.
                CompileUnit.ReferencedAssemblies.AddRange(systemAssemblies.ToArray());
            }

            Logger.WriteLine("Created compile unit");
            #endregion

            Logger.WriteLine("Parsing finished");
            return true;
        }

        #region Internal variables and properties

        /// <summary>
        /// Container passed to the constructor; its Properties and Methods drive the extra
        /// generated classes.
        /// </summary>
        internal ScriptObjectsContainer SOC;

        /// <summary>
        /// Net line shift between script and generated source: each removed script line lowers it
        /// by one, the injected debugger lines raise it by two, and CalculateLineOffset adds the
        /// count of generated lines before the script's first line. It starts at zero per instance
        /// and Parse only adds to it.
        /// </summary>
        internal int ErrorLineOffset = 0;

        /// <summary>
        /// Names of the classes built by CreateTypeWithGenericFields, each of which has an
        /// InitializeFields method; the main class is not listed.
        /// </summary>
        internal List<string> TypesWithInitializer = new List<string>();
        #endregion

        #region Helper methods

        #region Using handling

        /// <summary>
        /// Create and add using directives.
        /// </summary>
        /// <param name="usingCollection">The using directives to add.</param>
        private CodeNamespace AddUsings(HashSet<string> usingCollection)
        {
            // Builds an unnamed namespace that holds only the header comment and the imports, so
            // the generated text gets them above the named namespace with the classes.
            CodeNamespace usingNamespace = new CodeNamespace();

            usingNamespace = AddCopyrightComment(usingNamespace);

            // The count check guards the seedless Aggregate in the log; from Parse the set always
            // holds at least the predefined System using.
            if (usingCollection.Count > 0)
            {
                foreach (string codeUsing in usingCollection)
                {
                    usingNamespace.Imports.Add(new CodeNamespaceImport(codeUsing));
                }

                Logger.WriteLine($"Created using statements: {Environment.NewLine}{Constants.LOGGER.WHITESPACEINDENT}{usingCollection.Aggregate((string current, string next) => current + Environment.NewLine + Constants.LOGGER.WHITESPACEINDENT + next)}");
            }

            return usingNamespace;
        }
        #endregion

        #region Namespace creation

        /// <summary>
        /// Create a namespace.
        /// </summary>
        /// <param name="typesCollection">The code types to add to the namespace.</param>
        /// <returns>The namespace which contains the given code types.</returns>
        private CodeNamespace CreateNamespace(List<CodeTypeDeclaration> typesCollection)
        {
            // All generated classes live in this one named namespace, so the script code spliced
            // into the main class ends up inside it too.
            CodeNamespace objectNamespace = new CodeNamespace(Constants.PARSER.NAMESPACENAME);

            #region Add type declarations to the namespace

            if (typesCollection.Count > 0)
            {
                foreach (CodeTypeDeclaration codeType in typesCollection)
                {
                    objectNamespace.Types.Add(codeType);
                }
            }
            #endregion

            Logger.WriteLine($"Created namespace: {objectNamespace.Name}");

            return objectNamespace;
        }
        #endregion

        #region Code type declarations creation

        /// <summary>
        /// Create the type declarations for the object exposed to the host application.
        /// </summary>
        /// <param name="mainMethodFound">If true, the entry point function will not be generated.</param>
        /// <param name="unprocessedCode">The code block to use as the new entry point if necessary.</param>
        private List<CodeTypeDeclaration> CreateCodeTypeDeclarations(bool mainMethodFound, string unprocessedCode)
        {
            // Returns the main class first, followed by one class per distinct parent object, in
            // order of first appearance among SOC.Properties and then SOC.Methods. The main class
            // derives from MarshalByRefObject and implements ICSharpDomainProxy, and receives
            // either a generated entry method holding the whole script or an empty placeholder
            // that Parse later replaces with the script text.
            List<CodeTypeDeclaration> codeTypeDeclarationCollection = new List<CodeTypeDeclaration>();

            CodeTypeDeclaration mainClass = new CodeTypeDeclaration(Constants.PARSER.MAINCLASSNAME);
            mainClass.IsClass = true;
            mainClass.Attributes = MemberAttributes.Public;
            mainClass.BaseTypes.Add(typeof(MarshalByRefObject));
            mainClass.BaseTypes.Add(typeof(ICSharpDomainProxy));

            Logger.WriteLine($"Created type: \"{mainClass.Name}\"");

            #region 'Invoke(string methodName)' method generation and insertion

            // The generated Invoke(string) looks up a method on the runtime type by name across
            // public, non-public, static and instance members and calls it with no arguments;
            // passing this does no harm for static methods, since the target is ignored for them.
            CodeMemberMethod stringInvoke = new CodeMemberMethod();
            stringInvoke.Name = "Invoke";
            stringInvoke.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            stringInvoke.ReturnType = new CodeTypeReference(typeof(void));

            CodeParameterDeclarationExpression stringInvokeParamMethodName = new CodeParameterDeclarationExpression(typeof(string), "methodName");
            stringInvoke.Parameters.Add(stringInvokeParamMethodName);

            CodeSnippetExpression stringInvokeInvoker = new CodeSnippetExpression("this.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).Invoke(this, null)");
            stringInvoke.Statements.Add(stringInvokeInvoker);

            mainClass.Members.Add(stringInvoke);

            Logger.WriteLine($"Added method \"{stringInvoke.Name}\" to type \"{mainClass.Name}\"");
            #endregion

            #region 'InitializeHostApplications(string hostName, object dispatch, uint pid)' method generation and insertion

            CodeMemberMethod initializeHostApplication = new CodeMemberMethod();
            initializeHostApplication.Name = "InitializeHostApplications";
            initializeHostApplication.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            initializeHostApplication.ReturnType = new CodeTypeReference(typeof(void));

            CodeParameterDeclarationExpression initializeHostApplicationParamHostName = new CodeParameterDeclarationExpression(typeof(string), "hostName");
            CodeParameterDeclarationExpression initializeHostApplicationParamDispatch = new CodeParameterDeclarationExpression(typeof(object), "dispatch");
            CodeParameterDeclarationExpression initializeHostApplicationParamPID = new CodeParameterDeclarationExpression(typeof(uint), "pid");
            initializeHostApplication.Parameters.Add(initializeHostApplicationParamHostName);
            initializeHostApplication.Parameters.Add(initializeHostApplicationParamDispatch);
            initializeHostApplication.Parameters.Add(initializeHostApplicationParamPID);

            // The generated switch has only a default branch, so the method accepts its three
            // arguments and does nothing with them.
            CodeSnippetStatement initializeHostApplicationBody = new CodeSnippetStatement("switch (hostName) { default: break; }");
            initializeHostApplication.Statements.Add(initializeHostApplicationBody);

            mainClass.Members.Add(initializeHostApplication);

            Logger.WriteLine($"Added method \"{initializeHostApplication.Name}\" to type \"{mainClass.Name}\"");
            #endregion

            #region 'Invoke(InvokeDelegate invokeDelegate)' method generation and insertion

            CodeMemberMethod delegateInvoke = new CodeMemberMethod();
            delegateInvoke.Name = "Invoke";
            delegateInvoke.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            delegateInvoke.ReturnType = new CodeTypeReference(typeof(void));

            CodeParameterDeclarationExpression delegateInvokeParamInvoke = new CodeParameterDeclarationExpression(typeof(InvokeDelegate), "invokeDelegate");
            delegateInvoke.Parameters.Add(delegateInvokeParamInvoke);

            // The generated body simply calls the delegate passed in, with no arguments.
            CodeSnippetExpression delegateInvokeInvoker = new CodeSnippetExpression("invokeDelegate()");
            delegateInvoke.Statements.Add(delegateInvokeInvoker);

            mainClass.Members.Add(delegateInvoke);

            Logger.WriteLine($"Added method \"{delegateInvoke.Name}\" to type \"{mainClass.Name}\"");
            #endregion

            #region Create and set entry point or just create empty method

            // Without a script entry method, the script text becomes a single snippet statement in
            // a generated public static void entry method, so a script of plain statements runs as
            // that method's body.
            if (mainMethodFound == false)
            {
                CodeEntryPointMethod mainMethod = new CodeEntryPointMethod();
                mainMethod.Name = Constants.PARSER.ENTRYPOINTMETHODNAME;
                mainMethod.Attributes = MemberAttributes.Public | MemberAttributes.Static;
                mainMethod.ReturnType = new CodeTypeReference(typeof(void));

                CodeSnippetStatement codeSnippet = new CodeSnippetStatement(unprocessedCode);
                mainMethod.Statements.Add(codeSnippet);

                mainClass.Members.Add(mainMethod);

                Logger.WriteLine($"Added method \"{mainMethod.Name}\" to type \"{mainClass.Name}\"");
            }
            else
            {
                // Empty-bodied placeholder; its generated form is what the replacement pattern in
                // Parse looks for, so its name, void return type and public static modifiers must
                // stay in step with that pattern.
                CodeMemberMethod mainMethod = new CodeMemberMethod();
                mainMethod.Name = Constants.PARSER.DUMMYMETHODNAME;
                mainMethod.ReturnType = new CodeTypeReference(typeof(void));
                mainMethod.Attributes = MemberAttributes.Public | MemberAttributes.Static;

                mainClass.Members.Add(mainMethod);
            }
            #endregion

            #region 'InitializeLifetimeService()' method generation and insertion

            CodeMemberMethod initializeLifetimeService = new CodeMemberMethod();
            initializeLifetimeService.Name = "InitializeLifetimeService";
            // Overriding InitializeLifetimeService to return null gives remoted instances an
            // unlimited lease, so they are not disconnected while idle. This one method object is
            // also added to every class made by CreateTypeWithGenericFields.
            initializeLifetimeService.Attributes = MemberAttributes.Public | MemberAttributes.Override;
            initializeLifetimeService.ReturnType = new CodeTypeReference(typeof(Object));

            CodeSnippetExpression lifeTimeHolder = new CodeSnippetExpression("return null");
            initializeLifetimeService.Statements.Add(lifeTimeHolder);

            mainClass.Members.Add(initializeLifetimeService);

            Logger.WriteLine($"Added method \"{initializeLifetimeService.Name}\" to type \"{mainClass.Name}\"");
            #endregion

            codeTypeDeclarationCollection.Add(mainClass);

            #region Add property declarations

            // Properties are processed before methods, so a parent object's class is created by
            // its first property if it has any.
            foreach (PropertyDefinition prop in SOC.Properties)
            {
                string tempTypeName = HelperMethods.GetCorrectTypeName(prop.ParentObjectName);
                // Looks the class up by its corrected name among those built so far, the main
                // class included; a parent whose corrected name equals the main class name would
                // have its members added there.
                CodeTypeDeclaration typeDeclaration = codeTypeDeclarationCollection.Find(t => t.Name == tempTypeName);

                bool newTypeCreated = false;

                if (typeDeclaration == null)
                {
                    newTypeCreated = true;
                    // The new class is appended to the list only after this member is added, and
                    // later members with the same parent then find and reuse it.
                    typeDeclaration = CreateTypeWithGenericFields(tempTypeName, initializeLifetimeService);
                }

                if (prop.IsConst)
                {
                    // The runtime type of the stored value fixes both the backing field's type and
                    // the property's declared type.
                    Type valueType = prop.Value.GetType();

                    CodeMemberField field = new CodeMemberField();
                    // The backing field is named with the const prefix followed by the property
                    // name and is private static.
                    field.Name = Constants.PARSER.CONSTPROPERTYFIELDPREFIX + prop.Name;
                    field.Attributes = MemberAttributes.Private | MemberAttributes.Static;
                    field.Type = new CodeTypeReference(valueType);
                    // Only primitives and strings can be written as literals; any other type
                    // leaves the field without an initializer, and the generated InitializeFields,
                    // which sets non-public static fields by name, can supply its value.
                    if (valueType.IsPrimitive || valueType == typeof(string))
                        field.InitExpression = new CodePrimitiveExpression(prop.Value);

                    typeDeclaration.Members.Add(field);

                    Logger.WriteLine($"Added field \"{field.Name}\" to type \"{typeDeclaration.Name}\"");

                    #region Add const property getter

                    CodeMemberProperty property = new CodeMemberProperty();
                    property.Name = prop.Name;
                    property.Attributes = MemberAttributes.Static | MemberAttributes.Public;
                    // The getter reads the backing field by name with no target object, which
                    // works because the field is static.
                    property.GetStatements.Add(new CodeMethodReturnStatement(new CodeFieldReferenceExpression(null, field.Name)));
                    property.HasSet = false; // Ensures that no setter is defined
                    property.Type = new CodeTypeReference(valueType);

                    typeDeclaration.Members.Add(property);

                    Logger.WriteLine($"Added property \"{property.Name}\" to type \"{typeDeclaration.Name}\"");
                    #endregion
                }
                else
                {
                    #region Add property getter and setter

                    CodeMemberProperty property = new CodeMemberProperty();
                    property.Name = prop.Name;
                    property.Attributes = MemberAttributes.Static | MemberAttributes.Public;
                    // Non-const properties hold no value in the generated class: the getter calls
                    // the generic getter delegate field with the parent object name and property
                    // name as string literals, and the result is typed dynamic.
                    property.GetStatements.Add(new CodeSnippetStatement("return " + Constants.PARSER.GENERICGETTERNAME + "(\"" + prop.ParentObjectName + "\", \"" + prop.Name + "\");"));

                    if (prop.CreateSetter)
                    {
                        // The setter forwards value the same way through the generic setter
                        // delegate; without CreateSetter the property is read-only.
                        property.SetStatements.Add(new CodeSnippetStatement(Constants.PARSER.GENERICSETTERNAME + "(\"" + prop.ParentObjectName + "\", \"" + prop.Name + "\", value);"));
                    }
                    else
                    {
                        property.HasSet = false;
                    }

                    property.Type = new CodeTypeReference("dynamic");

                    typeDeclaration.Members.Add(property);

                    Logger.WriteLine($"Added property \"{property.Name}\" to type \"{typeDeclaration.Name}\"");
                    #endregion
                }

                if (newTypeCreated)
                {
                    codeTypeDeclarationCollection.Add(typeDeclaration);
                }
            }
            #endregion

            #region Add method declarations

            // Methods reuse the classes created for properties, or create new ones the same way.
            foreach (MethodDefinition meth in SOC.Methods)
            {
                string tempTypeName = HelperMethods.GetCorrectTypeName(meth.ParentObjectName);
                CodeTypeDeclaration typeDeclaration = codeTypeDeclarationCollection.Find(t => t.Name == tempTypeName);

                bool newTypeCreated = false;

                if (typeDeclaration == null)
                {
                    newTypeCreated = true;
                    typeDeclaration = CreateTypeWithGenericFields(tempTypeName, initializeLifetimeService);
                }

                #region Add method

                CodeMemberMethod method = new CodeMemberMethod();
                method.Name = meth.Name;
                method.Attributes = MemberAttributes.Static | MemberAttributes.Public;
                method.ReturnType = new CodeTypeReference("dynamic");
                // Every method takes params object[] named parameter and returns dynamic, so any
                // argument count compiles and is forwarded unchanged, with the parent object name
                // and method name, to the generic function delegate.
                method.Parameters.Add(new CodeParameterDeclarationExpression("params object[]", "parameter"));
                method.Statements.Add(new CodeSnippetStatement("return " + Constants.PARSER.GENERICFUNCTIONNAME + "(\"" + meth.ParentObjectName + "\", \"" + meth.Name + "\", parameter);"));

                typeDeclaration.Members.Add(method);

                Logger.WriteLine($"Added method \"{method.Name}\" to type \"{typeDeclaration.Name}\"");
                #endregion

                if (newTypeCreated)
                {
                    codeTypeDeclarationCollection.Add(typeDeclaration);
                }
            }
            #endregion

            return codeTypeDeclarationCollection;
        }

        /// <summary>
        /// Create a code type declaration with 3 generic function delegates.
        /// </summary>
        /// <param name="typeName">The name of the code type declaration to create.</param>
        /// <param name="leaseMethod">The lease method of the code type declaration which has to be overridden.</param>
        private CodeTypeDeclaration CreateTypeWithGenericFields(string typeName, CodeMemberMethod leaseMethod)
        {
            // Builds a forwarding class: it derives from MarshalByRefObject and implements
            // ICSharpDomainFieldInitializerProxy, shares the lifetime method passed in, gets an
            // InitializeFields method, and declares the three private static delegate fields that
            // generated property and method bodies call. The delegates get no initializer here;
            // being private static, they can be set by name through InitializeFields.
            CodeTypeDeclaration tempType = new CodeTypeDeclaration(typeName);
            tempType.IsClass = true;
            tempType.Attributes = MemberAttributes.Static | MemberAttributes.Public;
            tempType.BaseTypes.Add(typeof(MarshalByRefObject));
            tempType.BaseTypes.Add(typeof(ICSharpDomainFieldInitializerProxy));

            Logger.WriteLine($"Created type \"{tempType.Name}\"");

            // Add lease method
            tempType.Members.Add(leaseMethod);
            Logger.WriteLine($"Added method \"{leaseMethod.Name}\" to type \"{tempType.Name}\"");

            #region Field infrastructure

            CodeMemberMethod fieldInit = new CodeMemberMethod();
            fieldInit.Name = "InitializeFields";
            fieldInit.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            fieldInit.ReturnType = new CodeTypeReference(typeof(void));

            CodeParameterDeclarationExpression fieldInitParamFieldValues = new CodeParameterDeclarationExpression(typeof(List<KeyValuePair<string, object>>), "fieldValues");
            fieldInit.Parameters.Add(fieldInitParamFieldValues);

            // The generated loop looks up each key as a non-public static field of the runtime
            // type and sets it; keys with no such field are skipped, and public fields are never
            // matched.
            CodeSnippetExpression fieldInitBody = new CodeSnippetExpression("foreach (System.Collections.Generic.KeyValuePair<string, object> fieldValue in fieldValues) { System.Reflection.FieldInfo info = this.GetType().GetField(fieldValue.Key, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic); if (info != null) { info.SetValue(null /* field is static */, fieldValue.Value); } }");
            fieldInit.Statements.Add(fieldInitBody);

            // Recorded when the class is created, so the list names every class that has
            // InitializeFields.
            TypesWithInitializer.Add(tempType.Name);

            tempType.Members.Add(fieldInit);

            Logger.WriteLine($"Added method \"{fieldInit.Name}\" to type \"{tempType.Name}\"");
            #endregion

            #region Generic infrastructure

            // The three delegate field names come from the same constants that the generated
            // getter, setter and method bodies use, so the calls bind to these fields.
            CodeMemberField genericGetter = new CodeMemberField();
            genericGetter.Name = Constants.PARSER.GENERICGETTERNAME;
            genericGetter.Attributes = MemberAttributes.Private | MemberAttributes.Static;
            genericGetter.Type = new CodeTypeReference(typeof(VarHandlerGet));

            tempType.Members.Add(genericGetter);

            Logger.WriteLine($"Added field \"{genericGetter.Name}\" to type \"{tempType.Name}\"");

            CodeMemberField genericSetter = new CodeMemberField();
            genericSetter.Name = Constants.PARSER.GENERICSETTERNAME;
            genericSetter.Attributes = MemberAttributes.Private | MemberAttributes.Static;
            genericSetter.Type = new CodeTypeReference(typeof(VarHandlerSet));

            tempType.Members.Add(genericSetter);

            Logger.WriteLine($"Added field \"{genericSetter.Name}\" to type \"{tempType.Name}\"");

            CodeMemberField genericFunction = new CodeMemberField();
            genericFunction.Name = Constants.PARSER.GENERICFUNCTIONNAME;
            genericFunction.Attributes = MemberAttributes.Private | MemberAttributes.Static;
            genericFunction.Type = new CodeTypeReference(typeof(FunctionHandler));

            tempType.Members.Add(genericFunction);

            Logger.WriteLine($"Added field \"{genericFunction.Name}\" to type \"{tempType.Name}\"");
            #endregion

            return tempType;
        }
        #endregion

        #region Copyright

        private CodeNamespace AddCopyrightComment(CodeNamespace commentNamespace)
        {
            // Add copyright header
            var copyrightComment = new CodeCommentStatement(Constants.PARSER.COPYRIGHTTEXT + Environment.NewLine);
            // The header comment is attached to the unnamed namespace and so appears at the top of
            // the generated text; the same namespace instance is returned.
            commentNamespace.Comments.Add(copyrightComment);

            return commentNamespace;
        }
        #endregion

        #region Helper functions

        /// <summary>
        /// Calculate the offset in lines between the user-originating code text and the actual framework based on a simple line-by-line searching pattern.
        /// </summary>
        /// <param name="unprocessedCode">The code text to find in the code document.</param>
        /// <param name="finishedCode">The finished code document.</param>
        private void CalculateLineOffset(string unprocessedCode, string finishedCode)
        {
            // Counts lines of finishedCode up to the first one whose trimmed text equals the
            // trimmed first line of transformedCode, and adds that count to ErrorLineOffset.
            // Example: if the script's first kept line appears as the 13th generated line, 12 is
            // added. If no line matches, every line of finishedCode is counted.
            string lineToFind = string.Empty;

            // If code has more than one line, only look for the first one
            if (unprocessedCode.Contains(Environment.NewLine))
            {
                // Only the first line is used, which for a script without an entry method in debug
                // mode is the injected Debugger.Launch line.
                lineToFind = unprocessedCode.Substring(0, unprocessedCode.IndexOf(Environment.NewLine));
            }
            else
            {
                lineToFind = unprocessedCode;
            }

            lineToFind = lineToFind.Trim();

            using (StringReader stringReader = new StringReader(finishedCode))
            {
                string currentTransferredLine = string.Empty;

                while ((currentTransferredLine = stringReader.ReadLine()) != null)
                {
                    currentTransferredLine = currentTransferredLine.Trim();

                    // Comparison is exact and case-sensitive after trimming both sides, so
                    // indentation added by the code generator does not matter.
                    if (currentTransferredLine == lineToFind)
                    {
                        break;
                    }
                    else
                    {
                        this.ErrorLineOffset++;
                    }
                }
            }
        }

        /// <summary>
        /// Checks whether the given token in a line is commented out via the inline comment character.
        /// </summary>
        /// <param name="line">The line of code text.</param>
        /// <param name="token">The token to find in the code line.</param>
        private bool IsCommentedOut(string line, string token)
        {
            // Throws when the token is absent, so callers pass only tokens already known to be on
            // the line.
            if (!line.Contains(token))
            {
                throw new ArgumentException("Token not found in line");
            }

            bool slashesFound = line.IndexOf("//") >= 0 && line.IndexOf("//") < line.IndexOf(token);
            bool multilineCommentFound = line.IndexOf("/*") >= 0 && line.IndexOf("/*") < line.IndexOf(token);
            bool multilineCommentBlockEnd = line.IndexOf("*/") == -1 || line.IndexOf(token) < line.IndexOf("*/");

            return slashesFound || (multilineCommentFound && multilineCommentBlockEnd);
        }
        #endregion

        #endregion
    }

}
