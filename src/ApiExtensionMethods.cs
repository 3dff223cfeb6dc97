/*
 * Converts internal token data into API shapes: a full Api.Token or a TokenPatch, which copy the
 * same values and terms under different property names. Both share ConvertHolders, which removes
 * the public holder from the holder list they return. TokenInfo records are grouped by token name
 * into entry lists.
 */
using System.Linq;
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine;

internal static class ApiExtensionMethods {
	public static Api.Token ToApi(this IToken self) {
		return new Api.Token {
			TokenName = self.Name,
			ValueId = self.ValueId,
			Holders = ConvertHolders(self.Holders),
			GuidValue = self.GuidValue,
			DateTimeValue = self.DateTimeValue,
			DecimalValue = self.DecimalValue,
			NumberValue = self.NumberValue,
			StringValue = self.StringValue,
			TextValue = self.TextValue,
			Terms = self.Terms?.Select(x => new Api.Term { Value = x.Value, SplitRule = x.SplitRule }).ToArray(),
		};
	}

	public static TokenPatch ToApiTokenPatch(this IToken self) {
		return new TokenPatch {
			Name = self.Name,
			ValueId = self.ValueId,
			Holders = ConvertHolders(self.Holders),
			Guid = self.GuidValue,
			DateTime = self.DateTimeValue,
			Decimal = self.DecimalValue,
			Number = self.NumberValue,
			String = self.StringValue,
			Text = self.TextValue,
			Terms = self.Terms?.Select(x => new Api.Term { Value = x.Value, SplitRule = x.SplitRule }).ToArray(),
		};
	}

	/// <summary>
	/// One shared empty array is returned for both null and public-only holders, so callers should
	/// not write into it.
	/// </summary>
	static readonly Guid[] _emptyHoldersArray = [];

	private static Guid[] ConvertHolders(HoldersList holders) {
		if (holders == null) {
			return _emptyHoldersArray;
		}

		else if (holders.Count == 1 && holders.First() == SearchEngine.PublicHolder) {
			return _emptyHoldersArray;
		}

		else {
			return holders.Where(x => x != SearchEngine.PublicHolder).ToArray();
		}
	}

	/// <summary>
	/// A null sequence is treated as empty and gives an empty result.
	/// </summary>
	public static List<TokensEntriesList> ToTokensEntriesList(this IEnumerable<TokenInfo> self, TokenDefinitionList tokenDefinitions) {
		self ??= [];

		List<TokensEntriesList> result = [];
		Dictionary<string, List<ITokenEntry>> collections = [];

		foreach (var entry in self) {
			// The new list is stored both in result and in the dictionary, so entries added later
			// through the dictionary show up in the returned groups.
			var collection = collections.GetOrAdd(entry.TokenName, x => {
				var list = new List<ITokenEntry>();
				result.Add(new TokensEntriesList(list, tokenDefinitions[x]));
				return list;
			});

			collection.Add(new TokenEntry(entry));
		}

		return result;
	}
}
