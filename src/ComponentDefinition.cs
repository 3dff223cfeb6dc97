/*
 * Describes a nested part of a DOCUMENT type. Get pulls a list of COMPONENT values out of a
 * document, and token definitions written for COMPONENT are turned into definitions over DOCUMENT.
 * BuildTokenDefinitions collects this definition's own TokenDefinitions, plus those produced
 * recursively by nested ComponentDefinitions, and wraps each in a TokenDefinitionWrapper bound to
 * GetComponents. When tokens are built for a document, the wrapper first calls GetComponents,
 * which returns null when Get is null or Skip says so. It then runs the source definition on every
 * component and merges the tokens. Subclasses implement Build, which receives a builder typed for
 * DOCUMENT and COMPONENT.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyriren.SearchEngine
{
    public abstract class ComponentDefinition<DOCUMENT, COMPONENT> : IComponentDefinition<DOCUMENT>
    {
        /// <summary>
        /// The default delegate returns null, so a definition that never sets Get yields no
        /// components and therefore no tokens.
        /// </summary>
        internal Func<DOCUMENT, IList<COMPONENT>> Get { get; set; } = (DOCUMENT x) => default;
        /// <summary>
        /// Optional. When set and true for a document, GetComponents returns null before Get is
        /// ever called.
        /// </summary>
        internal Func<DOCUMENT, bool> Skip { get; set; }
        internal List<TokenDefinition<COMPONENT>> TokenDefinitions { get; } = new List<TokenDefinition<COMPONENT>>();
        /// <summary>
        /// Nested definitions over COMPONENT. Their token definitions are collected recursively by
        /// BuildTokenDefinitions and wrapped again at this level.
        /// </summary>
        internal List<IComponentDefinition<COMPONENT>> ComponentDefinitions = new List<IComponentDefinition<COMPONENT>>();
        protected ComponentDefinition()
        {
        }
        public abstract void Build(IComponentDefinitionBuilder<DOCUMENT, COMPONENT> builder);
        internal bool IsBuilded { get; set; }
        /// <summary>
        /// Each component token definition, and each of the components nested in this one, is
        /// wrapped so it reads from DOCUMENT through GetComponents.
        /// </summary>
        IList<TokenDefinition<DOCUMENT>> IComponentDefinition<DOCUMENT>.BuildTokenDefinitions()
        {
            var result = new List<TokenDefinition<DOCUMENT>>();
            // Own definitions come first, then nested ones in list order. A nested result already
            // reads from COMPONENT, so this wrap adds one more step, from DOCUMENT to COMPONENT.
            foreach(var tokenDefinition in TokenDefinitions.Concat(ComponentDefinitions.SelectMany(x => x.BuildTokenDefinitions())))
            {
                result.Add(new TokenDefinitionWrapper(tokenDefinition, GetComponents));
            }
            return result;
        }

        /// <summary>
        /// Получает значения компонентов из документа
        /// </summary>
        private IList<COMPONENT> GetComponents(DOCUMENT document)
        {
            // Each delegate is read once into a local, so its null test and its call use the same
            // instance.
            var get = Get;
            if (get == null) return null;

            var skip = Skip;
            // Skip is checked before Get, so a skipped document never has Get invoked.
            if (skip != null && skip(document)) return null;

            return get(document);
        }


        // Обертка для преобраования определения токен типа компонента в определение
        // токен типа связанного с хранимым типом содержащим компонентом.
        private class TokenDefinitionWrapper : TokenDefinition<DOCUMENT>
        {
            private readonly TokenDefinition<COMPONENT> _sourceDefinition;
            private readonly Func<DOCUMENT, IList<COMPONENT>> _getComponents;

            /// <summary>
            /// Copies the name, display name and default sorting settings from the source, so the
            /// wrapper shows the same metadata at DOCUMENT level.
            /// </summary>
            public TokenDefinitionWrapper(
                TokenDefinition<COMPONENT> sourceDefinition,
                Func<DOCUMENT, IList<COMPONENT>> getComponents) :
                base(sourceDefinition.Name)
            {
                _getComponents = getComponents;
                _sourceDefinition = sourceDefinition;
                DisplayName = sourceDefinition.DisplayName;
                DefaultSortingField = sourceDefinition.DefaultSortingField;
                DefaultSortDirection = sourceDefinition.DefaultSortDirection;
            }

            internal override IList<IToken> BuildTokens(DOCUMENT model)
            {
                var components = _getComponents(model);
                // A null or empty component list yields null, not an empty token list.
                if (components == null || components.Count == 0)
                {
                    return null;
                }
                // With a single component, the source result is returned as it is, without
                // copying.
                if (components.Count == 1)
                {
                    return _sourceDefinition.BuildTokens(components[0]);
                }
                // tokens stays null until some component yields a token. Three components yielding
                // nothing give null; components yielding 2 and 1 tokens give one list of 3, in
                // component order.
                IList<IToken> tokens = null;
                foreach (var component in components)
                {
                    var c = _sourceDefinition.BuildTokens(component);
                    if (c != null && c.Count > 0)
                    {
                        if (tokens == null)
                        {
                            tokens = new List<IToken>();
                        }
                        for (int i = 0; i < c.Count; i++)
                        {
                            tokens.Add(c[i]);
                        }
                    }
                }
                return tokens;
            }

            internal override IList<IToken> GetKnownTokens()
            {
                return _sourceDefinition.GetKnownTokens();
            }

            internal override List<IVariableDefinition> GetVariables()
            {
                // Returns a new list copied from the source's Variables on every call.
                return _sourceDefinition.Variables.ToList();
            }

            internal override ValueType GetMainValueType()
            {
                return _sourceDefinition.GetMainValueType();
            }
        }
    }
}
