using System;

namespace evrilix.CSharpScript.Utilities
{
    /// <summary>
    /// Creates a new <see cref="PropertyDefinition"/> object.
    /// </summary>
    [Serializable]
    public class PropertyDefinition
    {
        /// <summary>
        /// Gets or sets the name of the defined object variable.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The defined object property parent C# objects name.
        /// </summary>
        public string ParentObjectName { get; set; }

        /// <summary>
        /// Variable value.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// IsConst parameter of the property.
        /// </summary>
        public bool IsConst { get; set; }

        /// <summary>
        /// CreateSetter parameter of the property.
        /// </summary>
        public bool CreateSetter { get; set; }

        /// <summary>
        /// Constructs a new Definition.
        /// </summary>
        /// <param name="name">The name of the variable in the script</param>
        public PropertyDefinition(string name)
        {
            // The name is stored as given, with no check for null or empty names.
            Name = name;
            // By default a definition is not constant and gets a setter. ParentObjectName and
            // Value stay null until set.
            IsConst = false;
            CreateSetter = true;
        }
    }
}
