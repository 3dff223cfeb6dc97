using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyriren.SearchEngine;
using Cyriren.SearchEngine.Queries;

namespace System;

/// <summary>
/// Методы расширения для работы с поисковым индексом и поисковым контекстом.
/// </summary>
public static class SearchEngineExtensionMethods {
	/// <summary>
	/// Возвращает поисковый контекст для указанных владельцев.
	/// </summary>
	public static ISearchContext GetSearchContext(this ISearchIndex self, params Guid[] holders) {
		// The params array goes straight to the ISearchIndex overload; with no arguments it is an
		// empty array, not null.
		return self.GetSearchContext(holders);
	}

	/// <summary>
	/// Помещает документы в индекс.
	/// </summary>
	public static Task PutDocuments<T>(this ISearchIndex self, IEnumerable<T> documents, CancellationToken cancellationToken = default) {
		// Cast<object> boxes value-type elements so any T fits the
		// object[] request; null items are passed through unchanged, unlike PutDocument.
		return self.PutDocuments(new PutDocumentsRequest { Documents = documents.Cast<object>().ToArray() }, cancellationToken);
	}

	/// <summary>
	/// Помещает документ в индекс.
	/// </summary>
	public static Task PutDocument<T>(this ISearchIndex self, T document, CancellationToken cancellationToken = default) {
		// A null document is a no-op and never reaches the index, so callers need not check first.
		if (document == null) {
			return Task.CompletedTask;
		}

		return self.PutDocuments(new PutDocumentsRequest { Documents = [document] }, cancellationToken);
	}

	/// <summary>
	/// Удаляет документ из индекса.
	/// </summary>
	public static Task RemoveDocument(this ISearchIndex self, Guid documentId, CancellationToken cancellationToken = default) {
		return self.RemoveDocument(new RemoveDocumentRequest { DocumentId = documentId }, cancellationToken);
	}

	/// <summary>
	/// Удаляет документы из индекса.
	/// </summary>
	public static Task RemoveDocuments(this ISearchIndex self, IEnumerable<Guid> documentIds, CancellationToken cancellationToken = default) {
		// ToArray enumerates the sequence once here; a null sequence throws before the index is
		// called.
		return self.RemoveDocuments(new RemoveDocumentsRequest { DocumentIds = documentIds.ToArray() }, cancellationToken);
	}

	/// <summary>
	/// Немедленно помещает документы в индекс.
	/// </summary>
	public static Task PutDocumentsImmediately<T>(this ISearchIndex self, IEnumerable<T> documents, CancellationToken cancellationToken = default) {
		return self.PutDocuments(new PutDocumentsRequest { Documents = documents.Cast<object>().ToArray(), Immediately = true }, cancellationToken);
	}

	/// <summary>
	/// Немедленно помещает документ в индекс.
	/// </summary>
	public static Task PutDocumentImmediately<T>(this ISearchIndex self, T document, CancellationToken cancellationToken = default) {
		if (document == null) {
			return Task.CompletedTask;
		}

		return self.PutDocuments(new PutDocumentsRequest { Documents = [document], Immediately = true }, cancellationToken);
	}

	/// <summary>
	/// Немедленно удаляет документ из индекса.
	/// </summary>
	public static Task RemoveDocumentImmediately(this ISearchIndex self, Guid documentId, CancellationToken cancellationToken = default) {
		return self.RemoveDocument(new RemoveDocumentRequest { DocumentId = documentId, Immediately = true }, cancellationToken);
	}

	/// <summary>
	/// Удаляет версию индекса.
	/// </summary>
	public static Task Drop(this ISearchIndex self, int versionNumber, TimeSpan? timeout = default, CancellationToken cancellationToken = default) {
		return self.Drop(new DropRequest { VersionNumber = versionNumber, Timeout = timeout }, cancellationToken);
	}

	/// <summary>
	/// Возвращает токены по имени.
	/// </summary>
	public static Task<TokensEntriesList> GetTokensByName(this ISearchContext self, string tokenName, int count = 0, CancellationToken cancellationToken = default) {
		return self.GetTokensByName(new GetTokensByNameRequest { TokenName = tokenName, Count = count }, cancellationToken);
	}

	/// <summary>
	/// Возвращает токены по именам.
	/// </summary>
	public static Task<IReadOnlyList<TokensEntriesList>> GetTokensByNames(this ISearchContext self, params string[] tokensNames) {
		// This overload passes no cancellation token and sets no per-name limit.
		return self.GetTokensByNames(new GetTokensByNamesRequest { TokensNames = tokensNames }, default);
	}

	/// <summary>
	/// Ищет токены по шаблону.
	/// </summary>
	public static Task<IReadOnlyList<TokensEntriesList>> SearchTokens(this ISearchContext self, string pattern, params string[] tokensNames) {
		return self.SearchTokens(new SearchTokensRequest { Pattern = pattern, TokensNames = tokensNames }, default);
	}

