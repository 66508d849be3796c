using System;

namespace evrilix.CSharpScript.Utilities
{
    /// <summary>
    /// Creates a new <see cref="HostObjectDefinition"/> object.
    /// </summary>
    [Serializable]
    public class HostObjectDefinition
    {
        /// <summary>
        /// The unique ID of the process that created the object.
        /// </summary>
        public uint ProcessID { get; set; }

        /// <summary>
        /// The name of the object inside the script (script symbol).
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The underlying object.
        /// </summary>
        public object DispatchObject { get; set; }

        /// <summary>
        /// Constructs a new Definition.
        /// </summary>
        /// <param name="name">The name of the variable in the script</param>
        public HostObjectDefinition(string name)
        {
            // Serializable, so the definition is copied by value across AppDomain boundaries, and
            // DispatchObject must then be serializable or marshal by reference. ProcessID stays 0
            // until assigned.
            Name = name;
            DispatchObject = null;
            ProcessID = 0;
        }
    }
}
