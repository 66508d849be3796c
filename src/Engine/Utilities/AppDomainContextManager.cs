using evrilix.CSharpScript.Engine;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace evrilix.CSharpScript.Utilities
{
    /// <summary>
    /// The <see cref="AppDomainContextManager"/> manages all open <see cref="AppDomain"/> objects and <see cref="AppDomainContext"/> objects.
    /// </summary>
    internal sealed class AppDomainContextManager
    {
        #region Private Members

        /// <summary>
        /// _appDomainAddLock serializes creation, and _appDomainLock covers reading a context's
        /// base directory and unloading it. The other two locks guard the run counts and the
        /// persistent set, which is a plain HashSet and must be touched only under
        /// _persistentAppDomainLock.
        /// </summary>
        private static object _appDomainLock = new object();
        private static object _appDomainAddLock = new object();
        private static object _runningScriptCountLock = new object();
        private static object _persistentAppDomainLock = new object();

        /// <summary>
        /// An ID listed in _persistentAppDomains is refused by RemoveAppDomainContext, so its
        /// context outlives directory mismatches until the mark is dropped.
        /// </summary>
        private static ConcurrentDictionary<uint, AppDomainContext> _openAppDomains = new ConcurrentDictionary<uint, AppDomainContext>();
        private static ConcurrentDictionary<uint, uint> _appDomainRunCount = new ConcurrentDictionary<uint, uint>();
        private static ISet<uint> _persistentAppDomains = new HashSet<uint>();

        #endregion

        #region Methods

        /// <summary>
        /// Gets the <see cref="AppDomainContext"/> for the specified <paramref name="domainID"/>.
        /// </summary>
        /// <param name="domainID">The ID of the domain to get the context for.</param>
        /// <param name="assemblyBaseDirectory">The base directory which the <see cref="AppDomain"/> uses,
        /// if no directory is given, this defaults to the <see cref="Cache.CacheFileLocation"/> of the executing <see cref="AppDomain"/>.</param>
        /// <returns>A valid <see cref="AppDomainContext"/> object.</returns>
        public static AppDomainContext GetAppDomainContext(uint domainID, string assemblyBaseDirectory = null)
        {
            // Starts the recursion counter at 1; a call that reaches depth 11 returns null.
            return GetAppDomainContext(domainID, 1, assemblyBaseDirectory);
        }

        /// <summary>
        /// Creates a <see cref="AppDomainContext"/> for the specified <paramref name="domainID"/>.
        /// </summary>
        /// <param name="domainID">The unique domain ID to create the <see cref="AppDomainContext"/> for.</param>
        /// <param name="assemblyBaseDirectory">The base directory for the <see cref="AppDomain"/>, if no directory is given, this defaults to the <see cref="Cache.CacheFileLocation"/> of the executing <see cref="AppDomain"/>.</param>
        internal static void CreateAppDomainContext(uint domainID, string assemblyBaseDirectory)
        {
            CreateAppDomainContext(domainID, null, assemblyBaseDirectory);
        }

        /// <summary>
        /// Creates a <see cref="AppDomainContext"/> for the specified <paramref name="domainID"/>.
        /// </summary>
        /// <param name="domainID">The unique domain ID to create the <see cref="AppDomainContext"/> for.</param>
        /// <param name="mre">A <see cref="ManualResetEvent"/> that should be set after the creation of the <see cref="AppDomainContext"/>.</param>
        /// <param name="assemblyBaseDirectory">The base directory for the <see cref="AppDomain"/>, if no directory is given, this defaults to the <see cref="Cache.CacheFileLocation"/> of the executing <see cref="AppDomain"/>.</param>
        private static void CreateAppDomainContext(uint domainID, ManualResetEvent mre, string assemblyBaseDirectory)
        {
            // Unlocked fast check. A second check under _appDomainAddLock follows because two
            // callers can both pass this one.
            if (!_openAppDomains.ContainsKey(domainID))
            {
                // Creation runs on a task, so this method returns before the context exists. Only
                // callers that pass mre can wait for it.
                Task.Factory.StartNew(() =>
                {
                    lock (_appDomainAddLock)
                    {
                        if (!_openAppDomains.ContainsKey(domainID))
                        {
                            AppDomainContext domainContext = null;

                            try
                            {
                                domainContext = new AppDomainContext(assemblyBaseDirectory);

                                // Add the created context to the list of open AppDomains
                                if (!_openAppDomains.TryAdd(domainID, domainContext))
                                {
                                    Logger.WriteLine($"Could not add AppDomainContext with ID '{domainID}'");
                                    // Thrown only to reach the catch below, which unloads the new
                                    // AppDomain and logs; the exception never leaves the task.
                                    throw new InvalidOperationException("AppDomainContext without reference must not exist");
                                }

                                Logger.WriteLine($"AppDomainContext with ID '{domainID}' created");
                            }
                            catch (Exception ex)
                            {
                                // domainContext is still null when the AppDomainContext
                                // constructor threw, so there is nothing to unload.
                                if (domainContext != null)
                                {
                                    // Unload the AppDomain if an exception occured
                                    AppDomain.Unload(domainContext.AppDomainInstance);
                                }

                                // Clean up the failed entry in the _appDomains list
                                _openAppDomains.TryRemove(domainID, out domainContext);

                                Logger.WriteLine($"Exception while creating AppDomainContext:{Environment.NewLine}{Constants.LOGGER.WHITESPACEINDENT}{ex.ToString()}");
                            }
                        }

                        // Signal that the AppDomain was created
                        if (mre != null)
                        {
                            // Set on every path inside the task, including failure and an already
                            // existing ID, so a waiting GetAppDomainContext wakes before its
                            // timeout.
                            mre.Set();
                        }
                    }
                });

                // When the ID already exists, mre is never set. A caller that raced here waits the
                // full timeout and then finds the existing context.
                return;
            }

            Logger.WriteLine($"AppDomainContext with ID '{domainID}' already exists");
        }

        /// <summary>
        /// Gets the <see cref="AppDomainContext"/> for the specified <paramref name="domainID"/>.
        /// </summary>
        /// <param name="domainID">The ID of the context to get.</param>
        /// <returns>A valid <see cref="AppDomainContext"/> object.</returns>
        private static AppDomainContext GetAppDomainContext(uint domainID, int recursionDepth, string assemblyBaseDirectory)
        {
            // Used to recursively call GetAppDomainContext if the Exception occured in the inner AppDomain
            if (recursionDepth > 10)
            {
                // Ten rebuilds in a row still ended in a removal; give up with null.
                Logger.WriteLine($"Recursion depth too high");
                return null;
            }

            if (!_openAppDomains.ContainsKey(domainID))
            {
                // If the first AppDomain in this domainID combination has not run yet
                // or the AppDomain for that combination has been deleted
                // wait until AppDomain is set up
                ManualResetEvent mre = new ManualResetEvent(false);
                // WaitOne gives up after 5000 ms and its result is ignored. The lookup below
                // decides whether a context came into being.
                CreateAppDomainContext(domainID, mre, assemblyBaseDirectory);

                // if one thread arrives here it must wait until contextDomain is != null
                mre.WaitOne(5000);
            }

            AppDomainContext appDomainContext = null;

            // Null here covers both a creation timeout and a failed creation.
            if (!_openAppDomains.TryGetValue(domainID, out appDomainContext) || appDomainContext == null)
            {
                Logger.WriteLine($"Could not get AppDomainContext with ID {domainID}");
                return null;
            }

            // A context built for a different base directory, including a null argument against a
            // set one, is rebuilt with the requested directory. If removal is refused (persistent
            // ID) or unloading fails, the existing context is returned despite the mismatch.
            if (appDomainContext.DomainApplicationBase != assemblyBaseDirectory && RemoveAppDomainContext(domainID))
            {
                appDomainContext = GetAppDomainContext(domainID, recursionDepth + 1, assemblyBaseDirectory);
            }

            Logger.WriteLine($"AppDomainContext retrieved");
            return appDomainContext;
        }

        /// <summary>
        /// Resets the <see cref="AppDomainContext"/> for the specified <paramref name="domainID"/>.
        /// </summary>
        /// <param name="domainID">The ID of the domain to reset.</param>
        internal static void ResetAppDomainContext(uint domainID)
        {
            Logger.WriteLine($"Resetting AppDomainContext");
            // The base directory is read first so the recreated domain keeps it; for an unknown ID
            // it stays null.
            string assemblyBaseDirectory = null;
            lock (_appDomainLock)
            {
                if (_openAppDomains.TryGetValue(domainID, out AppDomainContext appDomainContext))
                {
                    assemblyBaseDirectory = appDomainContext.DomainApplicationBase;
                }
            }

            // A kept AppDomain stays loaded only until the next reset
            lock (_persistentAppDomainLock)
            {
                // This has to happen before the removal, because RemoveAppDomainContext refuses
                // persistent IDs.
                _persistentAppDomains.Remove(domainID);
            }

            if (RemoveAppDomainContext(domainID))
            {
                // Recreated without waiting; the new context appears once the background task
                // finishes.
                CreateAppDomainContext(domainID, assemblyBaseDirectory);
                return;
            }

            Logger.WriteLine($"AppDomain could not be reset");
        }

        /// <summary>
        /// Removes the <see cref="AppDomainContext"/> for the specified <paramref name="domainID"/>.
        /// </summary>
        /// <param name="domainID">The ID of the context to remove.</param>
        /// <returns><c>True</c> if the context was removed successfully, <c>False</c> otherwise.</returns>
        internal static bool RemoveAppDomainContext(uint domainID)
        {
            // Persistent IDs are never removed here. ResetAppDomainContext and
            // UnloadFinishedPersistentAppDomains drop the mark first.
            lock (_persistentAppDomainLock)
            {
                if (_persistentAppDomains.Contains(domainID))
                {
                    Logger.WriteLine($"Context of persistent AppDomain with ID {domainID} can not be removed");
                    return false;
                }
            }

            // The entry leaves the dictionary before the unload. If AppDomain.Unload throws, the
            // ID is gone anyway, false is returned, and the next GetAppDomainContext creates a
            // fresh context.
            bool isRemoved = false;

            // Remove this domain from the collection of open domains
            if (!_openAppDomains.TryRemove(domainID, out AppDomainContext domainContext))
            {
                Logger.WriteLine($"Could not remove AppDomainContext with ID {domainID}");
                return isRemoved;
            }

            // In any case unload the AppDomain
            lock (_appDomainLock)
            {
                try
                {
                    AppDomain.Unload(domainContext.AppDomainInstance);
                    Logger.WriteLine("AppDomain unloaded");
                    isRemoved = true;
                }
                catch (Exception ex)
                {
                    Logger.WriteLine($"Exception while unloading appdomain:{Environment.NewLine}{Constants.LOGGER.WHITESPACEINDENT}{ex.ToString()}");
                }
            }

            return isRemoved;
        }

        /// <summary>
        /// Increases the pending script count for the specified <paramref name="domainID"/>.
        /// Call this whenever a new script runs in the appropriate <see cref="AppDomain"/>
        /// </summary>
        /// <param name="domainID">The ID of the AppDomain to increase the pending script count for.</param>
        internal static void IncreaseRunningScriptCount(uint domainID)
        {
            lock (_runningScriptCountLock)
            {
                // GetOrAdd and TryUpdate are separate steps. The lock keeps increments and
                // decrements from interleaving between them, so TryUpdate sees the value just
                // read.
                uint count = _appDomainRunCount.GetOrAdd(domainID, 0);
                _appDomainRunCount.TryUpdate(domainID, count + 1, count);
            }
        }

        /// <summary>
        /// Decreases the pending script count for the specified <paramref name="domainID"/>.
        /// Call this whenever a script has finished in the appropriate <see cref="AppDomain"/>
        /// </summary>
        /// <param name="domainID">The ID of the AppDomain to decrease the pending script count for.</param>
        internal static void DecreaseRunningScriptCount(uint domainID)
        {
            lock (_runningScriptCountLock)
            {
                // Decreasing an ID that is at 0 wraps the uint to 4294967295 in an unchecked
                // context. After that, UnloadFinishedPersistentAppDomains treats the domain as
                // busy.
                uint count = _appDomainRunCount.GetOrAdd(domainID, 0);
                _appDomainRunCount.TryUpdate(domainID, count - 1, count);
            }
        }

        /// <summary>
        /// Sets the specified <paramref name="domainID"/> as an ID of a persistent <see cref="AppDomain"/>.
        /// </summary>
        /// <param name="domainID">The unique domain ID of the persistent <see cref="AppDomain"/>.</param>
        internal static void SetAppDomainPersistent(uint domainID)
        {
            lock (_persistentAppDomainLock)
            {
                // Adding an ID twice has no effect; a single reset or unload clears the mark.
                _persistentAppDomains.Add(domainID);
            }
        }

        /// <summary>
        /// Unloads persistent <see cref="AppDomain"/> objects that are idle.
        /// Call this whenever a persistent <see cref="AppDomain"/> has finished running.
        /// </summary>
        internal static void UnloadFinishedPersistentAppDomains()
        {
            lock (_persistentAppDomainLock)
            {
                ISet<uint> domainIDsToKeep = new HashSet<uint>();
                // Iterates over a copy because the set is modified inside the loop.
                foreach (uint domainID in new List<uint>(_persistentAppDomains))
                {
                    // An ID with no recorded run count is kept, as is one with scripts still
                    // running.
                    if (!_appDomainRunCount.TryGetValue(domainID, out uint count) || count > 0)
                    {
                        domainIDsToKeep.Add(domainID);
                        continue;
                    }

                    // The mark is dropped before removal because RemoveAppDomainContext refuses
                    // persistent IDs. If removal fails, the ID goes back through domainIDsToKeep.
                    _persistentAppDomains.Remove(domainID);
                    // Monitor locks are reentrant, so RemoveAppDomainContext can take
                    // _persistentAppDomainLock again on this thread.
                    if (!RemoveAppDomainContext(domainID))
                    {
                        domainIDsToKeep.Add(domainID);
                    }
                }

                _persistentAppDomains = domainIDsToKeep;
            }
        }

        #endregion
    }
}