	/// <summary>
	/// Ищет документы по запросу.
	/// </summary>
	public static Task<IReadOnlyList<IDocumentEntry>> SearchDocuments(this ISearchContext self, Query query, int start = 0, int count = int.MaxValue, params string[] tokensNames) {
		// Count defaults to int.MaxValue, meaning no upper limit on the page; start is the
		// zero-based offset.
		return self.SearchDocuments(new SearchDocumentsRequest { SearchQuery = query, StartIndex = start, Count = count, TokensToReturn = tokensNames }, default);
	}

	/// <summary>
	/// Ищет документы по построенному запросу.
	/// </summary>
	public static Task<IReadOnlyList<IDocumentEntry>> SearchDocuments(this ISearchContext self, Func<Query.QueryableDocument, Query> buildQuery, int start = 0, int count = int.MaxValue, params string[] tokensNames) {
		return self.SearchDocuments(new SearchDocumentsRequest { SearchQuery = Query.Build(buildQuery), StartIndex = start, Count = count, TokensToReturn = tokensNames }, default);
	}

	/// <summary>
	/// Загружает все документы.
	/// </summary>
	public static Task<IReadOnlyList<IDocumentEntry>> LoadAllDocuments(this ISearchContext self, CancellationToken cancellationToken = default) {
		// A null query and null token list are what mark the request as "all documents, default
		// tokens".
		return self.SearchDocuments(new SearchDocumentsRequest { SearchQuery = null, StartIndex = 0, Count = int.MaxValue, TokensToReturn = null }, cancellationToken);
	}

	/// <summary>
	/// Подсчитывает все документы.
	/// </summary>
	public static Task<int> CountAllDocuments(this ISearchContext self, CancellationToken cancellationToken = default) {
		// A null filter means every document in the context is counted.
		return self.CountDocuments(new CountDocumentsRequest { FilterQuery = null }, cancellationToken);
	}

	/// <summary>
	/// Подсчитывает документы по фильтру.
	/// </summary>
	public static Task<int> CountDocuments(this ISearchContext self, Query filterQuery, CancellationToken cancellationToken = default) {
		return self.CountDocuments(new CountDocumentsRequest { FilterQuery = filterQuery }, cancellationToken);
	}

	/// <summary>
	/// Подсчитывает документы по построенному фильтру.
	/// </summary>
	public static Task<int> CountDocuments(this ISearchContext self, Func<Query.QueryableDocument, Query> buildFilterQuery, CancellationToken cancellationToken = default) {
		return self.CountDocuments(new CountDocumentsRequest { FilterQuery = Query.Build(buildFilterQuery) }, cancellationToken);
	}

	/// <summary>
	/// Подсчитывает документы по каждому из фильтров.
	/// </summary>
	public static Task<int[]> CountDocuments(this ISearchContext self, Query[] filterQueries, CancellationToken cancellationToken = default) {
		ArgumentNullException.ThrowIfNull(self);
		ArgumentNullException.ThrowIfNull(filterQueries);

		// All counts start at once and run concurrently; results come back in the same order as
		// filterQueries, and one failed count faults the whole task.
		return Task.WhenAll(filterQueries.Select(x => self.CountDocuments(new CountDocumentsRequest { FilterQuery = x }, cancellationToken)).ToArray());
	}

	/// <summary>
	/// Проверяет документ на соответствие запросу.
	/// </summary>
	public static bool CheckDocument(this ISearchContext self, object document, Query query) {
		return self.CheckDocument(new CheckDocumentRequest { Query = query, Document = document });
	}

	/// <summary>
	/// Ранжированный поиск документов по запросу.
	/// </summary>
	public static Task<IReadOnlyList<IDocumentEntry>> RankedSearchDocuments(this ISearchContext self, Query query, int start = 0, int count = int.MaxValue, params string[] tokensNames) {
		return self.RankedSearchDocuments(new RankedSearchDocumentsRequest { SearchQuery = query, StartIndex = start, Count = count, TokensToReturn = tokensNames }, default);
	}

	/// <summary>
	/// Ранжированный поиск документов по построенному запросу.
	/// </summary>
	public static Task<IReadOnlyList<IDocumentEntry>> RankedSearchDocuments(this ISearchContext self, Func<Query.QueryableDocument, Query> buildQuery, int start = 0, int count = int.MaxValue, params string[] tokensNames) {
		return self.RankedSearchDocuments(new RankedSearchDocumentsRequest { SearchQuery = Query.Build(buildQuery), StartIndex = start, Count = count, TokensToReturn = tokensNames }, default);
	}

