/*
 * Read-only list of variable definitions that can also be searched by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Cyriren.SearchEngine
{
    public class VariableDefinitionList : IReadOnlyList<IVariableDefinition>
    {
        private readonly IList<IVariableDefinition> _variableDefinitions;

        public VariableDefinitionList(IList<IVariableDefinition> variableDefinitions)
        {
            // A null argument yields an empty list; otherwise the caller's list is kept by
            // reference.
            _variableDefinitions = variableDefinitions ?? new List<IVariableDefinition>();
        }

        /// <summary>
        /// Linear search ignoring case under the invariant culture that returns the first match, or
        /// null when none matches; QueryVariablesResolver turns that null into an exception.
        /// </summary>
        public IVariableDefinition this[string name] { get { return _variableDefinitions.FirstOrDefault(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)); } }
        public IVariableDefinition this[int index] { get { return _variableDefinitions[index]; } }

        public int Count => _variableDefinitions.Count;

        public IEnumerator<IVariableDefinition> GetEnumerator()
        {
            return _variableDefinitions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _variableDefinitions.GetEnumerator();
        }
    }
}
