using evrilix.CSharpScript.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Remoting;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace evrilix.CSharpScript.Engine
{
    /// <summary>
    /// Hosts an instance of a <b><i>CSharpScript</i></b> and allows some basic interactions and configurations, such as running a script,
    /// configuring properties, functions and host applications and aborting running scripts.
    /// </summary>
    [Serializable]
    public class CSharpScriptEngine
    {
        /// <summary>
        /// Both locks are static, so they are shared by every engine instance in the process.
        /// </summary>
        private static readonly object _eventLock = new object();
        private static readonly object _invokerLock = new object();
        private Invoker _invoker;
        private uint _domainID;
        internal ScriptObjectsContainer SOC = new ScriptObjectsContainer();
        private bool _skipAssemblyCopy;
        /// <summary>
        /// Static, so the process-wide handlers are attached only once, by the first instance
        /// built, however many engines exist.
        /// </summary>
        private static bool _alreadySubscribedToEvent { get; set; } = false;

        /// <summary>
        /// Static: the most recent callback added through any instance is used by all instances and
        /// by the Invoker.
        /// </summary>
        internal static ErrorHandler ErrorHandler { get; private set; } = null;
        /// <summary>
        /// If true and an error callback was set with <see cref="AddErrorCallback(object)"/>, this callback will be invoked instead of the default behaviour.
        /// The default behaviour is to show errors with a message box.
        /// </summary>
        public static bool UseErrorCallback { get; set; } = false;
        /// <summary>
        /// Defines if this instance of the scripting engine should allow for debug information in the script. If set to true,
        /// debug information will be included; if set to false, no info will be included.
        /// </summary>
        public bool AllowDebug { get; set; } = true;
        /// <summary>
        /// After the first execution of a script the application referenced new AppDomain will not be shut down immediately,
        /// but will stay open for the duration of the hosting program, engine instance or the next AppDomain reset, whichever comes first.
        /// </summary>
        public bool KeepAppDomainsLoaded { get; set; }

        /// <summary>
        /// Generates a new Script Engine instance.
        /// </summary>
        public CSharpScriptEngine()
        {
            AllowDebug = true;
            // The lock keeps two instances built at the same time from both subscribing.
            lock (_eventLock)
            {
                if (!_alreadySubscribedToEvent)
                {
                    AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                    _alreadySubscribedToEvent = true;
                }
            }
        }

        /// <summary>
        /// Aborts the execution of the script currently running in this engine instance.
        /// </summary>
        public void AbortExecution()
        {
            lock (_invokerLock)
            {
                // _invoker is set only while InvokeScript runs, so a null here means there is
                // nothing to abort.
                if (_invoker != null)
                    _invoker.AbortExecution(_domainID);
            }
        }

        /// <summary>
        /// Host objects are not supported by this engine; this method has no effect.
        /// </summary>
        /// <param name="name">The name of the host object.</param>
        /// <param name="dispatch">The host application object.</param>
        /// <param name="processID">The process ID of the host application.</param>
        public void AddHostObject(string name, object dispatch, uint processID)
        {
        }

        /// <summary>
        /// Adds a delegate object so that the script can call a host side function.
        /// </summary>
        /// <param name="name">The name of the delegate object. The name needs to match the delegate name in the script.</param>
        /// <param name="delegateObject">The delegate.</param>
        /// <remarks>
        /// If a delegate with the given name was already added, the call is ignored.
        /// </remarks>
        public void AddDelegate(string name, object delegateObject)
        {
            // Any other delegate type is ignored without an error.
            if (delegateObject is VarHandlerGet || delegateObject is VarHandlerSet || delegateObject is FunctionHandler)
            {
                // Find returns a default pair with a null Value when no entry has this name, so an
                // existing name is never added twice.
                var fieldValue = SOC.FieldValues.Find(del => del.Key == name);
                if (fieldValue.Value == null)
                    SOC.FieldValues.Add(new KeyValuePair<string, object>(name, delegateObject));
            }
        }

        /// <summary>
        /// Adds a value to access as a property in a scripting context.
        /// </summary>
        /// <param name="parentObjectName">The object (or namespace) on which this property is exposed. Can be left empty (null or ""), if the property is a member of the script's Main() class.</param>
        /// <param name="name">The name of the property as is should be accessible in the script.</param>
        /// <param name="content">Either null (to imply that the value will be set later on) or any object.</param>
        /// <param name="createSetter">If true, the script will be able to override the assigned value at runtime.</param>
        /// <remarks>
        /// The given property will be made accessible to the script as a field (variable).
        /// <para>
        /// As an example, calling:
        /// <code>
        /// ScriptEngine.AddProperty(null, "Users", listOfUsers, false);
        /// </code> 
        /// would make the listOfUsers object accessible to the script as having the name (var)Users.
        /// </para>
        /// </remarks>
        public void AddProperty(string parentObjectName, string name, object content, bool createSetter)
        {
            // Lookup is by name only: the same name under a different parent object is ignored.
            var property = SOC.Properties.Find(p => p.Name == name);
            if (property == null)
            {
                property = new PropertyDefinition(name);
                property.ParentObjectName = parentObjectName;
                property.Value = content;
                // A non-null value makes the property const; its value then reaches the script
                // through FieldValues under the prefixed name.
                property.IsConst = content != null;
                property.CreateSetter = createSetter;
                SOC.Properties.Add(property);

                if (property.IsConst)
                    SOC.FieldValues.Add(new KeyValuePair<string, object>(Constants.PARSER.CONSTPROPERTYFIELDPREFIX + name, content));
            }
        }

        /// <summary>
        /// Adds a function to offer to a script context as a callable entity.
        /// </summary>
        /// <param name="parentObjectName">The parent object on which the function is exposed. Can be left empty (string.Empty or null), if the function belongs to the script's Main class.</param>
        /// <param name="name">The name of the function, as is should be accessed in the script.</param>
        /// <remarks>
        /// If a function with the given name was already added, the call is ignored.
        /// <para/>
        /// On the main script class (the parsed script) you need to leave parentObjectName empty or <see langword="null"/>.<para/>
        /// For example, for the method <code>void ScriptFunc()</code> in the main class:
        /// <code>
        /// ScriptEngine.AddMethod(null, "ScriptFunc");
        /// </code> 
        /// would make the function accessible to the script as callable function <strong>ScriptFunc()</strong>.
        /// </remarks>
        public void AddMethod(string parentObjectName, string name)
        {
            var method = SOC.Methods.Find(m => m.Name == name);
            if (method == null)
            {
                method = new MethodDefinition(name);
                method.ParentObjectName = parentObjectName;
                SOC.Methods.Add(method);
            }
        }

        /// <summary>
        /// Every script has the ability to use the previously defined error callback function. It must be a public class with a method that fits the <see cref="ErrorHandler"/> delegate.
        /// </summary>
        /// <param name="delegateObject">The class object (delegate) to call.</param>
        public void AddErrorCallback(object delegateObject)
        {
            // Anything that is not an ErrorHandler leaves the previous callback in place.
            if (delegateObject is ErrorHandler)
                ErrorHandler = delegateObject as ErrorHandler;
        }

        /// <summary>
        /// Initializes a new domain to trigger certain configurations inside the newly created AppDomain.
        /// </summary>
        /// <param name="domainID">The domain object.</param>
        public void InitializeDomain(uint domainID)
        {
            _domainID = domainID;
            AppDomainContextManager.CreateAppDomainContext(domainID, null);
        }


        /// <summary>
        /// Runs a script with the previously set configurations.
        /// </summary>
        /// <param name="scriptContent">The source of the script to be run. Can of type string (if isPath parameter is false) or a file path (if isPath parameter is true).</param>
        /// <param name="isPath">Determines if the scriptContent parameter contains just a string of the script or a path, from which the script should be read.</param>
        /// See Also: <see cref="InitializeDomain"/>, <see cref="AddProperty"/>, <see cref="AddMethod"/>, <see cref="AddDelegate"/>, <see cref="AddErrorCallback"/>.
        public void ProcessScript(string scriptContent, bool isPath)
        {
            ProcessScript(scriptContent, isPath, false);
        }

        public void ProcessScript(string scriptContent, bool isPath, bool includeDebugInformation)
        {
            // Debug information is included only when the caller asks for it and AllowDebug
            // permits it.
            includeDebugInformation = includeDebugInformation && AllowDebug;
            try
            {
                string script = isPath ? HelperMethods.ReadTextFromFile(scriptContent) : scriptContent;

                // The debug flag is part of the cache key, so debug and non-debug builds of one
                // script are cached separately.
                var cachedAssemblyLocation = Cache.GetCachedAssemblyLocation(script, includeDebugInformation);

                if (cachedAssemblyLocation != null)
                {
                    // On a cache hit the parser does not run, so the types that need field
                    // initialization are rebuilt from the registered properties and methods, each
                    // type name once.
                    List<string> typesWithInitializer = new List<string>();
                    foreach (var property in SOC.Properties)
                    {
                        var correctTypeName = HelperMethods.GetCorrectTypeName(property.ParentObjectName);
                        if (!typesWithInitializer.Contains(correctTypeName))
                            typesWithInitializer.Add(correctTypeName);
                    }

                    foreach (var method in SOC.Methods)
                    {
                        var correctTypeName = HelperMethods.GetCorrectTypeName(method.ParentObjectName);
                        if (!typesWithInitializer.Contains(correctTypeName))
                            typesWithInitializer.Add(correctTypeName);
                    }

                    InvokeScript(cachedAssemblyLocation, typesWithInitializer, includeDebugInformation, KeepAppDomainsLoaded);

                    Logger.WriteLine("Execution finished");
                }
                else
                {
                    Logger.WriteLine("No cached assembly found, creating one");

                    Logger.WriteLine("Start parsing");
                    var parser = new Parser(SOC, includeDebugInformation);
                    var parsed = parser.Parse(script, isPath ? scriptContent : null);
                    Logger.WriteLine(string.Format("Parsing finished, success: {0}", parsed.ToString()));

                    if (parsed)
                    {
                        Logger.WriteLine("Preparing temp path directory for this session");
                        string sessionGUID = HelperMethods.GenerateGUID();
                        string cacheItemPath = Cache.PrepareCacheItemPath(sessionGUID);

                        // The session folder sits under the cache root and is named by the session
                        // GUID.
                        if (cacheItemPath.Length > 0)
                        {
                            Logger.WriteLine("Temp directory created: " + cacheItemPath);
                            var compiler = new Compiler(cacheItemPath, sessionGUID);
                            compiler.IncludeDebugInformation = includeDebugInformation;

                            var compiled = compiler.Compile(parser.CompileUnit, parser.ErrorLineOffset);
                            if (compiled)
                            {
                                var cacheItem = new Cache.CacheItem(compiler.CompiledAssemblyPath, parser.ErrorLineOffset, parser.ReferencedAssemblies, parser.HasSpecifiedReferenceCaching);
                                // The script runs before it is added to the cache. Adding may
                                // evict and delete the folders of the oldest cached assemblies.
                                InvokeScript(cacheItem, parser.TypesWithInitializer, includeDebugInformation, KeepAppDomainsLoaded);
                                Cache.AddToCache(script, cacheItem, includeDebugInformation);
                            }
                            else
                            {
                                // A failed compile removes its session folder so that no uncached
                                // build stays on disk.
                                Cache.DeleteCachePath(cacheItemPath);
                            }

                            Logger.WriteLine("Execution finished");
                        }
                        else
                        {
                            Logger.WriteLine("Temp path directory could not be created");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(string.Format("Exception occured while processing script:{0}{1}", Environment.NewLine, ex.ToString()), false);
                var message = LanguageResources.GenericScriptError;
                if (ex is UserDisplayableException)
                    message = ex.Message;
                if (UseErrorCallback && ErrorHandler != null)
                {
                    ErrorHandler(string.Empty, 0, 0, message);
                }
                else
                {
                    MessageBox.Show(message, "C# Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Reset the AppDomain for this CSharpScriptEngine-Instance, resulting in all internal states to finishing, all resources having been cleared.
        /// </summary>
        public void ResetAppDomain()
        {
            AppDomainContextManager.ResetAppDomainContext(_domainID);
        }

        /// <summary>
        /// Determines if the engine should avoid copying assemblies or only copy when neccessary.
        /// </summary>
        /// <param name="skipCopy">If true, the engine will not try to copy the assemblies to the temporary directory, but will point to original paths.</param>
        /// <remarks>
        /// Clients should make sure that after successful execution in the AppDomain, no application's open files 
        /// are moved or deleted until they call ResetAppDomain to free all resources.
        /// </remarks>
        public void SkipAssemblyCopy(bool skipCopy)
        {
            _skipAssemblyCopy = skipCopy;
        }

        public void UnloadFinishedPersistentAppDomains()
        {
            try
            {
                AppDomainContextManager.UnloadFinishedPersistentAppDomains();
            }
            catch (Exception ex)
            {
                Logger.WriteLine(string.Format("Could not unload finished persistent appdomains:{0}{1}{2}", Environment.NewLine, Constants.LOGGER.WHITESPACEINDENT, ex.ToString()));
            }
        }

        /// <summary>
        /// The Invoker is swapped under the lock so that AbortExecution always sees either the
        /// running invoker or none.
        /// </summary>
        private void InvokeScript(Cache.CacheItem cacheItem, List<string> typesWithInitializer, bool includeDebugInformation, bool keepAppDomainLoaded)
        {
            lock (_invokerLock)
            {
                _invoker = new Invoker(SOC);
            }

            _invoker.TypesWithInitializers = typesWithInitializer;
            _invoker.IncludeDebugInformation = includeDebugInformation;

            // When references are copied to the cache, their original paths are listed for
            // copying; otherwise the empty list means nothing is copied.
            var assembliesExpectedInCache = cacheItem.CopyReferencesToCache
                ? cacheItem.ReferencedAssemblies.Select(reference => reference.OriginalFileLocation).ToList()
                : new List<string>(0);
            var referenceResolver = new ResolveEventHandler(new ScriptSpecificReferenceResolver(cacheItem.ReferencedAssemblies).ResolveAssemblyHandler);
            // The AppDomain base is the assembly's own session folder when references were copied
            // next to it, and otherwise the shared cache root.
            var appDomainBaseDirectory = cacheItem.CopyReferencesToCache ? Path.GetDirectoryName(cacheItem.AssemblyPath) : Cache.CacheFileLocation;
            Logger.WriteLine("AppDomain base directory was set to: " + appDomainBaseDirectory);

            _invoker.Invoke(cacheItem.AssemblyPath, cacheItem.ErrorLineOffset, assembliesExpectedInCache, _domainID, _skipAssemblyCopy, referenceResolver, appDomainBaseDirectory, keepAppDomainLoaded);

            lock (_invokerLock)
            {
                _invoker = null;
            }
        }

        /// <summary>
        /// The resolver's method is attached to AssemblyResolve of another AppDomain, so its target
        /// object must be serializable to cross that boundary.
        /// </summary>
        [Serializable]
        private class ScriptSpecificReferenceResolver
        {
            private readonly List<Cache.ReferencedAssembly> _referenceList;
            public ScriptSpecificReferenceResolver(List<Cache.ReferencedAssembly> referenceList)
            {
                _referenceList = referenceList;
            }

            public Assembly ResolveAssemblyHandler(object sender, ResolveEventArgs requiredAssemblyArgs)
            {
                AssemblyName requiredAssembly = new AssemblyName(requiredAssemblyArgs.Name);
                Logger.WriteLine("Trying to resolve assembly: " + requiredAssemblyArgs.Name);
                Assembly resolvedAssembly = null;

                // Directly referenced in the script? Then we know the original path, from which it was copied.
                var directReference = _referenceList.FirstOrDefault(knownReference => Path.GetFileNameWithoutExtension(knownReference.OriginalFileLocation) == requiredAssembly.Name);
                if (directReference != null)
                {
                    Logger.WriteLine("Directly referenced in script, probing the original file location: " + directReference.OriginalFileLocation);
                    // The reflection-only load compares the full name (version, culture, public
                    // key) before the real load, so a different version at the same path is not
                    // loaded.
                    if (File.Exists(directReference.OriginalFileLocation) && Assembly.ReflectionOnlyLoadFrom(directReference.OriginalFileLocation).FullName == requiredAssemblyArgs.Name)
                    {
                        resolvedAssembly = Assembly.LoadFile(directReference.OriginalFileLocation);
                    }
                }


                // No success resolving, so let's try to find the dependent in the location of the calling assembly, the custom assemblies might rely on custom references as well.
                if (resolvedAssembly == null && requiredAssemblyArgs.RequestingAssembly != null)
                {
                    Logger.WriteLine("No direct reference, but requested by: " + requiredAssemblyArgs.RequestingAssembly.GetName().Name + " (" + requiredAssemblyArgs.RequestingAssembly.Location + ")");
                    if (File.Exists(Path.Combine(Path.GetDirectoryName(requiredAssemblyArgs.RequestingAssembly.Location), requiredAssembly.Name + ".dll")))
                        resolvedAssembly = TryFindAssemblyInDirectory(Path.GetDirectoryName(requiredAssemblyArgs.RequestingAssembly.Location), requiredAssembly);
                }

                // Still not resolved, step over the known references, they might have depdendent assemblies in their shared directory.
                if (resolvedAssembly == null && _referenceList.Count > 0)
                {
                    Logger.WriteLine("No direct reference and not found in the directory of the requesting assembly. Searching the directories of all other known references:");
                    foreach (var reference in _referenceList)
                    {
                        resolvedAssembly = TryFindAssemblyInDirectory(Path.GetDirectoryName(reference.OriginalFileLocation), requiredAssembly);
                        if (resolvedAssembly != null)
                            break;
                    }
                }

                if (resolvedAssembly != null)
                    Logger.WriteLine("Assembly was resolved at: " + resolvedAssembly.Location);
                else
                    Logger.WriteLine("No success, stopped to resolve assembly '" + requiredAssemblyArgs.Name + "'");

                // Null tells the runtime that this handler could not resolve the assembly.
                return resolvedAssembly;
            }

            private Assembly TryFindAssemblyInDirectory(string directoryPath, AssemblyName requiredAssembly)
            {
                Logger.WriteLine("Probing Direcotry: " + directoryPath);

                string probingAssembly = Path.Combine(directoryPath, requiredAssembly.Name + ".dll");
                // Only an exact full-name match is loaded; a same-named file with another version
                // yields null.
                if (File.Exists(probingAssembly) && Assembly.ReflectionOnlyLoadFrom(probingAssembly).FullName == requiredAssembly.FullName)
                    return Assembly.LoadFile(probingAssembly);

                return null;
            }
        }

        /// <summary>
        /// Saves the cache to disk when the process exits, or clears it if saving is disabled or fails.
        /// </summary>
        private void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            // SaveCache is tried only when saving is enabled. When saving is disabled or fails, or
            // when the queue is empty (SaveCache then returns false), the whole cache folder is
            // deleted.
            if (!Cache.SaveCacheToDisk || !Cache.SaveCache())
                Cache.ClearCache();
        }

        /// <summary>
        /// Logs unhandled exceptions of the current AppDomain.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.WriteLine(string.Format("Unhandled Exception occured:{0}{1}", Environment.NewLine, (e.ExceptionObject as Exception).ToString()), false);
        }
    }

    /// <summary>
    /// Serializable for the same reason as the resolver: it is referenced across AppDomain
    /// boundaries.
    /// </summary>
    [Serializable]
    internal class Invoker
    {
        internal bool IncludeDebugInformation { get; set; }
        /// <summary>
        /// Types whose fields receive the host values before the entry point runs.
        /// </summary>
        internal List<string> TypesWithInitializers = new List<string>();
        private ScriptObjectsContainer _soc;
        /// <summary>
        /// True only while the entry point call is in progress; AbortExecution reads it.
        /// </summary>
        private bool _scriptRunning;

        public Invoker(ScriptObjectsContainer soc)
        {
            Logger.WriteLine("Entering invoker constructor");
            IncludeDebugInformation = false;
            _soc = soc;
            Logger.WriteLine("Leaving invoker constructor");
        }

        internal void Invoke(string assemblyPath, int errorLineOffset, List<string> assembliesExpectedInCache, uint domainID, bool skipAssemblyCopy, ResolveEventHandler referenceResolver, string appDomainBaseDirectory, bool keepAppDomainLoaded)
        {
            Logger.WriteLine("Copying non-system assemblies to temp dir");

            // Short-circuit: no copy happens when skipAssemblyCopy is set. If the copy fails, the
            // script does not run and nothing is reported from here.
            if (skipAssemblyCopy || HelperMethods.CopyAssembliesToDirectory(assembliesExpectedInCache, appDomainBaseDirectory))
            {
                // Matched by the decrement in the finally block below.
                AppDomainContextManager.IncreaseRunningScriptCount(domainID);
                // Marked persistent before the context is fetched, so that the finally block keeps
                // it.
                if (keepAppDomainLoaded)
                    AppDomainContextManager.SetAppDomainPersistent(domainID);

                var appDomainContext = AppDomainContextManager.GetAppDomainContext(domainID, Cache.CacheFileLocation);

                // A kept AppDomain already holds the resolver of an assembly that it ran before
                if (referenceResolver != null && !appDomainContext.AppDomainProxyCollection.ContainsKey(assemblyPath + Constants.PARSER.MAINCLASSNAME))
                    appDomainContext.AppDomainInstance.AssemblyResolve += referenceResolver;

                ExceptionDispatchInfo fieldInitializationError = null;
                try
                {
                    foreach (var typeWithInitializer in TypesWithInitializers)
                    {
                        ICSharpDomainFieldInitializerProxy initializerProxy = null;

                        // Proxies are cached per assembly path plus type name, so a kept AppDomain
                        // reuses them. The field values are still pushed on every run.
                        if (!appDomainContext.FieldInitializerProxyCollection.ContainsKey(assemblyPath + typeWithInitializer))
                        {
                            initializerProxy = appDomainContext.Factory.CreateFieldInitializerProxy(assemblyPath, string.Format("{0}.{1}", Constants.PARSER.NAMESPACENAME, typeWithInitializer));
                            appDomainContext.FieldInitializerProxyCollection.TryAdd(assemblyPath + typeWithInitializer, initializerProxy);
                        }
                        else
                        {
                            appDomainContext.FieldInitializerProxyCollection.TryGetValue(assemblyPath + typeWithInitializer, out initializerProxy);
                        }

                        // TryGetValue may leave the proxy null, in which case initialization is
                        // skipped for that type.
                        if (initializerProxy != null)
                            initializerProxy.InitializeFields(_soc.FieldValues);

                        Logger.WriteLine(string.Format("Initialized fields for type \"{0}\"", typeWithInitializer));
                    }
                }
                catch (Exception ex)
                {
                    var exceptionMessage = string.Format("Exception: {0}{1}{0}{2}", Environment.NewLine, ex.Message, ex.InnerException != null ? ex.InnerException.Message : "");
                    Logger.WriteLine(string.Format("Exception while initializing fields:{0}{1}{2}", Environment.NewLine, Constants.LOGGER.WHITESPACEINDENT, exceptionMessage));
                    // Capture keeps the original stack trace, and rethrowing it inside the next
                    // try routes it through the same error reporting as a failed run.
                    fieldInitializationError = ExceptionDispatchInfo.Capture(ex);
                }

                ICSharpDomainProxy appDomainProxy = null;
                try
                {
                    // A script whose properties and delegates could not be set does not run: its error is reported below
                    if (fieldInitializationError != null)
                        fieldInitializationError.Throw();

                    if (!appDomainContext.AppDomainProxyCollection.ContainsKey(assemblyPath + Constants.PARSER.MAINCLASSNAME))
                    {
                        appDomainProxy = appDomainContext.Factory.CreateInvokeProxy(assemblyPath, string.Format("{0}.{1}", Constants.PARSER.NAMESPACENAME, Constants.PARSER.MAINCLASSNAME));
                        appDomainContext.AppDomainProxyCollection.TryAdd(assemblyPath + Constants.PARSER.MAINCLASSNAME, appDomainProxy);
                    }
                    else
                    {
                        appDomainContext.AppDomainProxyCollection.TryGetValue(assemblyPath + Constants.PARSER.MAINCLASSNAME, out appDomainProxy);
                    }

                    if (appDomainProxy != null)
                    {
                        foreach (var hostObject in _soc.HostObjects)
                        {
                            Logger.WriteLine(string.Format("Initializing host object {0}, Process ID: {1}", hostObject.Name, hostObject.ProcessID));
                            appDomainProxy.InitializeHostApplications(hostObject.Name, hostObject.DispatchObject, hostObject.ProcessID);
                        }

                        var methodName = Constants.PARSER.ENTRYPOINTMETHODNAME;
                        Logger.WriteLine(string.Format("Invoking entry point: {0}", methodName));
                        // The flag is set just around the remote call, so AbortExecution only
                        // unloads while the entry point is executing.
                        _scriptRunning = true;
                        appDomainProxy.Invoke(methodName);
                        _scriptRunning = false;
                        Logger.WriteLine(string.Format("Done invoking entry point: {0}", methodName));
                    }
                }
                catch (AppDomainUnloadedException adex)
                {
                    Logger.WriteLine(string.Format("AppDomainUnloadedException:{0}{1}{2}", Environment.NewLine, Constants.LOGGER.WHITESPACEINDENT, adex.ToString()));
                }
                catch (Exception ex)
                {
                    // The inner exception is used when present because the remote invocation wraps
                    // the script's own exception.
                    var innerEx = ex.InnerException != null ? ex.InnerException : ex;
                    var message = innerEx.ToString();

                    if (IncludeDebugInformation && errorLineOffset != 0)
                    {
                        //this regex is not optimal because errors such as "line 1" can either be compiler errors or runtime errors.
                        //variables such as {line} can avoid the issue until another way is found.
                        var rgxLineNumber = new Regex(@"(?:line|Zeile) (?<linenumber>[0-9]+)");
                        var matches = rgxLineNumber.Matches(message);
                        // Matches are edited from last to first, so the text inserted at one match
                        // does not shift the indexes of earlier matches.
                        foreach (Match lineNumber in matches.Cast<Match>().Reverse())
                        {
                            int numberToTranslate = 0;
                            if (int.TryParse(lineNumber.Groups["linenumber"].Value, out numberToTranslate))
                            {
                                if (numberToTranslate - errorLineOffset > 0)
                                    message = message.Remove(lineNumber.Index, lineNumber.Length).Insert(lineNumber.Index, string.Format("{0} ({1} {2} {3})", lineNumber.ToString(), LanguageResources.Line, numberToTranslate - errorLineOffset, LanguageResources.OriginalScript));
                            }
                        }
                    }

                    if (CSharpScriptEngine.UseErrorCallback && CSharpScriptEngine.ErrorHandler != null)
                    {
                        CSharpScriptEngine.ErrorHandler(string.Empty, 0, 0, message);
                    }
                    else
                    {
                        MessageBox.Show(message, string.Format("C# Script - {0}", innerEx.GetType().Name));
                    }

                    Logger.WriteLine(string.Format("Exception while invoking entry point:{0}{1}{2}", Environment.NewLine, Constants.LOGGER.WHITESPACEINDENT, message));

                }
                finally
                {
                    // Runs after failed runs too. Unless the AppDomain is kept, its context is
                    // removed after every script.
                    AppDomainContextManager.DecreaseRunningScriptCount(domainID);
                    if (!keepAppDomainLoaded)
                        AppDomainContextManager.RemoveAppDomainContext(domainID);
                }
            }
        }

        /// <summary>
        /// Unloads the script's AppDomain only while the entry point runs; the blocked Invoke call
        /// then lands in its AppDomainUnloadedException handler.
        /// </summary>
        internal void AbortExecution(uint domainID)
        {
            if (_scriptRunning)
            {
                if (AppDomainContextManager.RemoveAppDomainContext(domainID))
                    Logger.WriteLine("AppDomain unloaded early because script was aborted by parent process");
                else
                    Logger.WriteLine("Abortion of script not successful because AppDomain could not be unloaded");
            }
            else
            {
                Logger.WriteLine("No running script to abort");
            }
        }
    }

}
