using System;

namespace evrilix.CSharpScript.Utilities
{
    /// <summary>
    /// Creates a new <see cref="MethodDefinition"/> object.
    /// </summary>
    [Serializable]
    public class MethodDefinition
    {
        /// <summary>
        /// The name of the defined C# object method.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The object method parent C# objects name.
        /// </summary>
        public string ParentObjectName { get; set; }

        /// <summary>
        /// Constructs a new Definition.
        /// </summary>
        /// <param name="name">The name of the variable in the script</param>
        public MethodDefinition(string name)
        {
            // Serializable, so it crosses AppDomain boundaries by value. ParentObjectName stays
            // null until assigned.
            Name = name;
        }
    }
}
