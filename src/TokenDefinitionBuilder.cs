/*
 * Abstract base for token builders: it stores the token name and the parent. X and X_token return
 * the same parent. The implicit conversion calls BuildTokenDefinition again on every conversion.
 */
namespace Cyriren.SearchEngine
{
	public abstract class TokenDefinitionBuilder<DOCUMENT, PARENT> : ITokenDefinitionBuilder<DOCUMENT>
	{
		public PARENT X { get; }
        public PARENT X_token => X;

		protected string Name { get; }


		internal TokenDefinitionBuilder(string name, PARENT parent)
		{
			Name = name;
			X = parent;
		}
		TokenDefinition<DOCUMENT> ITokenDefinitionBuilder<DOCUMENT>.BuildTokenDefinition()
		{
			return BuildTokenDefinition();
		}

		internal abstract TokenDefinition<DOCUMENT> BuildTokenDefinition();
		public static implicit operator TokenDefinition<DOCUMENT>(TokenDefinitionBuilder<DOCUMENT, PARENT> builder)
		{
			return builder.BuildTokenDefinition();
		}
	}
}