	/// <summary>
	/// Ранжированный поиск документов по текстовому шаблону в указанных токенах.
	/// </summary>
	public static async Task<IReadOnlyList<IDocumentEntry>> RankedSearchDocuments(this ISearchContext self, string pattern, string[] rankedSearchTokensNames, string[] tokensNamesToReturn = null, int start = 0, int count = int.MaxValue) {
		// A blank pattern or no tokens to search gives an empty list without querying the index.
		if (string.IsNullOrWhiteSpace(pattern)) {
			return [];
		}

		if (rankedSearchTokensNames == null || rankedSearchTokensNames.Length == 0) {
			return [];
		}

		// Split keeps empty parts, so "a  b" yields "a", "", "b"; the empty parts are skipped
		// below.
		var patternParts = pattern.Split(' ', StringSplitOptions.None);

		var searchQuery = Query.Build(doc => {
			Query query = null;

			// Each word is lowercased; words are combined with AND, and within a word the tokens
			// with OR. For "red car" over tokens A and B: (A has "red" or B has "red") and (A has
			// "car" or B has "car").
			foreach (var part in patternParts.Select(x => x.ToLower())) {
				if (part != string.Empty) {
					Query tokensQuery = null;

					foreach (var tokenName in rankedSearchTokensNames) {
						// Starting from null relies on the Query operators treating a null side as
						// absent, so the first term becomes the query itself.
						tokensQuery |= doc[tokenName].ContainsText(part);
					}

					query &= tokensQuery;
				}
			}

			// A pattern of only spaces passes the whitespace check above, so this is never null in
			// practice.
			return query;
		});

		return await self.RankedSearchDocuments(new RankedSearchDocumentsRequest { SearchQuery = searchQuery, StartIndex = start, Count = count, TokensToReturn = tokensNamesToReturn }, default);
	}

	/// <summary>
	/// Возвращает токены по именам с ограничением количества на каждое имя.
	/// </summary>
	public static Task<IReadOnlyList<TokensEntriesList>> GetTokensByNames(this ISearchContext self, IEnumerable<string> tokensNames, int countPerTokenName = 0, CancellationToken cancellationToken = default) {
		// A null name list is sent as an empty array; countPerTokenName 0 is the default limit
		// value.
		return self.GetTokensByNames(new GetTokensByNamesRequest {
			TokensNames = tokensNames?.ToArray() ?? [],
			CountPerTokenName = countPerTokenName,
		}, cancellationToken);
	}

	/// <summary>
	/// Помещает документы в индекс.
	/// </summary>
	public static Task PutDocuments(this ISearchIndex self, object[] documents, CancellationToken cancellationToken = default) {
		return self.PutDocuments(new PutDocumentsRequest { Documents = documents }, cancellationToken);
	}

	/// <summary>
	/// Немедленно помещает документы в индекс.
	/// </summary>
	public static Task PutDocumentsImmediately(this ISearchIndex self, object[] documents, CancellationToken cancellationToken = default) {
		return self.PutDocuments(new PutDocumentsRequest { Documents = documents, Immediately = true }, cancellationToken);
	}

	/// <summary>
	/// Начало месяца.
	/// </summary>
	public static DateTime MonthStartTime(this DateTime self) {
		return new DateTime(self.Year, self.Month, 1);
	}

	/// <summary>
	/// Конец месяца.
	/// </summary>
	public static DateTime MonthFinishTime(this DateTime self) {
		var start = new DateTime(self.Year, self.Month, 1);
		start = start.AddMonths(1);
		// One millisecond before the next month's start, e.g. 15 Feb 2024 gives 29 Feb 2024
		// 23:59:59.999; ticks below a millisecond are not covered.
		return start.AddMilliseconds(-1);
	}

	/// <summary>
	/// Начало года.
	/// </summary>
	public static DateTime YearStartTime(this DateTime self) {
		return new DateTime(self.Year, 1, 1);
	}

	/// <summary>
	/// Конец года.
	/// </summary>
	public static DateTime YearFinishTime(this DateTime self) {
		var start = new DateTime(self.Year, 1, 1);
		start = start.AddYears(1);
		return start.AddMilliseconds(-1);
	}

	/// <summary>
	/// Начало квартала.
	/// </summary>
	public static DateTime QuarterStartTime(this DateTime self) {
		// Integer division maps months to quarter starts: 1-3 to 1, 4-6 to 4, 7-9 to 7, 10-12 to
		// 10; e.g. month 8 gives (7/3)*3+1 = 7.
		var month = (self.Month - 1) / 3 * 3 + 1;
		return new DateTime(self.Year, month, 1);
	}

	/// <summary>
	/// Конец квартала.
	/// </summary>
	public static DateTime QuarterFinishTime(this DateTime self) {
		var month = (self.Month - 1) / 3 * 3 + 1;
		var start = new DateTime(self.Year, month, 1);
		start = start.AddMonths(3);
		return start.AddMilliseconds(-1);
	}

	/// <summary>
	/// Начало дня.
	/// </summary>
	public static DateTime DayStartTime(this DateTime self) {
		// The result has DateTimeKind.Unspecified whatever the input kind was.
		return new DateTime(self.Year, self.Month, self.Day);
	}

	/// <summary>
	/// Конец дня.
	/// </summary>
	public static DateTime DayFinishTime(this DateTime self) {
		var start = new DateTime(self.Year, self.Month, self.Day);
		start = start.AddDays(1);
		return start.AddMilliseconds(-1);
	}

	/// <summary>
	/// Подставляет значения переменных в запрос.
	/// </summary>
	public static Query ResolveVariables(this Query self, ISearchIndex index) {
		// A null query stays null, so an empty filter still means "no filter".
		if (self == null) {
			return null;
		}

		var resolver = new QueryVariablesResolver(index.TokenDefinitions);
		self.Visit(resolver);
		return resolver.Result;
	}
}
