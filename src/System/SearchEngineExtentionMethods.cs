/*
 * Convenience wrappers that build request objects from plain arguments and pass them to
 * ISearchIndex or ISearchContext, plus date range helpers and query variable resolution. Placing
 * the class in the System namespace makes it available wherever System is imported. Most wrappers
 * fill default values: start 0, count Int32.MaxValue, Immediately false, null query. The pattern
 * overload of RankedSearchDocuments builds its own query from text, and the multi-query
 * CountDocuments runs one count per query.
 */
using Cyriren.SearchEngine;
using Cyriren.SearchEngine.Queries;

namespace System;

public static class SearchEngineExtentionMethods 
{
	public static ISearchContext GetSearchContext( this ISearchIndex self, params Guid[] holders)
	{
		return self.GetSearchContext(holders);
	}
	
	public static Task PutDocuments<T>(this ISearchIndex self, IEnumerable<T> documents, CancellationToken cancellationToken = default )
	{
		// Cast and ToArray read the sequence once into an object array, boxing value-type
		// documents.
		return self.PutDocuments( new PutDocumentsRequest { Documents = documents.Cast<object>().ToArray() }, cancellationToken );
	}
	
	public static Task PutDocument<T>(this ISearchIndex self, T document, CancellationToken cancellationToken = default )
	{
		// A null document sends no request and returns an already completed task.
		if ( document == null )
		{
			return Task.CompletedTask;
		}
		
		return self.PutDocuments( new PutDocumentsRequest { Documents = new object [] { document } }, cancellationToken );
	}
	
	public static Task RemoveDocument(this ISearchIndex self, Guid documentId, CancellationToken cancellationToken = default )
	{
		return self.RemoveDocument( new RemoveDocumentRequest {  DocumentId = documentId }, cancellationToken );
	}

	public static Task PutDocumentsImmediately<T>(this ISearchIndex self, IEnumerable<T> documents, CancellationToken cancellationToken = default )
	{
		// Same as PutDocuments except that Immediately is set to true on the request.
		return self.PutDocuments( new PutDocumentsRequest { Immediately = true, Documents = documents.Cast<object>().ToArray() }, cancellationToken );
	}
	
	public static Task PutDocumentImmediately<T>(this ISearchIndex self, T document, CancellationToken cancellationToken = default )
	{
		if ( document == null )
		{
			return Task.CompletedTask;
		}

		return self.PutDocuments( new PutDocumentsRequest { Immediately = true, Documents = new object [] { document } }, cancellationToken );
	}
	
	public static Task RemoveDocumentImmediately(this ISearchIndex self, Guid documentId, CancellationToken cancellationToken = default )
	{
		return self.RemoveDocument( new RemoveDocumentRequest { Immediately = true, DocumentId = documentId }, cancellationToken );
	}

	public static Task PutDocuments(this ISearchIndex self, object[] documents, CancellationToken cancellationToken = default)
	{
		return self.PutDocuments( new PutDocumentsRequest { Documents = documents }, cancellationToken );
	}

	/// <summary>
	/// The array is put on the request as given, so null entries are not filtered here as they are
	/// in the single-document overloads.
	/// </summary>
	public static Task PutDocumentsImmediately(this ISearchIndex self, object[] documents, CancellationToken cancellationToken = default)
	{
		return self.PutDocuments( new PutDocumentsRequest { Immediately = true, Documents = documents }, cancellationToken );
	}
	
