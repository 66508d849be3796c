using System;
using System.Reflection;

namespace evrilix.CSharpScript.Utilities
{
    /// <summary>
    /// This class is used to instantiate <see cref="ICSharpDomainProxy"/> instances in a new <see cref="AppDomain"/>.
    /// </summary>
    public class AppDomainProxyFactory : MarshalByRefObject
    {
        #region Private Members

        // Flags that define the type creation and search behavior
        private const BindingFlags _BindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.CreateInstance;

        #endregion


        #region Methods
        /// <summary>
        /// Method for creating an instance of a type that is derived from <see cref="ICSharpDomainProxy"/>
        /// in a new <see cref="AppDomain"/>.
        /// </summary>
        /// <param name="assemblyFile">The assembly that contains the class to be instantiated.</param>
        /// <param name="typeName">The type name of the class to be instantiated. (Needs to be derived from <see cref="ICSharpDomainProxy"/>).</param>
        /// <returns>A new instance of a class that is derived from <see cref="ICSharpDomainProxy"/>.</returns>
        public ICSharpDomainProxy CreateInvokeProxy(string assemblyFile, string typeName)
        {
            // Loads the assembly file into the AppDomain this factory lives in and calls a public
            // parameterless instance constructor. A missing file or type throws. The result is
            // null if the type does not implement ICSharpDomainProxy.
            return Activator.CreateInstanceFrom(assemblyFile, typeName, false, _BindingFlags, null, null, null, null).Unwrap() as ICSharpDomainProxy;
        }

        /// <summary>
        /// Method for creating an instance of a type that is derived from <see cref="ICSharpDomainFieldInitializerProxy"/>
        /// in a new <see cref="AppDomain"/>.
        /// </summary>
        /// <param name="assemblyFile">The assembly that contains the class to be instantiated.</param>
        /// <param name="typeName">The type name of the class to be instantiated. (Needs to be derived from <see cref="ICSharpDomainFieldInitializerProxy"/>).</param>
        /// <returns>A new instance of a class that is derived from <see cref="ICSharpDomainFieldInitializerProxy"/>.</returns>
        public ICSharpDomainFieldInitializerProxy CreateFieldInitializerProxy(string assemblyFile, string typeName)
        {
            // Same as CreateInvokeProxy; the result is null when the type does not implement
            // ICSharpDomainFieldInitializerProxy.
            return Activator.CreateInstanceFrom(assemblyFile, typeName, false, _BindingFlags, null, null, null, null).Unwrap() as ICSharpDomainFieldInitializerProxy;
        }

        /// <summary>
        /// HACK - Fix for not disposing this class unexpectedly
        /// </summary>
        /// <see href="https://stackoverflow.com/questions/9087023/marshalbyrefobject-that-is-not-getting-disposed-ever"/>
        public override object InitializeLifetimeService()
        {
            // A null lease never expires, so a proxy held in another AppDomain keeps working after
            // long idle periods instead of failing when the default remoting lease runs out.
            return null;
        }
        #endregion
    }
}
