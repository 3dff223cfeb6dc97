/*
 * Collects token definitions for DOCUMENT through a fluent API and produces them later. Each
 * Token, MultiValueToken and TextToken overload creates a definition builder and registers a
 * deferred action that calls its BuildTokenDefinition. It returns the builder, so callers can keep
 * configuring it and later settings still take effect. Expression overloads take the token name
 * from the accessed member and compile the expression into a getter. Name overloads return type
 * builders that hold a name and display name until a value getter is supplied. The definitions are
 * produced only when GetTokenDefinitions is enumerated.
 */
using Cyriren.SearchEngine.Queries;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Cyriren.SearchEngine
{
    public class TokenDefinitionsBuilder<DOCUMENT, PARENT> :
        ITokenDefinitionsBuilder<DOCUMENT>
    {


        /// <summary>
        /// Casts this to PARENT through object. The cast throws unless the runtime object really is
        /// a PARENT, so PARENT must be the concrete builder type.
        /// </summary>
        internal PARENT Parent => (PARENT)(object)this;
        /// <summary>
        /// Deferred producers of definitions, kept in registration order.
        /// </summary>
        private readonly List<Func<TokenDefinition<DOCUMENT>>> _buildActions =
            new List<Func<TokenDefinition<DOCUMENT>>>();

        internal TokenDefinitionsBuilder() { }

        /// <summary>
        /// Определяет токен, который позволяет хранить в себе один литерал
        /// и выполнять поисковые запросы к нему.
        /// </summary>
        /// <param name="expression"></param>
        public TokenDefinitionBuilder<T, DOCUMENT, PARENT> Token<T>(Expression<Func<DOCUMENT, T>> expression)
        {
            // The name comes from the accessed member: x => x.Title gives "Title" and x => x.A.B
            // gives "B". The compiled delegate reads the value.
            string propertyName = ExtractMemberName(expression.Body);
            Func<DOCUMENT, T> getValueDelegate = expression.Compile();
            return AddAndReturn(new TokenDefinitionBuilder<T, DOCUMENT, PARENT>(propertyName, getValueDelegate, Parent));
        }

        /// <summary>
        /// Определяет токен, который позволяет хранить в себе массив литералов (например, список MIME типов
        /// содержимого документа)
        /// </summary>
        /// <param name="expression"></param>
        public TokenDefinitionBuilder<T, DOCUMENT, PARENT> MultiValueToken<T>(Expression<Func<DOCUMENT, IEnumerable<T>>> expression)
        {
            // Same builder type as Token, but constructed with a getter that returns many values.
            string name = ExtractMemberName(expression.Body);
            Func<DOCUMENT, IEnumerable<T>> getValuesDelegate = expression.Compile();
            return AddAndReturn(new TokenDefinitionBuilder<T, DOCUMENT, PARENT>(name, getValuesDelegate, Parent));
        }

        /// <summary>
        /// Определяет токен, который позволяет хранить в себе текстовые данные
        /// с возможностью последующего поиска по ним
        /// </summary>
        /// <param name="expression"></param>
        public TextTokenDefinitionBuilder<DOCUMENT, PARENT> TextToken(Expression<Func<DOCUMENT, string>> expression)
        {
            string propertyName = ExtractMemberName(expression.Body);
            Func<DOCUMENT, string> getTextDelegate = expression.Compile();
            return AddAndReturn(new TextTokenDefinitionBuilder<DOCUMENT, PARENT>(propertyName, getTextDelegate, Parent));
        }

        /// <summary>
        /// Определяет тип токена. Указывает название токена. Позволяет хранить
        /// в одной коллекции токены
        /// </summary>
        /// <param name="name"></param>
        public TokenTypeDefinitionBuilder Token(string name)
        {
            // Nothing is registered yet. Registration happens when Value, Values or a holder
            // variant is called on the returned builder.
            return new TokenTypeDefinitionBuilder(this, name);
        }

        /// <summary>
        /// Определяет тип токена как текстовый. Добавляет в одну коллекцию тестовые токены
        /// с возможностью поиска по ним
        /// </summary>
        /// <param name="name"></param>
        public TextTokenTypeDefinitionBuilder TextToken(string name)
        {
            return new TextTokenTypeDefinitionBuilder(this, name);
        }

        private T AddAndReturn<T>(T builder) where T : TokenDefinitionBuilder<DOCUMENT, PARENT>
        {
            // Stores a lambda instead of a built definition, so configuration applied to the
            // returned builder afterwards is included.
            _buildActions.Add(() => builder.BuildTokenDefinition());
            return builder;
        }

        internal void AddTokenDefinition(TokenDefinition<DOCUMENT> definition)
        {
            // An already-built definition is stored and returned as it is on every enumeration.
            _buildActions.Add(() => definition);
        }

        /// <summary>
        /// Lazy: each enumeration runs every action again, so BuildTokenDefinition is called once
        /// per enumeration, in registration order.
        /// </summary>
        internal IEnumerable<TokenDefinition<DOCUMENT>> GetTokenDefinitions()
        {
            foreach (var buildAction in _buildActions)
            {
                yield return buildAction();
            }
        }

        private static string ExtractMemberName(Expression expression)
        {
            // Accepts a member access, or a unary expression wrapping one, such as the conversion
            // added when a value-type member is returned as object. Anything else, like x => x.A +
            // 1 or a method call, throws InvalidOperationException.
            if (!(expression is MemberExpression memberExpression))
            {
                if (expression is UnaryExpression unaryExpression)
                {
                    memberExpression = unaryExpression.Operand as MemberExpression;
                }
                else
                {
                    memberExpression = null;
                }
            }
            if (memberExpression == null)
            {
                throw new InvalidOperationException("Данный тип выражения не поддерживается");
            }
            return memberExpression.Member.Name;
        }

        /// <summary>
        /// Explicit interface members forward to the public methods, which return the more specific
        /// builder types.
        /// </summary>
        ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionsBuilder<DOCUMENT>.Token<T>(Expression<Func<DOCUMENT, T>> expression)
            => Token(expression);

        ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionsBuilder<DOCUMENT>.MultiValueToken<T>(Expression<Func<DOCUMENT, IEnumerable<T>>> expression)
            => MultiValueToken(expression);

        ITextTokenDefinitionBuilder<DOCUMENT> ITokenDefinitionsBuilder<DOCUMENT>.TextToken(Expression<Func<DOCUMENT, string>> expression)
            => TextToken(expression);

        ITokenTypeDefinitionBuilder<DOCUMENT> ITokenDefinitionsBuilder<DOCUMENT>.Token(string name) => Token(name);

        ITextTokenTypeDefinitionBuilder<DOCUMENT> ITokenDefinitionsBuilder<DOCUMENT>.TextToken(string name) => TextToken(name);

        public class TokenTypeDefinitionBuilder : ITokenTypeDefinitionBuilder<DOCUMENT>
        {
            private readonly TokenDefinitionsBuilder<DOCUMENT, PARENT> _owner;
            private readonly string _name;
            private string _displayName;

            internal TokenTypeDefinitionBuilder(TokenDefinitionsBuilder<DOCUMENT, PARENT> owner, string name)
            {
                _owner = owner;
                _name = name;
            }

            /// <summary>
            /// Takes effect only for Value or Values calls made after it, because the display name
            /// is passed to the definition builder at that point.
            /// </summary>
            public TokenTypeDefinitionBuilder DisplayName(string displayName)
            {
                _displayName = displayName;
                return this;
            }

            public TokenDefinitionBuilder<T, DOCUMENT, PARENT> Value<T>(Func<DOCUMENT, T> getValueDelegate)
            {
                // Each call registers a new definition under the same name, so one type builder
                // can add several definitions that share a name.
                return _owner.AddAndReturn(new TokenDefinitionBuilder<T, DOCUMENT, PARENT>(_name, getValueDelegate, _owner.Parent).DisplayName(_displayName));
            }

            public TokenDefinitionBuilder<T, DOCUMENT, PARENT> Values<T>(Func<DOCUMENT, IEnumerable<T>> getValuesDelegate)
            {
                return _owner.AddAndReturn(new TokenDefinitionBuilder<T, DOCUMENT, PARENT>(_name, getValuesDelegate, _owner.Parent).DisplayName(_displayName));
            }

            /// <summary>
            /// The getter returns values that carry their own holder lists.
            /// </summary>
            public TokenDefinitionBuilder<T, DOCUMENT, PARENT> ValuesWithHolders<T>(Func<DOCUMENT, IEnumerable<ValueWithHolders<T>>> getValuesDelegate)
            {
                return _owner.AddAndReturn(new TokenDefinitionBuilder<T, DOCUMENT, PARENT>(_name, getValuesDelegate, _owner.Parent).DisplayName(_displayName));
            }

            public TokenDefinitionBuilder<T, DOCUMENT, PARENT> ValueWithHolders<T>(Func<DOCUMENT, ValueWithHolders<T>> getValueDelegate)
            {
                return _owner.AddAndReturn(new TokenDefinitionBuilder<T, DOCUMENT, PARENT>(_name, getValueDelegate, _owner.Parent).DisplayName(_displayName));
            }

            ITokenTypeDefinitionBuilder<DOCUMENT> ITokenTypeDefinitionBuilder<DOCUMENT>.DisplayName(string displayName) => DisplayName(displayName);

            ITokenDefinitionBuilder<T, DOCUMENT> ITokenTypeDefinitionBuilder<DOCUMENT>.Value<T>(Func<DOCUMENT, T> getValueDelegate) => Value(getValueDelegate);

            ITokenDefinitionBuilder<T, DOCUMENT> ITokenTypeDefinitionBuilder<DOCUMENT>.Values<T>(Func<DOCUMENT, IEnumerable<T>> getValuesDelegate) => Values(getValuesDelegate);

            ITokenDefinitionBuilder<T, DOCUMENT> ITokenTypeDefinitionBuilder<DOCUMENT>.ValuesWithHolders<T>(Func<DOCUMENT, IEnumerable<ValueWithHolders<T>>> getValuesDelegate) => ValuesWithHolders(getValuesDelegate);

            ITokenDefinitionBuilder<T, DOCUMENT> ITokenTypeDefinitionBuilder<DOCUMENT>.ValueWithHolders<T>(Func<DOCUMENT, ValueWithHolders<T>> getValueDelegate) => ValueWithHolders(getValueDelegate);
        }

        public class TextTokenTypeDefinitionBuilder : ITextTokenTypeDefinitionBuilder<DOCUMENT>
        {
            private readonly TokenDefinitionsBuilder<DOCUMENT, PARENT> _owner;
            private readonly string _name;
            private string _displayName;

            internal TextTokenTypeDefinitionBuilder(TokenDefinitionsBuilder<DOCUMENT, PARENT> owner, string name)
            {
                _owner = owner;
                _name = name;
            }

            public TextTokenTypeDefinitionBuilder DisplayName(string displayName)
            {
                _displayName = displayName;
                return this;
            }

            public TextTokenDefinitionBuilder<DOCUMENT, PARENT> Value(Func<DOCUMENT, string> getTextDelegate)
            {
                // Works like the token type Value, but registers a text definition builder that
                // takes a string getter.
                return _owner.AddAndReturn(new TextTokenDefinitionBuilder<DOCUMENT, PARENT>(_name, getTextDelegate, _owner.Parent).DisplayName(_displayName));
            }

            ITextTokenTypeDefinitionBuilder<DOCUMENT> ITextTokenTypeDefinitionBuilder<DOCUMENT>.DisplayName(string displayName) => DisplayName(displayName);

            ITextTokenDefinitionBuilder<DOCUMENT> ITextTokenTypeDefinitionBuilder<DOCUMENT>.Value(Func<DOCUMENT, string> getTextDelegate) => Value(getTextDelegate);
        }
    }

}