	public static Task Drop(this ISearchIndex self, int versionNumber, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
	{
		return self.Drop( new DropRequest { VersionNumber = versionNumber, Timeout = timeout }, cancellationToken );
	}
	
	
	public static Task<TokensEntriesList> GetTokensByName(this ISearchContext self, string tokenName, int count = 0, CancellationToken cancellationToken = default)
	{
		return self.GetTokensByName(new GetTokensByNameRequest { TokenName = tokenName, Count = count }, cancellationToken);
	}
	
	/// <summary>
	/// No cancellation token can be given through this overload, so the request is sent without
	/// one.
	/// </summary>
	public static Task<IReadOnlyList<TokensEntriesList>> GetTokensByNames(this ISearchContext self, params string[] tokensNames )
	{
		return self.GetTokensByNames(new GetTokensByNamesRequest { TokensNames = tokensNames });
	}
	
	public static Task<IReadOnlyList<TokensEntriesList>> GetTokensByNames(this ISearchContext self, 
		IEnumerable<string> tokensNames,
		int countPerTokenName = 0, 
		CancellationToken cancellationToken = default 
	) 
	{
		// A null name list becomes an empty array, so the request never carries null names.
		return self.GetTokensByNames(
			new GetTokensByNamesRequest 
			{ 
				TokensNames = tokensNames?.ToArray() ?? Array.Empty<string>(), 
				CountPerTokenName = countPerTokenName 
			}, 
			cancellationToken
		);
	}
	
	
	public static Task<IReadOnlyList<TokensEntriesList>> SearchTokens(this ISearchContext self, string pattern, params string[] tokensNames)
	{
		return self.SearchTokens( new SearchTokensRequest { Pattern = pattern, TokensNames = tokensNames } );
	}
	
	
	/// <summary>
	/// No cancellation token is passed; with the defaults every match from index 0 is requested.
	/// </summary>
	public static Task<IReadOnlyList<IDocumentEntry>> SearchDocuments(this ISearchContext self, Query query, int start = 0, int count = Int32.MaxValue, params string[] tokensNames)
	{
		return self.SearchDocuments(new SearchDocumentsRequest
		{
			SearchQuery = query,
			StartIndex = start,
			Count = count,
			TokensToReturn = tokensNames,
		});
	}
	
	
	public static Task<IReadOnlyList<IDocumentEntry>> SearchDocuments(this ISearchContext self, Func<Query.QueryableDocument, Query> buildQuery, int start = 0, int count = Int32.MaxValue, params string[] tokensNames)
	{
		return self.SearchDocuments(new SearchDocumentsRequest
		{
			SearchQuery = Query.Build( buildQuery ),
			StartIndex = start,
			Count = count,
			TokensToReturn = tokensNames,
		});
	}
	
	
	public static Task<IReadOnlyList<IDocumentEntry>> LoadAllDocuments(this ISearchContext self, CancellationToken cancellationToken = default)
	{
		// A null query and null tokens to return are sent, with the full range requested.
		return self.SearchDocuments(new SearchDocumentsRequest
		{
			SearchQuery = null,
			StartIndex = 0,
			Count = Int32.MaxValue,
			TokensToReturn = null,
		},cancellationToken);
	}
	
	
	public static Task<int> CountAllDocuments(this ISearchContext self, CancellationToken cancellationToken = default)
	{
		return self.CountDocuments( new CountDocumentsRequest { FilterQuery =  null }, cancellationToken );
	}
	
	public static Task<int> CountDocuments(this ISearchContext self, Query filterQuery, CancellationToken cancellationToken = default)
	{
		return self.CountDocuments( new CountDocumentsRequest { FilterQuery =  filterQuery }, cancellationToken );
	}
	
	public static Task<int> CountDocuments(this ISearchContext self, Func<Query.QueryableDocument, Query> buildFilterQuery, CancellationToken cancellationToken = default)
	{
		return self.CountDocuments( new CountDocumentsRequest { FilterQuery =  Query.Build( buildFilterQuery )}, cancellationToken );
	}

	public static Task<int[]> CountDocuments(this ISearchContext self, Query[] filterQueries, CancellationToken cancellationToken = default)
	{
		if ( self == null )
		{
			throw new ArgumentNullException(nameof(self));
		}
		if ( filterQueries == null )
		{
			throw new ArgumentNullException(nameof(filterQueries));
		}
		
		// All counts are started at once; Task.WhenAll keeps input order, so result[i] belongs to
		// filterQueries[i], an empty array gives an empty result, and one failed count faults the
		// whole task.
		return Task.WhenAll( filterQueries.Select( x => self.CountDocuments( new CountDocumentsRequest { FilterQuery =  x }, cancellationToken ) ).ToArray() );
	}



	/// <summary>
	/// Unlike the other wrappers this returns synchronously and takes no cancellation token.
	/// </summary>
	public static bool CheckDocument(this ISearchContext self, object document, Query query)
	{
		return self.CheckDocument( new CheckDocumentRequest
		{
			Query = query,
			Document = document,
		});
	}
	
	
	
	public static Task<IReadOnlyList<IDocumentEntry>> RankedSearchDocuments(
		this ISearchContext self, 
		Query query, 
		int start = 0, 
		int count = int.MaxValue, 
		params string[] tokensNames
	)
	{
		return self.RankedSearchDocuments( 
			new RankedSearchDocumentsRequest
			{
				SearchQuery = query,
				StartIndex = start,
				Count = count,
				TokensToReturn = tokensNames,
			} 
		);
	}
	
	
	public static Task<IReadOnlyList<IDocumentEntry>> RankedSearchDocuments(
		this ISearchContext self, 
		Func<Query.QueryableDocument, Query> buildQuery, 
		int start = 0, 
		int count = Int32.MaxValue, 
		params string[] tokensNames
	)
	{
		return self.RankedSearchDocuments( 
			new RankedSearchDocumentsRequest
			{
				SearchQuery = Query.Build( buildQuery ),
				StartIndex = start,
				Count = count,
				TokensToReturn = tokensNames,
			}
		);
	}

	
	public async static Task<IReadOnlyList<IDocumentEntry>> RankedSearchDocuments(
		this ISearchContext self, 
		string pattern, 
		string[] rankedSearchTokensNames, 
		string[] tokensNamesToReturn = null, 
		int start = 0, 
		int count = Int32.MaxValue
	)
	{
		// A blank pattern, a null token-name array, and an empty token-name array each return an
		// empty list without calling the context.
		if ( string.IsNullOrWhiteSpace(pattern) )
		{
			return new List<IDocumentEntry>();
		}

		if ( rankedSearchTokensNames == null )
		{
			return new List<IDocumentEntry>();
		}
		
		if ( rankedSearchTokensNames.Length == 0 )
		{
			return new List<IDocumentEntry>();
		}
		
		// Only single spaces separate words; tabs stay inside a word, and runs of spaces give
		// empty parts, which are skipped below.
		string[] patternParts = pattern.Split(' ');
		
		// Example: pattern "Red  Car" with names [name, tags] gives (name contains "red" | tags
		// contains "red") & (name contains "car" | tags contains "car"). Each word may match in
		// any listed token, but every word must match.
		var q = Query.Build( doc =>
		{
			Query result = null;
			
			// Words are lower-cased with the current culture before being passed to ContainsText.
			foreach ( var patternPart in patternParts.Select( x => x.ToLower() ) )
			{
				if ( patternPart == string.Empty )
				{
					continue;
				}
				
				Query queryForPart = null;
				
				foreach ( var tokenName in rankedSearchTokensNames )
				{
					// queryForPart starts as null and is combined with Query's | operator for each
					// token name.
					queryForPart = queryForPart | doc[tokenName].ContainsText(patternPart);
				}
				
				// result starts as null and is combined with Query's & operator, one per non-empty
				// word.
				result = result & queryForPart;                
			}
			
			return result;
		});
		
		return await self.RankedSearchDocuments( 
			new RankedSearchDocumentsRequest
			{
				SearchQuery = q,
				StartIndex = start,
				Count = count,
				TokensToReturn = tokensNamesToReturn,
			}
		);
	}
		
	#region Date Extentions

	public static DateTime MonthStartTime(this DateTime self)
	{
		// The time of day is dropped, and the constructor gives Kind Unspecified whatever the
		// input's Kind was.
		return new DateTime( self.Year, self.Month, 1 );
	}

	public static DateTime MonthFinishTime(this DateTime self)
	{
		// One millisecond before the next month starts, so the range is inclusive at millisecond
		// precision; month 2 of a leap year ends on day 29 at 23:59:59.999.
		return new DateTime( self.Year, self.Month, 1 ).AddMonths(1).AddMilliseconds(-1);
	}

	
	public static DateTime YearStartTime(this DateTime self)
	{
		return new DateTime( self.Year, 1, 1 );
	}

	public static DateTime YearFinishTime(this DateTime self)
	{
		// For year 9999, AddYears goes past DateTime.MaxValue and throws
		// ArgumentOutOfRangeException.
		return new DateTime( self.Year, 1, 1 ).AddYears(1).AddMilliseconds(-1);
	}


	public static DateTime QuarterStartTime(this DateTime self)
	{
		// Integer division rounds down to the quarter's first month: month 8 gives (7 / 3) * 3 + 1
		// = 7.
		var month = ((self.Month - 1) / 3) * 3 + 1;
		return new DateTime( self.Year, month, 1 );
	}

	public static DateTime QuarterFinishTime(this DateTime self)
	{
		var month = ((self.Month - 1) / 3) * 3 + 1;
		// From a start month of 7, adding 3 months and subtracting 1 ms gives the last millisecond
		// of month 9.
		return new DateTime( self.Year, month, 1 ).AddMonths(3).AddMilliseconds(-1);
	}

	
	public static DateTime DayStartTime(this DateTime self)
	{
		return new DateTime( self.Year, self.Month, self.Day );
	}

	public static DateTime DayFinishTime(this DateTime self)
	{
		return new DateTime( self.Year, self.Month, self.Day ).AddDays(1).AddMilliseconds(-1);
	}

	#endregion
	
	#region Variables Extensions
	
	public static Query ResolveVariables( this Query self, ISearchIndex index )
	{
		// A null query returns null without touching the index.
		if ( self == null )
		{
			return null;
		}
		
		// The resolver is built from the index's token definitions, so a null index with a
		// non-null query throws NullReferenceException here.
		QueryVariablesResolver resolver = new QueryVariablesResolver(index.TokenDefinitions);
		
		self.Visit(resolver);
		return resolver.Result;
	}
	
	#endregion
	
}
