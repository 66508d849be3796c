/*
 * Groups four lists of script definitions and values; [Serializable] lets it be copied by value
 * across AppDomain boundaries.
 */
using System;
using System.Collections.Generic;

namespace evrilix.CSharpScript.Utilities
{
    /// <summary>
    /// Container for compiler generated script objects.
    /// </summary>
    [Serializable]
    public class ScriptObjectsContainer
    {
        #region Properties
        /// <summary>
        /// A list of pairs, unlike a dictionary, keeps insertion order and allows duplicate names.
        /// </summary>
        internal List<KeyValuePair<string, object>> FieldValues = new List<KeyValuePair<string, object>>();
        internal List<PropertyDefinition> Properties = new List<PropertyDefinition>();
        internal List<MethodDefinition> Methods = new List<MethodDefinition>();
        /// <summary>
        /// Each list starts empty rather than null.
        /// </summary>
        internal List<HostObjectDefinition> HostObjects = new List<HostObjectDefinition>();
        #endregion
    }
}
