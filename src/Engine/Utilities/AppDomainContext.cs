using evrilix.CSharpScript.Engine;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace evrilix.CSharpScript.Utilities
{
    /// <summary>
    /// The <see cref="AppDomainContext"/> class provides an <see cref="AppDomain"/>, its <see cref="AppDomainProxyFactory"/>
    /// and the location of the <see cref="AppDomain"/>.
    /// </summary>
    internal sealed class AppDomainContext
    {
        #region Instance Properties

        /// <summary>
        /// Gets a <see cref="string"/> representing the directory in which to look for modules and files.
        /// </summary>
        public string DomainApplicationBase { get; private set; }

        /// <summary>
        /// Gets the <see cref="AppDomain"/> instance referenced by this <see cref="AppDomainContext"/> instance.
        /// </summary>
        public AppDomain AppDomainInstance { get; private set; }

        /// <summary>
        /// Gets the <see cref="Factory"/> instance for this <see cref="AppDomainContext"/> instance.
        /// </summary>
        public AppDomainProxyFactory Factory { get; private set; }

        /// <summary>
        /// Gets the <see cref="FieldInitializerProxyCollection"/> instance referenced by this <see cref="AppDomainContext"/> instance.
        /// </summary>
        public ConcurrentDictionary<string, ICSharpDomainFieldInitializerProxy> FieldInitializerProxyCollection { get; private set; }

        /// <summary>
        /// Gets the <see cref="AppDomainProxyCollection"/> instance referenced by this <see cref="AppDomainContext"/> instance.
        /// </summary>
        public ConcurrentDictionary<string, ICSharpDomainProxy> AppDomainProxyCollection { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AppDomainContext"/> class with the specified <paramref name="assemblyBaseDirectory"/>.
        /// </summary>
        /// <param name="assemblyBaseDirectory">The base directory of the <see cref="AppDomain"/>.</param>
        public AppDomainContext(string assemblyBaseDirectory)
        {
            Initialize(assemblyBaseDirectory);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Initializes a new <see cref="AppDomain"/> instance
        /// Cache files are loaded from the specified <paramref name="assemblyBaseDirectory"/> or a location provided by a <see cref="Cache.CacheFileLocation"/> instance.
        /// </summary>
        /// <param name="assemblyBaseDirectory">The base directory of the <see cref="AppDomain"/>.</param>
        private void Initialize(string assemblyBaseDirectory)
        {
            // Initialize Dictionaries
            this.FieldInitializerProxyCollection = new ConcurrentDictionary<string, ICSharpDomainFieldInitializerProxy>();
            this.AppDomainProxyCollection = new ConcurrentDictionary<string, ICSharpDomainProxy>();

            Logger.WriteLine("Creating AppDomain");

            AppDomainSetup appDomainSetup = new AppDomainSetup();

            // Wait for all threads to finish updating the Cache
            Cache.CacheFileLocationSetAtLeastOnce.WaitOne(5000);
            // A null directory falls back to the cache location, so the domain's base is then
            // wherever the cache currently points.
            appDomainSetup.ApplicationBase = assemblyBaseDirectory ?? Cache.CacheFileLocation;

            // Do not cache anything from other AppDomains, since old but updated
            // versions would be grabbed that are no longer present in the ApplicationBase
            appDomainSetup.ShadowCopyFiles = "true";
            // Shadow copying the base directory lets the domain load copies of its assemblies, so
            // the files there can be replaced while the domain is running.
            appDomainSetup.ShadowCopyDirectories = appDomainSetup.ApplicationBase;

            // Assemblies named by a remote code base are not downloaded into this domain.
            appDomainSetup.DisallowCodeDownload = true;

            // This records the resolved base, which may be the cache location rather than the
            // argument passed in.
            DomainApplicationBase = appDomainSetup.ApplicationBase;

            // With null evidence, the new domain takes the evidence of the current domain.
            this.AppDomainInstance = AppDomain.CreateDomain(
                "CSharpScriptAppDomain",
                null,
                appDomainSetup
            );

            // Copy failures and factory creation failures both leave through the catch, so a
            // context is never returned without a factory.
            try
            {
                // The factory type lives in the engine assembly, so both base assemblies must be
                // copied before the factory can be created.
                if (HelperMethods.CopyAssembliesToDirectory(new List<string> { Constants.MISC.ENGINEMODULENAME + ".dll", Constants.MISC.INTERFACEMODULENAME + ".dll" }, Cache.CacheFileLocation))
                {
                    Logger.WriteLine("Creating instance of AppDomainProxyFactory");
                    //Create the AppDomainProxyFactory in the created AppDomain
                    this.Factory = (AppDomainProxyFactory)AppDomainInstance.CreateInstanceAndUnwrap(
                        Constants.MISC.ENGINEMODULENAME,
                        "evrilix.CSharpScript.Utilities.AppDomainProxyFactory"
                    );
                }
                else
                {
                    Logger.WriteLine("Could not copy base assemblies to temp dir, AppDomainProxyFactory can not be created");
                    // This throw is inside the try, so the catch below still unloads the new
                    // domain before the exception reaches the caller.
                    throw new InvalidOperationException("AppDomainContext without AppDomainProxyFactory must not exist");
                }
            }
            catch
            {
                // The AppDomain of a context that could not be created is not left behind
                AppDomain.Unload(AppDomainInstance);
                throw;
            }
        }
        #endregion
    }
}
