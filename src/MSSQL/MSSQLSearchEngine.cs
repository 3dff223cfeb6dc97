/*
 * Implements the search engine on SQL Server, with every operation carried out by stored
 * procedures in the SearchEngine schema. UpdateSchema creates or patches that schema from embedded
 * SQL scripts before most public calls run. PutDocuments converts each document to a sorted
 * entity. When a copy of the document sits in a process-wide memory cache, only a patch is sent;
 * it is built by merge-walking the sorted holders and tokens. Writes to one document id go through
 * a per-document ProcessingQueue, so they run one after another. Search calls parse a query
 * expression and flatten it into a ConditionalFilter table of grouped rows, which is passed with
 * the holder list and a profile id derived from the holders as table-valued parameters. The
 * document cache and the queue pool are static, so every instance in the process shares them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Internals;
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine.MSSQL
{
	internal class MSSQLSearchEngine: ISearchEngine
	{
		/// <summary>
		/// Shared empty arrays that the diff helpers return when a side has no changes, so
		/// unchanged parts serialize as empty arrays without a new allocation each time.
		/// </summary>
		private static readonly Guid[] _emptyGuidArray = new Guid[0];
		private static readonly TokenPatch[] _emptyTokenPatchArray = new TokenPatch[0];

		/// <summary>
		/// Orders tokens by name, ignoring case, then by ValueId. The Tokens array of every
		/// DocumentEntity is kept in this order, and the linear merge-walks in TokensDiff and
		/// MergeTokens depend on it.
		/// </summary>
		private static readonly TokensComparer _tokensComparer = new TokensComparer();
		/// <summary>
		/// Static, so one cache of last-sent documents serves every engine instance in the process.
		/// AddOrReplace keys entries by document id alone, not by index name.
		/// </summary>
		private static readonly DocumentsCache _documentsCache = new DocumentsCache();
		/// <summary>
		/// Static pool that hands out one ProcessingQueue per document id, so puts of the same
		/// document are serialized across all instances.
		/// </summary>
		private static readonly ProcessingQueuePool _processingQueuePool = new ProcessingQueuePool();
		private static readonly JsonSerializerOptions _jsonSerializerOptions
			= new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

		/// <summary>
		/// Separators for terms whose SplitRule is neither Solid nor Spaces: whitespace, ASCII
		/// punctuation and a few dash and symbol characters.
		/// </summary>
		private static char[] _punctuation = new char[] { ' ', '\r', '\n', '\t', ',', '.', '(', ')', '-', '–', '—', ':', '"', '<', '>', '&', '%', '#', '[', ']', '!', '?', '{', '}', '+', '=', '_', '*', '\'', '~', '`', '@', '$', '№', '/', '\\', '|', ';', '^' };
		/// <summary>
		/// Separators for terms with TermSplitRule.Spaces.
		/// </summary>
		private static char[] _spaces = new char[] { ' ', '\r', '\n', '\t' };

		/// <summary>
		/// Separators for the SearchTokens pattern. For example "red, big;car" splits into red, big
		/// and car.
		/// </summary>
		private static char[] _shortPunctuation = new char[] { ' ', '\r', '\n', '\t', ',', ';' };

		private class TokensComparer: IComparer<TokenEntity>
		{
			public int Compare(TokenEntity x, TokenEntity y)
			{
				// Case is ignored under the invariant culture, so "Color" and "color" with the
				// same ValueId compare equal and MergeTokens folds them into one token.
				int nameComparisonResult = string.Compare(x.Name, y.Name, StringComparison.InvariantCultureIgnoreCase);
				if (nameComparisonResult != 0)
				{
					return nameComparisonResult;
				}
				return x.ValueId.CompareTo(y.ValueId);
			}
		}

		private class DocumentsCache
		{
			/// <summary>
			/// Expired entries are scanned for no more often than every 60 seconds; each entry has
			/// its own 5-minute sliding expiration.
			/// </summary>
			private MemoryCache _cache = new MemoryCache(new MemoryCacheOptions { ExpirationScanFrequency = TimeSpan.FromSeconds(60) } );

			/// <summary>
			/// Returns null when the document was never cached or has expired. PutDocument treats
			/// null as "send the full document".
			/// </summary>
			public CacheEntry TryGet(Guid documentId)
			{
				if (_cache.TryGetValue(documentId, out CacheEntry entry))
				{
					return entry;
				}
				return null;
			}

			public void AddOrReplace(CacheEntry entry)
			{
				// A later put of the same id replaces the entry, and each read within 5 minutes
				// keeps it alive.
				_cache.Set(entry.Document.Id, entry, new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromMinutes(5) });
			}

			public void Remove(Guid documentId)
			{
				if (TryGet(documentId) != null)
				{
					_cache.Remove(documentId);
				}
			}
		}

		/// <summary>
		/// Pairs the document as last sent with the update time the database returned for it. That
		/// time goes back as PreviousUpdateTime when the next put sends a patch against this
		/// document.
		/// </summary>
		private class CacheEntry
		{
			public CacheEntry(DocumentEntity document, DateTime lastUpdateTime)
			{
				Document = document;
				LastUpdateTime = lastUpdateTime;
			}

			public DocumentEntity Document { get; }
			public DateTime LastUpdateTime { get; }
		}

		private class ProcessingQueuePool
		{
			private MemoryCache _cache = new MemoryCache(new MemoryCacheOptions { ExpirationScanFrequency = TimeSpan.FromMinutes(10) });

			public ProcessingQueue GetQueue(Guid documentId)
			{
				// GetOrCreate builds the queue once per id, and a 10-minute sliding expiration
				// drops queues of documents that stop being written. After an eviction, the next
				// call for that id gets a new queue.
				return (ProcessingQueue)_cache.GetOrCreate(documentId, x => x.SetValue(new ProcessingQueue()).SetSlidingExpiration(TimeSpan.FromMinutes(10)).Value);
			}
		}

		private class ProcessingQueue
		{
			/// <summary>
			/// 1 while a worker is draining the queue and 0 otherwise; it is read and written only
			/// through Interlocked calls.
			/// </summary>
			private int _processing = 0;

			private ConcurrentQueue<Func<Task>> _queue = new ConcurrentQueue<Func<Task>>();

			/// <summary>
			/// Enqueues the factory and starts a worker when none appears to be running. The
			/// factory is invoked later on a thread-pool thread, not on the caller's thread.
			/// </summary>
			public void Queue(Func<Task> taskFactory)
			{
				_queue.Enqueue(taskFactory);
				// CompareExchange with equal comparand and value changes nothing, so here it
				// serves as an atomic read of the flag.
				if (Interlocked.CompareExchange(ref _processing, 0, 0) == 0)
				{
					Run();
				}
			}

			private void Run()
			{
				// The worker loops while items remain: it claims the flag by swapping 0 to 1,
				// drains the queue, then releases the flag.
				Task.Run(async () =>
				{
					while (!_queue.IsEmpty)
					{
						// A return of 1 means another worker already holds the flag, so this one
						// leaves the draining to it.
						if (Interlocked.CompareExchange(ref _processing, 1, 0) == 1)
						{
							return;
						}
						// Each task is awaited before the next is dequeued, so queued work for one
						// document runs strictly in enqueue order.
						while (_queue.TryDequeue(out Func<Task> taskFactory))
						{
							await taskFactory().ConfigureAwait(false);
						}
						// After the flag is released, the outer loop checks IsEmpty again, so
						// items enqueued after the inner loop found the queue empty are still
						// picked up.
						Interlocked.Exchange(ref _processing, 0);
					}
				});
			}
		}

		/// <summary>
		/// JSON shape of a full document sent to the stored procedures. Holders and Tokens are
		/// sorted on conversion so that two versions can be compared by linear merges.
		/// </summary>
		private class DocumentEntity
		{
			public Guid Id { get; set; }
			public Guid[] Holders { get; set; }
			public TokenEntity[] Tokens { get; set; }

			public override string ToString()
			{
				return $"Document '{Id}'";
			}
		}

		/// <summary>
		/// JSON shape of a change set against the cached version: holder ids added and removed,
		/// plus one TokenPatch for each token that was added, removed or changed.
		/// </summary>
		private class DocumentPatch
		{
			public Guid Id { get; set; }
			public Guid[] AddedHolders { get; set; }
			public Guid[] RemovedHolders { get; set; }
			public TokenPatch[] Tokens { get; set; }
		}

		/// <summary>
		/// One token value of a document. At most one of Text and Terms is non-null: GetText fills
		/// Text only when TextValue is non-blank, and GetTerms returns null in exactly that case.
		/// </summary>
		private class TokenEntity
		{
			public string Name { get; set; }
			public long ValueId { get; set; }
			public Guid[] Holders { get; set; }
			public Guid? Guid { get; set; }
			public long? Int { get; set; }
			public DateTime? DateTime { get; set; }
			public decimal? Money { get; set; }
			public string String { get; set; }
			public string Text { get; set; }
			public string[] Terms { get; set; }

			public override string ToString()
			{
				return $"Token '{Name}', ValueId: '{ValueId}'";
			}
		}

		/// <summary>
		/// Carries the same value fields as TokenEntity. A token added or removed as a whole
		/// carries all its holders in one list and an empty array in the other; when it has no
		/// holders, that list is null.
		/// </summary>
		private class TokenPatch
		{
			public string Name { get; set; }
			public long ValueId { get; set; }
			public Guid[] AddedHolders { get; set; }
			public Guid[] RemovedHolders { get; set; }
			public Guid? Guid { get; set; }
			public long? Int { get; set; }
			public DateTime? DateTime { get; set; }
			public decimal? Money { get; set; }
			public string String { get; set; }
			public string Text { get; set; }
			public string[] Terms { get; set; }
		}

		/// <summary>
		/// One row of the first SearchDocuments result set, with its tokens attached from the
		/// second result set.
		/// </summary>
		private class SearchDocumentResult
		{
			public Guid DocumentId { get; set; }
			public DateTime LastUpdateTime { get; set; }
			public List<TokenResult> Tokens { get; set; }
		}

		/// <summary>
		/// A token row read back from one of the search procedures. The token searches read
		/// Statistics from column 8; SearchDocuments always sets it to 0.
		/// </summary>
		private class TokenResult
		{
			public long TokenId { get; set; }
			public long ValueId { get; set; }
			public string TokenName { get; set; }
			public string StringValue { get; set; }
			public long? IntegerValue { get; set; }
			public decimal? MoneyValue { get; set; }
			public DateTime? DateTimeValue { get; set; }
			public Guid? GuidValue { get; set; }
			public int Statistics { get; set; }
		}

		/// <summary>
		/// Picks the create and drop scripts by name and is the upper bound for the chain of patch
		/// scripts.
		/// </summary>
		private const int SCHEMA_VERSION = 3;

		private readonly string _connectionString;

		/// <summary>
		/// 0 means the version has not been read yet or could not be read. UpdateSchema sets it
		/// from the database, and Destroy resets it to 0.
		/// </summary>
		private int _schemaVersion;

		/// <summary>
		/// Serializes schema creation, update and drop within this instance.
		/// </summary>
		private AsyncLocker _lock = new AsyncLocker();

		/// <summary>
		/// Null, empty and whitespace-only connection strings are rejected. No connection is opened
		/// until the first call.
		/// </summary>
		public MSSQLSearchEngine(string connectionString)
		{
			if (string.IsNullOrWhiteSpace(connectionString))
			{
				throw new ArgumentNullException(nameof(connectionString));
			}
			_connectionString = connectionString;
		}

		private async Task UpdateSchema(CancellationToken cancellationToken)
		{
			// Double-checked: this unlocked test skips the lock once a version is known. The test
			// inside the lock stops a caller that waited on the lock from repeating work the first
			// caller just finished.
			if (_schemaVersion != 0)
			{
				return;
			}
			await _lock.WriteAsync(async () =>
			{
				if (_schemaVersion != 0)
				{
					return;
				}
				using (SqlConnection connection = new SqlConnection(_connectionString))
				{
					connection.Open();
					// GetSchemaVersion returns 0 when the call fails, for instance when the schema
					// does not exist yet, which routes to schema creation.
					int schemaVersion = await GetSchemaVersion(connection, cancellationToken);
					_schemaVersion = schemaVersion;
					cancellationToken.ThrowIfCancellationRequested();
					// Version 0 runs the full create script, versions 1 and 2 run the patches from
					// that version up, and 3 or higher runs nothing. Each branch re-reads the
					// version, so the field ends up holding what the database now reports.
					if (_schemaVersion == 0)
					{
						await TryCreateSchema(connection, cancellationToken);
						cancellationToken.ThrowIfCancellationRequested();
						schemaVersion = await GetSchemaVersion(connection, cancellationToken);
						_schemaVersion = schemaVersion;
					}
					else if (_schemaVersion < 3)
					{
						await TryUpdateSchema(_schemaVersion, connection, cancellationToken);
						cancellationToken.ThrowIfCancellationRequested();
						schemaVersion = await GetSchemaVersion(connection, cancellationToken);
						_schemaVersion = schemaVersion;
					}
					connection.Close();
				}
				cancellationToken.ThrowIfCancellationRequested();
			});
		}

		public async Task Destroy(CancellationToken cancellationToken)
		{
			// Runs the drop script for the current SCHEMA_VERSION with skipErrors set, so a
			// failing statement does not stop the statements after it.
			await _lock.WriteAsync(async () =>
			{
				using (SqlConnection connection = new SqlConnection(_connectionString))
				{
					connection.Open();
					cancellationToken.ThrowIfCancellationRequested();
					// RunScript is synchronous, so it runs on the thread pool while the lock is
					// held.
					await Task.Run(() =>
					{
						string scriptName = $"mssql_drop_schema.{SCHEMA_VERSION}.sql";
						RunScript(scriptName, connection, cancellationToken, true);
					});
					// The next call creates the schema again.
					_schemaVersion = 0;
					connection.Close();
				}
				cancellationToken.ThrowIfCancellationRequested();
			});
		}

		private async Task<int> GetSchemaVersion(SqlConnection connection, CancellationToken cancellationToken)
		{
			// Any exception yields 0, whether the function is missing or its result cannot be
			// unboxed to int.
			SqlCommand command = connection.CreateCommand();
			command.CommandText = "select SearchEngine.GetSchemaVersion()";
			try
			{
				return (int)await command.ExecuteScalarAsync(cancellationToken);
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Runs the create script for SCHEMA_VERSION on the thread pool. Errors are not skipped, so
		/// a failing statement faults the returned task.
		/// </summary>
		private Task TryCreateSchema(SqlConnection connection, CancellationToken cancellationToken)
		{
			return Task.Run(() =>
			{
				string scriptName = $"mssql_schema.{SCHEMA_VERSION}.sql";
				RunScript(scriptName, connection, cancellationToken);
			});
		}

		/// <summary>
		/// Applies the patch scripts in order. For example, from version 1 with SCHEMA_VERSION 3 it
		/// runs mssql_schema_patch.1_2.sql and then mssql_schema_patch.2_3.sql.
		/// </summary>
		private Task TryUpdateSchema(int oldVersion, SqlConnection connection, CancellationToken cancellationToken)
		{
			return Task.Run(() =>
			{
				for (int i = oldVersion; i < SCHEMA_VERSION; i++)
				{
					string scriptName = $"mssql_schema_patch.{i}_{i + 1}.sql";
					RunScript(scriptName, connection, cancellationToken);
				}
			});
		}

		/// <summary>
		/// Reads the named script from the assembly's embedded resources, puts the connection's
		/// database name in place of $(DatabaseName), splits the text into batches and runs each
		/// batch with ExecuteNonQuery on the given connection.
		/// </summary>
		private void RunScript(string scriptName, SqlConnection connection, CancellationToken cancellationToken, bool skipErrors = false)
		{
			string script = null;
			using (Stream stream = typeof(MSSQLSearchEngine).Assembly.GetManifestResourceStream($"Cyriren.SearchEngine.MSSQL.Scripts.{scriptName}"))
			{
				using (StreamReader reader = new StreamReader(stream))
				{
					script = reader.ReadToEnd();
					reader.Close();
				}
				stream.Close();
			}
			if (script == null)
			{
				return;
			}
			script = script.Replace("$(DatabaseName)", connection.Database);
			// Split cuts at every occurrence of the exact, case-sensitive text GO. Pieces that are
			// blank or start with PRINT are dropped.
			List<string> commandsText = script
				.Split(new string[] { "GO" }, StringSplitOptions.RemoveEmptyEntries)
				.Where(x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith("PRINT"))
				.ToList();
			// Cancellation is checked only here, before the first batch runs.
			cancellationToken.ThrowIfCancellationRequested();
			foreach (string commandText in commandsText)
			{
				try
				{
					SqlCommand command = connection.CreateCommand();
					command.CommandText = commandText;
					command.ExecuteNonQuery();
				}
				catch (Exception)
				{
					// With skipErrors a failing batch is ignored and the next one runs. Without it
					// the exception propagates and the remaining batches are not run.
					if (!skipErrors)
					{
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Each document is queued on its own document's ProcessingQueue, and the loop blocks until
		/// that put finishes. Documents are therefore written one at a time, in request order, over
		/// one shared connection.
		/// </summary>
		public async Task<PutDocumentsResponse> PutDocuments(PutDocumentsRequest request, CancellationToken cancellationToken)
		{
			await UpdateSchema(cancellationToken);

			await Task.Run(() =>
			{
				// Index names are lower-cased here as in every other call, so any casing of a name
				// reaches the same index.
				string indexName = request.IndexName?.ToLower();
				using (SqlConnection connection = new SqlConnection(_connectionString))
				{
					connection.Open();
					foreach (Document document in request.Documents)
					{
						// The completion source carries the queued put's success, cancellation or
						// fault back to this loop.
						TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
						_processingQueuePool.GetQueue(document.Id)
							.Queue(() =>
							{
								return PutDocument(indexName, document, request.Immediately, connection, cancellationToken).ContinueWith(task =>
								{
									if (task.Status == TaskStatus.RanToCompletion)
									{
										tcs.TrySetResult(true);
										return;
									}
									if (task.IsCanceled)
									{
										tcs.TrySetCanceled();
										return;
									}
									// task.Exception is an AggregateException that wraps the error
									// PutDocument threw.
									tcs.TrySetException((Exception)task.Exception);
								});
							});
						// Blocks the thread-pool thread. A fault or cancellation surfaces here as
						// an AggregateException, and the remaining documents are not put.
						tcs.Task.Wait();
					}
				}
			});
			// Reaching this line means every put completed, since any failure throws at the Wait
			// above.
			return new PutDocumentsResponse { ProcessedDocumentsCount = request.Documents.Length };
		}

		/// <summary>
		/// Sends either the full document or a patch against its cached copy, then caches the
		/// document with the UpdateTime the procedure returns. It depends on the caller's
		/// ProcessingQueue to keep puts of one id from interleaving.
		/// </summary>
		private async Task PutDocument(string indexName,
			Document apiDocument,
			bool immidiate,
			SqlConnection connection,
			CancellationToken cancellationToken)
		{
			DocumentEntity document = ConvertApiDocumentToDocumentEntity(apiDocument);
			CacheEntry cacheEntry = _documentsCache.TryGet(apiDocument.Id);
			// Diff returns null both when nothing is cached and when the cached copy equals the
			// new one; the next check tells the two cases apart.
			DocumentPatch diff = Diff(document, cacheEntry?.Document);
			// A cached, unchanged document still goes out as an empty patch, so the procedure is
			// called with the cached PreviousUpdateTime. An uncached document keeps diff null and
			// is sent whole.
			if (cacheEntry != null && diff == null)
			{
				diff = CreateEmptyPatch(document.Id);
			}
			using (SqlCommand command = connection.CreateCommand())
			{
				// Two minutes, longer than the 30 or 60 seconds the search calls use.
				command.CommandTimeout = 120;
				command.CommandType = CommandType.StoredProcedure;
				command.CommandText = "[SearchEngine].[PutDocument.CreateMessage]";
				if (immidiate)
				{
					command.CommandText = "[SearchEngine].[PutDocument]";
				}
				command.AddStringParam("IndexName", indexName);
				// Goes in empty and comes back holding the document's new update time.
				var updateTimeParam = command.AddDateTimeParam("UpdateTime");
				updateTimeParam.Direction = ParameterDirection.InputOutput;

				string json;
				// A patch is sent together with the update time of the cached version it was
				// computed from.
				if (diff != null)
				{
					command.AddDateTimeParam("PreviousUpdateTime", cacheEntry.LastUpdateTime);
					json = JsonSerializer.Serialize(diff, _jsonSerializerOptions);
				}
				else
				{
					json = JsonSerializer.Serialize(document, _jsonSerializerOptions);
				}
				cancellationToken.ThrowIfCancellationRequested();
				var documentJsonParam = command.AddStringParam("DocumentJson", json);
				await command.ExecuteNonQueryAsync(cancellationToken);
				// If no UpdateTime comes back, the put is repeated with the full document and
				// without PreviousUpdateTime, reusing the same command and parameters.
				DateTime? lastUpdateTime = updateTimeParam.SqlValue as System.DateTime?;
				if (!lastUpdateTime.HasValue)
				{
					updateTimeParam.Value = null;
					command.Parameters.Remove(command.Parameters["@PreviousUpdateTime"]);
					json = JsonSerializer.Serialize(document, _jsonSerializerOptions);
					documentJsonParam.Value = json;
					await command.ExecuteNonQueryAsync(cancellationToken);
					lastUpdateTime = updateTimeParam.SqlValue as System.DateTime?;
				}
				// Only a put that returned an UpdateTime is cached; otherwise any old entry stays
				// as it was.
				if (lastUpdateTime.HasValue)
				{
					_documentsCache.AddOrReplace(new CacheEntry(document, lastUpdateTime.Value));
				}
			}
		}

		/// <summary>
		/// Holders and tokens come back sorted so that the entity can later be diffed by linear
		/// merges. SortHolders sorts the caller's arrays in place.
		/// </summary>
		private DocumentEntity ConvertApiDocumentToDocumentEntity(Document document)
		{
			return new DocumentEntity
			{
				Id = document.Id,
				Holders = SortHolders(document.Holders),
				Tokens = ConvertApiTokensToTokenEntities(document.Tokens),
			};
		}

		/// <summary>
		/// Each API token becomes a TokenEntity with a lower-cased name. The list is sorted by
		/// name, then ValueId, and MergeTokens folds neighbours that compare equal. For example,
		/// tokens Tag/5 with holders {a} and tag/5 with holders {b} become one tag/5 with holders
		/// {a, b}.
		/// </summary>
		private TokenEntity[] ConvertApiTokensToTokenEntities(Token[] tokens)
		{
			return MergeTokens(tokens.Select(x =>
			{
				string text = GetText(x);
				string[] terms = GetTerms(x);
				return new TokenEntity
				{
					Name = x.TokenName?.ToLower(),
					ValueId = x.ValueId,
					Guid = x.GuidValue,
					Int = x.NumberValue,
					Money = x.DecimalValue,
					DateTime = x.DateTimeValue,
					String = x.StringValue,
					Text = text,
					Terms = terms,
					Holders = SortHolders(x.Holders),
				};
			}).OrderBy(x => x, _tokensComparer)).ToArray();
		}

		private Guid[] SortHolders(Guid[] holders)
		{
			// Null and arrays of 0 or 1 items are returned unchanged; longer arrays are sorted in
			// place by Guid order, which changes the caller's array.
			if (holders == null || holders.Length < 2)
			{
				return holders;
			}
			Array.Sort(holders);
			return holders;
		}

		/// <summary>
		/// Builds the full-text source of a token. It exists only when TextValue is non-blank and
		/// is then followed by StringValue and the values of all terms, joined by spaces. For
		/// example, TextValue "big red", StringValue "car" and one term "x-1" give "big red car
		/// x-1".
		/// </summary>
		private static string GetText(Token token)
		{
			if (string.IsNullOrWhiteSpace(token.TextValue))
			{
				return null;
			}
			string result = token.TextValue;
			if (!string.IsNullOrWhiteSpace(token.StringValue))
			{
				result += " " + token.StringValue;
			}
			if (token.Terms != null && token.Terms.Length > 0)
			{
				result += " " + string.Join(" ", token.Terms.Select(x => x.Value));
			}
			return result;
		}

		/// <summary>
		/// Tokens that have text get no terms. Otherwise StringValue is added lower-cased and
		/// whole, together with the expanded terms, into a set; the result is a sorted array
		/// without blank entries. For example, StringValue "ABC" and a Spaces term "x y" give [abc,
		/// x, y].
		/// </summary>
		private static string[] GetTerms(Token token)
		{
			if (!string.IsNullOrWhiteSpace(token.TextValue))
			{
				return null;
			}
			HashSet<string> terms = null;
			if (token.StringValue != null)
			{
				terms = new HashSet<string>();
				terms.Add(token.StringValue.ToLower());
			}
			if (token.Terms != null && token.Terms.Length > 0)
			{
				if (terms == null)
				{
					terms = new HashSet<string>();
				}
				foreach (Term term in token.Terms)
				{
					ExpandAndAddTerm(term, terms);
				}
			}
			// A set holding only blank strings still has Count > 0, so it yields an empty array,
			// not null. No string and no terms gives null.
			if (terms != null && terms.Count > 0)
			{
				return terms.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.ToLower()).OrderBy(x => x).ToArray();
			}
			return null;
		}

		/// <summary>
		/// Null terms and terms with a null or empty value add nothing. For example, "Foo-Bar (2)"
		/// adds foo-bar (2) under Solid, foo-bar and (2) under Spaces, and foo, bar and 2 under any
		/// other rule.
		/// </summary>
		private static void ExpandAndAddTerm(Term term, HashSet<string> terms)
		{
			if (term == null)
			{
				return;
			}
			if (string.IsNullOrEmpty(term.Value))
			{
				return;
			}
			string lowerValue = term.Value.ToLower();
			if (term.SplitRule == TermSplitRule.Solid)
			{
				terms.Add(lowerValue);
			}
			else if (term.SplitRule == TermSplitRule.Spaces)
			{
				terms.UnionWith(lowerValue.Split(_spaces, StringSplitOptions.RemoveEmptyEntries));
			}
			else
			{
				terms.UnionWith(lowerValue.Split(_punctuation, StringSplitOptions.RemoveEmptyEntries));
			}
		}

		/// <summary>
		/// A patch with empty arrays everywhere, sent when a cached document has not changed.
		/// </summary>
		private static DocumentPatch CreateEmptyPatch(Guid documentId)
		{
			return new DocumentPatch
			{
				Id = documentId,
				AddedHolders = _emptyGuidArray,
				RemovedHolders = _emptyGuidArray,
				Tokens = _emptyTokenPatchArray,
			};
		}

		/// <summary>
		/// Returns null when there is no base or nothing changed, and otherwise a patch with the
		/// holder changes and token patches. Both entities need non-null, sorted Holders and Tokens
		/// arrays, since the helpers read Length and merge-walk them.
		/// </summary>
		private static DocumentPatch Diff(DocumentEntity document, DocumentEntity @base)
		{
			if (@base == null)
			{
				return null;
			}
			bool holdersChanged = HoldersDiff(document.Holders, @base.Holders, out Guid[] holdersAdded, out Guid[] holdersRemoved);
			bool tokensChanged = TokensDiff(document.Tokens, @base.Tokens, out TokenPatch[] tokenPatches);
			if (!(holdersChanged || tokensChanged))
			{
				return null;
			}
			return new DocumentPatch
			{
				Id = document.Id,
				AddedHolders = holdersAdded,
				RemovedHolders = holdersRemoved,
				Tokens = tokenPatches,
			};
		}

		/// <summary>
		/// Merge-walks two token arrays sorted by _tokensComparer; x holds the new tokens and y the
		/// old. For example, new [a/1, c/1] against old [a/1, b/1] gives a removal patch for b/1
		/// and an addition patch for c/1, plus a patch for a/1 if the pair differs.
		/// </summary>
		private static bool TokensDiff(TokenEntity[] x, TokenEntity[] y, out TokenPatch[] diff)
		{
			int j = 0;
			int k = 0;
			List<TokenPatch> tokenPatches = null;
			while (j < x.Length && k < y.Length)
			{
				TokenEntity tokenX = x[j];
				TokenEntity tokenY = y[k];
				int cmp = _tokensComparer.Compare(tokenX, tokenY);
				if (cmp < 0)
				{
					if (tokenPatches == null)
					{
						tokenPatches = new List<TokenPatch>();
					}
					// A token present only in the new array is added with all its holders; a token
					// with no holders passes null rather than an empty array.
					tokenPatches.Add(CreateTokenPatch(tokenX, tokenX.Holders.Length != 0 ? tokenX.Holders : null, _emptyGuidArray));
					j++;
				}
				else if (cmp > 0)
				{
					if (tokenPatches == null)
					{
						tokenPatches = new List<TokenPatch>();
					}
					// A token present only in the old array is removed with all its holders.
					tokenPatches.Add(CreateTokenPatch(tokenY, _emptyGuidArray, tokenY.Holders.Length != 0 ? tokenY.Holders : null));
					k++;
				}
				else
				{
					if (TokensDiff(tokenX, tokenY, out TokenPatch tokenPatch))
					{
						if (tokenPatches == null)
						{
							tokenPatches = new List<TokenPatch>();
						}
						tokenPatches.Add(tokenPatch);
					}
					j++;
					k++;
				}
			}
			while (j < x.Length)
			{
				TokenEntity tokenX = x[j];
				if (tokenPatches == null)
				{
					tokenPatches = new List<TokenPatch>();
				}
				tokenPatches.Add(CreateTokenPatch(tokenX, tokenX.Holders.Length != 0 ? tokenX.Holders : null, _emptyGuidArray));
				j++;
			}
			while (k < y.Length)
			{
				TokenEntity tokenY = y[k];
				if (tokenPatches == null)
				{
					tokenPatches = new List<TokenPatch>();
				}
				tokenPatches.Add(CreateTokenPatch(tokenY, _emptyGuidArray, tokenY.Holders.Length != 0 ? tokenY.Holders : null));
				k++;
			}
			// When nothing changed, the out value is the shared empty array and the result is
			// false.
			diff = tokenPatches?.ToArray() ?? _emptyTokenPatchArray;
			return tokenPatches != null;
		}

		/// <summary>
		/// A pair that compares equal produces a patch when its holders differ or any value field
		/// differs; the patch carries the new values and the holder changes.
		/// </summary>
		private static bool TokensDiff(TokenEntity x, TokenEntity y, out TokenPatch diff)
		{
			bool holdersChanged = HoldersDiff(x.Holders, y.Holders, out Guid[] holdersAdded, out Guid[] holdersRemoved);
			bool valuesEqual = TokensAllValuesEquals(x, y);
			if (!holdersChanged && valuesEqual)
			{
				diff = null;
				return false;
			}
			diff = CreateTokenPatch(x, holdersAdded, holdersRemoved);
			return true;
		}

		/// <summary>
		/// Copies every value field from the prototype; only the holder lists come from the caller.
		/// </summary>
		private static TokenPatch CreateTokenPatch(TokenEntity prototype, Guid[] addedHolders, Guid[] removedHolders)
		{
			return new TokenPatch
			{
				AddedHolders = addedHolders,
				RemovedHolders = removedHolders,
				Name = prototype.Name,
				ValueId = prototype.ValueId,
				Guid = prototype.Guid,
				Int = prototype.Int,
				DateTime = prototype.DateTime,
				Money = prototype.Money,
				String = prototype.String,
				Text = prototype.Text,
				Terms = prototype.Terms,
			};
		}

		/// <summary>
		/// Name, String and Text compare ignoring case. The nullable numbers, dates and guids
		/// compare with lifted ==, so null equals only null.
		/// </summary>
		private static bool TokensAllValuesEquals(TokenEntity x, TokenEntity y)
		{
			return string.Equals(x.Name, y.Name, StringComparison.InvariantCultureIgnoreCase)
				&& x.ValueId == y.ValueId
				&& x.DateTime == y.DateTime
				&& x.Int == y.Int
				&& x.Guid == y.Guid
				&& x.Money == y.Money
				&& string.Equals(x.String, y.String, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(x.Text, y.Text, StringComparison.InvariantCultureIgnoreCase)
				&& TermsEquals(x.Terms, y.Terms);
		}

		/// <summary>
		/// Both arrays must be non-null and sorted; ids only in x are added, and ids only in y are
		/// removed. For example, x [1, 3] and y [1, 2] give added [3] and removed [2]. When exactly
		/// one side is empty, the other array is returned as is and the empty side's list is null;
		/// two empty arrays give no change.
		/// </summary>
		private static bool HoldersDiff(Guid[] x, Guid[] y, out Guid[] added, out Guid[] removed)
		{
			if (x.Length == 0 && y.Length != 0)
			{
				added = null;
				removed = y;
				return true;
			}
			if (x.Length != 0 && y.Length == 0)
			{
				added = x;
				removed = null;
				return true;
			}
			int i = 0;
			int j = 0;
			List<Guid> holdersAdded = null;
			List<Guid> holdersRemoved = null;
			while (i < x.Length && j < y.Length)
			{
				if (x[i] == y[j])
				{
					i++;
					j++;
					continue;
				}
				if (x[i].CompareTo(y[j]) < 0)
				{
					if (holdersAdded == null)
					{
						holdersAdded = new List<Guid>();
					}
					holdersAdded.Add(x[i]);
					i++;
				}
				else
				{
					if (holdersRemoved == null)
					{
						holdersRemoved = new List<Guid>();
					}
					holdersRemoved.Add(y[j]);
					j++;
				}
			}
			while (i < x.Length)
			{
				if (holdersAdded == null)
				{
					holdersAdded = new List<Guid>();
				}
				holdersAdded.Add(x[i]);
				i++;
			}
			while (j < y.Length)
			{
				if (holdersRemoved == null)
				{
					holdersRemoved = new List<Guid>();
				}
				holdersRemoved.Add(y[j]);
				j++;
			}
			added = holdersAdded?.ToArray() ?? _emptyGuidArray;
			removed = holdersRemoved?.ToArray() ?? _emptyGuidArray;
			return holdersAdded != null || holdersRemoved != null;
		}

		/// <summary>
		/// Null equals only null. Otherwise the lengths must match and the entries must match
		/// position by position, ignoring case, so the same terms in another order count as
		/// different.
		/// </summary>
		private static bool TermsEquals(string[] x, string[] y)
		{
			if (x == null && y == null)
			{
				return true;
			}
			if (x == null || y == null)
			{
				return false;
			}
			if (x.Length != y.Length)
			{
				return false;
			}
			for (int i = 0; i < x.Length; i++)
			{
				if (!string.Equals(x[i], y[i], StringComparison.InvariantCultureIgnoreCase))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Deletion is a put of the same id with no holders and no tokens. When the document is
		/// cached, this is sent as a patch that removes all its holders and tokens.
		/// </summary>
		public async Task<DeleteDocumentResponse> DeleteDocument(DeleteDocumentRequest request, CancellationToken cancellationToken)
		{
			PutDocumentsRequest putRequest = new PutDocumentsRequest();
			putRequest.IndexName = request.IndexName;
			putRequest.Documents = new Document[]
			{
				new Document
				{
					Id = request.DocumentId,
					Holders = new Guid[0],
					Tokens = new Token[0],
				},
			};
			await PutDocuments(putRequest, cancellationToken);
			return new DeleteDocumentResponse();
		}

		/// <summary>
		/// Calls [SearchEngine].[RemoveIndex] with the lower-cased index name.
		/// </summary>
		public async Task<DropIndexResponse> DropIndex(DropIndexRequest request, CancellationToken cancellationToken)
		{
			await UpdateSchema(cancellationToken);
			using (SqlConnection connection = new SqlConnection(_connectionString))
			{
				connection.Open();
				using (SqlCommand command = connection.CreateCommand())
				{
					command.CommandType = CommandType.StoredProcedure;
					command.CommandText = "[SearchEngine].[RemoveIndex]";
					SqlParameter indexNameParam = command.CreateParameter();
					indexNameParam.ParameterName = "@IndexName";
					indexNameParam.Value = request.IndexName?.ToLower();
					command.Parameters.Add(indexNameParam);

					await command.ExecuteNonQueryAsync(cancellationToken);
				}
			}
			return new DropIndexResponse();
		}

		/// <summary>
		/// Only makes sure the schema exists; no index-specific work is done.
		/// </summary>
		public async Task<CreateIndexResponse> CreateIndex(CreateIndexRequest request, CancellationToken cancellationToken)
		{
			await UpdateSchema(cancellationToken);
			return new CreateIndexResponse();
		}

		/// <summary>
		/// Takes a trailing numeric part of the requested name as the wanted version and returns
		/// the state of every stored version of the base name. For example, Goods.2 gives base
		/// goods and version 2, and the stored rows goods and goods.3 map to versions 1 and 3.
		/// </summary>
		public async Task<GetIndexStateResponse> GetIndexState(GetIndexStateRequest request, CancellationToken cancellationToken)
		{
			await UpdateSchema(cancellationToken);
			return await Task.Run(() =>
			{
				string indexName = request.IndexName?.ToLower();
				string[] parts = indexName.Split('.');
				int version = 0;
				// Without a numeric suffix, version stays 0 and the whole name is the base.
				if (int.TryParse(parts[parts.Length - 1], out version))
				{
					List<string> l = new List<string>(parts);
					l.RemoveAt(l.Count - 1);
					indexName = string.Join(".", l.Select(x => x.ToLower()));
				}
				using (SqlConnection connection = new SqlConnection(_connectionString))
				{
					connection.Open();

					using (SqlCommand command = connection.CreateCommand())
					{
						command.CommandType = CommandType.StoredProcedure;
						command.CommandText = "[SearchEngine].[GetIndexInfo]";
						// A prefix match, so every versioned index under this name is returned;
						// rows of any other name that starts with the same text are skipped below.
						command.AddStringParam("IndexName", indexName + "%");
						command.AddBoolParam("ShowTokens", request.FullState);

						SqlDataReader reader = command.ExecuteReader();
						List<IndexVersionState> versions = new List<IndexVersionState>();
						while (reader.Read())
						{
							parts = reader.GetString(0).Split('.');
							int internalVersion = 0;
							// A stored name without a numeric suffix counts as version 1.
							if (!int.TryParse(parts[parts.Length - 1], out internalVersion))
							{
								internalVersion = 1;
							}
							// For base goods this drops, for example, goodsx and goods.a.
							if (reader.GetString(0) != indexName && reader.GetString(0) != $"{indexName}.{internalVersion}")
							{
								continue;
							}
							// For example, 10 scheduled and 7 processed give 3 tasks still in the
							// processing queue.
							long scheduledCount = Convert.ToInt64(reader["ScheduledCount"]);
							long processedCount = Convert.ToInt64(reader["ProcessedCount"]);
							int totalCount = Convert.ToInt32(reader["TotalCount"]);
							versions.Add(new IndexVersionState
							{
								Version = internalVersion,
								TotalDocuments = totalCount,
								TasksInProcessingQueue = (int)(scheduledCount - processedCount),
							});
						}
						Dictionary<int, List<IndexTokenState>> tokens = new Dictionary<int, List<IndexTokenState>>();
						// The second result set, if the procedure returns one, lists token counts
						// per stored index name and is filtered the same way.
						if (reader.NextResult())
						{
							while (reader.Read())
							{
								parts = reader.GetString(0).Split('.');
								int internalVersion = 0;
								if (!int.TryParse(parts[parts.Length - 1], out internalVersion))
								{
									internalVersion = 1;
								}
								if (reader.GetString(0) != indexName && reader.GetString(0) != $"{indexName}.{internalVersion}")
								{
									continue;
								}
								tokens.GetOrAdd(internalVersion, x => new List<IndexTokenState>()).Add(new IndexTokenState
								{
									TokenName = reader.GetString(1),
									TotalCount = reader.GetInt32(2),
									TotalLinks = reader.GetInt32(3),
								});
							}
							foreach (IndexVersionState v in versions)
							{
								// A version with no token rows gets an empty list.
								tokens.GetOrAdd(v.Version, x => new List<IndexTokenState>()).Sort((x, y) => x.TokenName.CompareTo(y.TokenName));
								v.Tokens = tokens[v.Version].ToArray();
							}
						}
						reader.Close();
						// Versions are returned in ascending order whatever order the rows arrived
						// in.
						versions.Sort((x, y) => x.Version.CompareTo(y.Version));
						return new GetIndexStateResponse
						{
							IndexName = indexName,
							TokenNames = tokens.GetOrDefault(version, x => new List<IndexTokenState>()).Select(x => x.TokenName).OrderBy(x => x).ToArray(),
							IndexVersion = version,
							Versions = versions.ToArray(),
						};
					}
				}
			});
		}

		/// <summary>
		/// Lazily folds each run of adjacent tokens that compare equal into the first token of the
		/// run. The input must already be sorted by _tokensComparer; otherwise equal tokens that
		/// are not next to each other stay separate.
		/// </summary>
		private static IEnumerable<TokenEntity> MergeTokens(IEnumerable<TokenEntity> tokens)
		{
			TokenEntity current = null;
			foreach (TokenEntity token in tokens)
			{
				if (current == null || _tokensComparer.Compare(current, token) != 0)
				{
					if (current != null)
					{
						yield return current;
					}
					current = token;
					continue;
				}
				current = MergeTokens(current, token);
			}
			if (current != null)
			{
				yield return current;
			}
		}

		/// <summary>
		/// Changes and returns x: holders and terms are joined, x keeps its own value fields, and
		/// y's value fields are dropped.
		/// </summary>
		private static TokenEntity MergeTokens(TokenEntity x, TokenEntity y)
		{
			x.Holders = MergeTokenHolders(x.Holders, y.Holders);
			x.Terms = MergeTokenTerms(x.Terms, y.Terms);
			return x;
		}

		/// <summary>
		/// Sorted union, without duplicates, of two sorted holder arrays. A null on either side
		/// gives null, and an empty side returns the other array itself. For example, [1, 3] and
		/// [2, 3] give [1, 2, 3].
		/// </summary>
		private static Guid[] MergeTokenHolders(Guid[] x, Guid[] y)
		{
			if (x == null || y == null)
			{
				return null;
			}
			if (x.Length == 0)
			{
				return y;
			}
			if (y.Length == 0)
			{
				return x;
			}
			List<Guid> result = new List<Guid>();
			int i = 0;
			int j = 0;
			while (i < x.Length && j < y.Length)
			{
				int cmp = x[i].CompareTo(y[j]);
				if (cmp == 0)
				{
					result.Add(x[i]);
					i++;
					j++;
				}
				else if (cmp < 0)
				{
					result.Add(x[i]);
					i++;
				}
				else
				{
					result.Add(y[j]);
					j++;
				}
			}
			while (i < x.Length)
			{
				result.Add(x[i]);
				i++;
			}
			while (j < y.Length)
			{
				result.Add(y[j]);
				j++;
			}
			return result.ToArray();
		}

		/// <summary>
		/// Sorted union of two term arrays using string.CompareTo. Unlike holders, a null or empty
		/// side yields the other array.
		/// </summary>
		private static string[] MergeTokenTerms(string[] x, string[] y)
		{
			if (x == null || x.Length == 0)
			{
				return y;
			}
			if (y == null || y.Length == 0)
			{
				return x;
			}
			List<string> result = new List<string>();
			int i = 0;
			int j = 0;
			while (i < x.Length && j < y.Length)
			{
				int cmp = x[i].CompareTo(y[j]);
				if (cmp == 0)
				{
					result.Add(x[i]);
					i++;
					j++;
				}
				else if (cmp < 0)
				{
					result.Add(x[i]);
					i++;
				}
				else
				{
					result.Add(y[j]);
					j++;
				}
			}
			while (i < x.Length)
			{
				result.Add(x[i]);
				i++;
			}
			while (j < y.Length)
			{
				result.Add(y[j]);
				j++;
			}
			return result.ToArray();
		}

		#region SearchDocuments

		/// <summary>
		/// This engine supports no ranked search; every call throws NotSupportedException.
		/// </summary>
		public Task<RankedSearchDocumentsResponse> RankedSearchDocuments(RankedSearchDocumentsRequest request, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Predicate codes stored in the Predicate1 and Predicate2 string columns of
		/// ConditionalFilter; the negated forms are used when a NotQuery wraps the condition.
		/// </summary>
		private enum FilterPredicate
		{
			Cnts,
			NCnt,

			Eq,
			Neq,
			Lt,
			Lte,
			Gt,
			Gte,

			Ht,
			Nht,
			Hts,
			Nhts,

			Null,
			Nnul,
		}

		/// <summary>
		/// Table-valued parameter of type [SearchEngine].[Conditions], with one row per simple
		/// condition and GroupNo tying rows together. SQL Server maps the columns of a DataTable
		/// parameter by position, so the column order here matters.
		/// </summary>
		private class ConditionalFilter: DataTable
		{
			private const string GroupNoColumnName = "GroupNo";
			private const string TokenIdColumnName = "TokenId";
			private const string ValueIdColumnName = "ValueId";
			private const string NameColumnName = "Name";
			private const string TextColumnName = "Text";
			private const string StringColumnName = "String";
			private const string Integer1ColumnName = "Integer1";
			private const string Integer2ColumnName = "Integer2";
			private const string Money1ColumnName = "Money1";
			private const string Money2ColumnName = "Money2";
			private const string DateTime1ColumnName = "DateTime1";
			private const string DateTime2ColumnName = "DateTime2";
			private const string GuidColumnName = "Guid";
			private const string Predicate1ColumnName = "Predicate1";
			private const string Predicate2ColumnName = "Predicate2";

			public ConditionalFilter()
			{
				Columns.Add(GroupNoColumnName, typeof(int));
				Columns.Add(TokenIdColumnName, typeof(int));
				Columns.Add(ValueIdColumnName, typeof(long));
				Columns.Add(NameColumnName, typeof(string));
				Columns.Add(TextColumnName, typeof(string));
				Columns.Add(StringColumnName, typeof(string));
				Columns.Add(Integer1ColumnName, typeof(long));
				Columns.Add(Integer2ColumnName, typeof(long));
				Columns.Add(Money1ColumnName, typeof(decimal));
				Columns.Add(Money2ColumnName, typeof(decimal));
				Columns.Add(DateTime1ColumnName, typeof(DateTime));
				Columns.Add(DateTime2ColumnName, typeof(DateTime));
				Columns.Add(GuidColumnName, typeof(Guid));
				Columns.Add(Predicate1ColumnName, typeof(string));
				Columns.Add(Predicate2ColumnName, typeof(string));
			}

			/// <summary>
			/// Expects a query already flattened by Query.TransformToSimpleAndGroupsQuery.
			/// Top-level AND members get group numbers 1, 2, 3 and so on, and the members of an OR
			/// share their group's number. For example, (a OR b) AND c gives rows a and b in group
			/// 1 and row c in group 2.
			/// </summary>
			public void Convert(Query query)
			{
				if (query is AndQuery andQuery)
				{
					int groupNo = 1;
					foreach (Query item in andQuery.Queries)
					{
						AddQuery(item, groupNo++);
					}
				}
				else
				{
					AddQuery(query, 1);
				}
			}

			/// <summary>
			/// A nested AND, a NOT around a group and AllwaysQuery throw InvalidOperationException;
			/// an unknown query type throws NotSupportedException.
			/// </summary>
			private void AddQuery(Query query, int groupNo)
			{
				if (query is AndQuery)
				{
					throw new InvalidOperationException("Нескомпилированный запрос.");
				}
				if (query is OrQuery orQuery)
				{
					foreach (Query item in orQuery.Queries)
					{
						AddQuery(item, groupNo);
					}
					return;
				}
				// NOT is applied by choosing the inverted predicate for the inner condition.
				bool invert = false;
				if (query is NotQuery notQuery)
				{
					query = notQuery.Query;
					invert = true;
					if (query is GroupQuery)
					{
						throw new InvalidOperationException("Нескомпилированный запрос.");
					}
				}
				if (query is HasTokenQuery hasTokenQuery)
				{
					AddQuery(hasTokenQuery, groupNo, invert);
				}
				else if (query is HasTokensQuery hasTokensQuery)
				{
					AddQuery(hasTokensQuery, groupNo, invert);
				}
				else if (query is ContainsTextQuery containsTextQuery)
				{
					AddQuery(containsTextQuery, groupNo, invert);
				}
				else if (query is IsNullQuery isNullQuery)
				{
					AddQuery(isNullQuery, groupNo, invert);
				}
				else if (query is StringEqualsQuery stringQuery)
				{
					AddQuery(stringQuery, groupNo, invert);
				}
				else if (query is NumberEqualsQuery numberQuery)
				{
					AddQuery(numberQuery, groupNo, invert);
				}
				else if (query is GuidEqualsQuery guidQuery)
				{
					AddQuery(guidQuery, groupNo, invert);
				}
				else if (query is DecimalEqualsQuery decimalQuery)
				{
					AddQuery(decimalQuery, groupNo, invert);
				}
				else if (query is DateTimeEqualsQuery dateTimeQuery)
				{
					AddQuery(dateTimeQuery, groupNo, invert);
				}
				else if (query is NumberRangeQuery numberRangeQuery)
				{
					AddQuery(numberRangeQuery, groupNo, invert);
				}
				else if (query is DecimalRangeQuery decimalRangeQuery)
				{
					AddQuery(decimalRangeQuery, groupNo, invert);
				}
				else if (query is DateTimeRangeQuery dateTimeRangeQuery)
				{
					AddQuery(dateTimeRangeQuery, groupNo, invert);
				}
				else if (query is AllwaysQuery)
				{
					throw new InvalidOperationException("Нескомпилированный запрос.");
				}
				else
				{
					throw new NotSupportedException("Неподдерживаемый критерий поиска.");
				}
			}

			private void AddQuery(HasTokenQuery query, int groupNo, bool invert)
			{
				CreateNewRow(row =>
				{
					row[GroupNoColumnName] = groupNo;
					row[NameColumnName] = query.TokenName;
					// SearchEngine.IsValueId decides whether TokenId goes into the ValueId column
					// or, cast to int, into the TokenId column.
					if (SearchEngine.IsValueId(query.TokenId))
					{
						row[ValueIdColumnName] = query.TokenId;
					}
					else
					{
						row[TokenIdColumnName] = (int)query.TokenId;
					}
					row[Predicate1ColumnName] = invert ? FilterPredicate.Nht : FilterPredicate.Ht;
				});
			}

			private void AddQuery(HasTokensQuery query, int groupNo, bool invert)
			{
				CreateNewRow(row =>
				{
					row[GroupNoColumnName] = groupNo;
					row[NameColumnName] = query.TokenName;
					row[Predicate1ColumnName] = invert ? FilterPredicate.Nhts : FilterPredicate.Hts;
				});
			}

			private void AddQuery(IsNullQuery query, int groupNo, bool invert)
			{
				CreateNewRow(row =>
				{
					row[GroupNoColumnName] = groupNo;
					row[NameColumnName] = query.TokenName;
					row[Predicate1ColumnName] = invert ? FilterPredicate.Nnul : FilterPredicate.Null;
				});
			}

			private void AddQuery(ContainsTextQuery query, int groupNo, bool invert)
			{
				CreateNewRow(row =>
				{
					row[GroupNoColumnName] = groupNo;
					row[NameColumnName] = query.TokenName;
					row[Predicate1ColumnName] = invert ? FilterPredicate.NCnt : FilterPredicate.Cnts;
					// The pattern is trimmed before it is stored.
					row[TextColumnName] = query.Pattern?.Trim();
				});
			}

			private void AddQuery(DateTimeEqualsQuery query, int groupNo, bool invert)
			{
				CreateNewRow(row =>
				{
					row[GroupNoColumnName] = groupNo;
					row[NameColumnName] = query.TokenName;
					row[Predicate1ColumnName] = invert ? FilterPredicate.Neq : FilterPredicate.Eq;
					row[DateTime1ColumnName] = query.Value;
				});
			}

			private void AddQuery(DecimalEqualsQuery query, int groupNo, bool invert)
			{
				CreateNewRow(row =>
				{
					row[GroupNoColumnName] = groupNo;
					row[NameColumnName] = query.TokenName;
					row[Predicate1ColumnName] = invert ? FilterPredicate.Neq : FilterPredicate.Eq;
					row[Money1ColumnName] = query.Value;
				});
			}

			private void AddQuery(GuidEqualsQuery query, int groupNo, bool invert)
			{
				CreateNewRow(row =>
				{
					row[GroupNoColumnName] = groupNo;
					row[NameColumnName] = query.TokenName;
					row[Predicate1ColumnName] = invert ? FilterPredicate.Neq : FilterPredicate.Eq;
					row[GuidColumnName] = query.Value;
				});
			}

			private void AddQuery(NumberEqualsQuery query, int groupNo, bool invert)
			{
				CreateNewRow(row =>
				{
					row[GroupNoColumnName] = groupNo;
					row[NameColumnName] = query.TokenName;
					row[Predicate1ColumnName] = invert ? FilterPredicate.Neq : FilterPredicate.Eq;
					row[Integer1ColumnName] = query.Value;
				});
			}

			private void AddQuery(StringEqualsQuery query, int groupNo, bool invert)
			{
				CreateNewRow(row =>
				{
					row[GroupNoColumnName] = groupNo;
					row[NameColumnName] = query.TokenName;
					row[Predicate1ColumnName] = invert ? FilterPredicate.Neq : FilterPredicate.Eq;
					row[StringColumnName] = query.Value;
				});
			}

			/// <summary>
			/// A plain range is one row, with the lower-bound predicate in Predicate1 and the
			/// upper-bound one in Predicate2. A negated range becomes two rows in the same group,
			/// below From or above To, which shares the group the way OR members do. For example,
			/// NOT of a range that includes From and excludes To gives rows Lt From and Gte To.
			/// </summary>
			private void AddQuery(DateTimeRangeQuery query, int groupNo, bool invert)
			{
				if (!invert)
				{
					CreateNewRow(row =>
					{
						row[GroupNoColumnName] = groupNo;
						row[NameColumnName] = query.TokenName;
						row[Predicate1ColumnName] = query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightIncluded || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded
							? FilterPredicate.Gte
							: FilterPredicate.Gt;
						row[Predicate2ColumnName] = query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightIncluded || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded
							? FilterPredicate.Lte
							: FilterPredicate.Lt;
						row[DateTime1ColumnName] = query.From;
						row[DateTime2ColumnName] = query.To;
					});
				}
				else
				{
					CreateNewRow(row =>
					{
						row[GroupNoColumnName] = groupNo;
						row[NameColumnName] = query.TokenName;
						row[Predicate1ColumnName] = query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightIncluded || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded
							? FilterPredicate.Lt
							: FilterPredicate.Lte;
						row[DateTime1ColumnName] = query.From;
					});
					CreateNewRow(row =>
					{
						row[GroupNoColumnName] = groupNo;
						row[NameColumnName] = query.TokenName;
						row[Predicate1ColumnName] = query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightIncluded || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded
							? FilterPredicate.Gt
							: FilterPredicate.Gte;
						row[DateTime1ColumnName] = query.To;
					});
				}
			}

			/// <summary>
			/// Same mapping as the DateTime range, using the Money columns.
			/// </summary>
			private void AddQuery(DecimalRangeQuery query, int groupNo, bool invert)
			{
				if (!invert)
				{
					CreateNewRow(row =>
					{
						row[GroupNoColumnName] = groupNo;
						row[NameColumnName] = query.TokenName;
						row[Predicate1ColumnName] = query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightIncluded || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded
							? FilterPredicate.Gte
							: FilterPredicate.Gt;
						row[Predicate2ColumnName] = query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightIncluded || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded
							? FilterPredicate.Lte
							: FilterPredicate.Lt;
						row[Money1ColumnName] = query.From;
						row[Money2ColumnName] = query.To;
					});
				}
				else
				{
					CreateNewRow(row =>
					{
						row[GroupNoColumnName] = groupNo;
						row[NameColumnName] = query.TokenName;
						row[Predicate1ColumnName] = query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightIncluded || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded
							? FilterPredicate.Lt
							: FilterPredicate.Lte;
						row[Money1ColumnName] = query.From;
					});
					CreateNewRow(row =>
					{
						row[GroupNoColumnName] = groupNo;
						row[NameColumnName] = query.TokenName;
						row[Predicate1ColumnName] = query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightIncluded || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded
							? FilterPredicate.Gt
							: FilterPredicate.Gte;
						row[Money1ColumnName] = query.To;
					});
				}
			}

			/// <summary>
			/// Same mapping as the DateTime range, using the Integer columns.
			/// </summary>
			private void AddQuery(NumberRangeQuery query, int groupNo, bool invert)
			{
				if (!invert)
				{
					CreateNewRow(row =>
					{
						row[GroupNoColumnName] = groupNo;
						row[NameColumnName] = query.TokenName;
						row[Predicate1ColumnName] = query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightIncluded || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded
							? FilterPredicate.Gte
							: FilterPredicate.Gt;
						row[Predicate2ColumnName] = query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightIncluded || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded
							? FilterPredicate.Lte
							: FilterPredicate.Lt;
						row[Integer1ColumnName] = query.From;
						row[Integer2ColumnName] = query.To;
					});
				}
				else
				{
					CreateNewRow(row =>
					{
						row[GroupNoColumnName] = groupNo;
						row[NameColumnName] = query.TokenName;
						row[Predicate1ColumnName] = query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightIncluded || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded
							? FilterPredicate.Lt
							: FilterPredicate.Lte;
						row[Integer1ColumnName] = query.From;
					});
					CreateNewRow(row =>
					{
						row[GroupNoColumnName] = groupNo;
						row[NameColumnName] = query.TokenName;
						row[Predicate1ColumnName] = query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightIncluded || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded
							? FilterPredicate.Gt
							: FilterPredicate.Gte;
						row[Integer1ColumnName] = query.To;
					});
				}
			}

			/// <summary>
			/// The row is filled in before it is added, so the table never holds a half-set row.
			/// </summary>
			private void CreateNewRow(Action<DataRow> action)
			{
				DataRow row = NewRow();
				action(row);
				Rows.Add(row);
			}
		}

		/// <summary>
		/// Table-valued parameter of type [SearchEngine].[SearchTerms] for SearchTokens. It holds
		/// one row per distinct term cut to 128 characters, each with EqualsWeight 2.
		/// </summary>
		private class SearchTerms: DataTable
		{
			private const string TermColumnName = "Term";
			private const string EqualsWeightColumnName = "EqualsWeight";
			private const string LikeWeightColumnName = "LikeWeight";

			public SearchTerms(string[] terms)
			{
				Columns.Add(TermColumnName, typeof(string));
				Columns.Add(EqualsWeightColumnName, typeof(int));
				Columns.Add(LikeWeightColumnName, typeof(int));
				Add(terms);
			}

			private void Add(string[] terms)
			{
				// Fewer than two terms leave the table empty; SearchTokens still passes the whole
				// pattern as SearchText.
				if (terms.Length < 2)
				{
					return;
				}
				List<string> actual = new List<string>();
				for (int i = 0; i < terms.Length; i++)
				{
					string term = CutTerm(terms[i]);
					// Duplicates are found after cutting, so two long terms that share their first
					// 128 characters count as one.
					if (!actual.Contains(term))
					{
						actual.Add(term);
					}
				}
				for (int i = 0; i < actual.Count; i++)
				{
					string term = actual[i];
					DataRow row = NewRow();
					row[TermColumnName] = term.ToLower();
					row[EqualsWeightColumnName] = 2;
					// LikeWeight is 1 only on the last term and only when no duplicate was
					// dropped. For example, [red, car] gives 0 for red and 1 for car, while [red,
					// red, car] collapses to two rows with unequal counts, so both get 0.
					row[LikeWeightColumnName] = terms.Length == actual.Count && i == actual.Count - 1 ? 1 : 0;
					Rows.Add(row);
				}
			}

			private string CutTerm(string term)
			{
				return term.Length < 128 ? term : term.Substring(0, 128);
			}
		}

		/// <summary>
		/// Table-valued parameter of type [SearchEngine].[Sortings], with one row per token
		/// request: the lower-cased name, the sort field converted by ConvertSortingRule, and an
		/// Ascending flag.
		/// </summary>
		private class TokenNamesWithSortRule: DataTable
		{
			private const string NameColumnName = "Name";
			private const string ValueTypeColumnName = "ValueType";
			private const string AscendingColumnName = "Ascending";

			public TokenNamesWithSortRule()
			{
				Columns.Add(NameColumnName, typeof(string));
				Columns.Add(ValueTypeColumnName, typeof(string));
				Columns.Add(AscendingColumnName, typeof(bool));
			}

			internal void Add(TokensRequest tokenRequest)
			{
				CreateNewRow(row =>
				{
					row[NameColumnName] = tokenRequest.TokenName?.ToLower();
					row[ValueTypeColumnName] = ConvertSortingRule(tokenRequest.SortField)?.ToString();
					row[AscendingColumnName] = tokenRequest.SortDirection == SortDirection.Ascending;
				});
			}

			private void CreateNewRow(Action<DataRow> action)
			{
				DataRow row = NewRow();
				action(row);
				Rows.Add(row);
			}
		}

		private enum SortingFieldType
		{
			U, K, S, D, M, I
		}

		/// <summary>
		/// Builds the holders, conditions and requested-token tables and calls
		/// [SearchEngine].[SearchDocuments]. Documents are read from the first result set and their
		/// tokens from the second.
		/// </summary>
		public async Task<SearchDocumentsResponse> SearchDocuments(SearchDocumentsRequest request, CancellationToken cancellationToken)
		{
			await UpdateSchema(cancellationToken);
			string indexName = request.IndexName?.ToLower();
			DataTable holdersFilter = new DataTable();
			holdersFilter.Columns.Add("UID", typeof(Guid));
			// request.Holders must be non-null here. It is also passed to GetProfileId, which
			// sorts it in place.
			foreach (Guid holder in request.Holders)
			{
				holdersFilter.Rows.Add(holder);
			}
			DataTable tokenNamesFilter = new DataTable();
			tokenNamesFilter.Columns.Add("Name", typeof(string));
			// A null TokensToReturn gives an empty table.
			foreach (string name in (request.TokensToReturn ?? Enumerable.Empty<string>()))
			{
				tokenNamesFilter.Rows.Add(name);
			}
			Query query = Query.Parse(request.QueryExpression);
			ConditionalFilter filter = new ConditionalFilter();
			if (query != null)
			{
				query = Query.TransformToSimpleAndGroupsQuery(query);
				// A query that reduces to NOT always matches nothing, so the database is not
				// called. One that reduces to always leaves the conditions table empty.
				if (query is NotQuery notQuery && notQuery.Query is AllwaysQuery)
				{
					return new SearchDocumentsResponse { Documents = new DocumentInfo[0] };
				}
				if (query != null && !(query is AllwaysQuery))
				{
					filter.Convert(query);
				}
			}
			List<SearchDocumentResult> docs = new List<SearchDocumentResult>();
			using (SqlConnection connection = new SqlConnection(_connectionString))
			{
				connection.Open();
				using (SqlCommand command = connection.CreateCommand())
				{
					command.CommandTimeout = 30;
					command.CommandType = CommandType.StoredProcedure;
					command.CommandText = "[SearchEngine].[SearchDocuments]";
					command.AddStringParam("IndexName", indexName);
					command.AddTableParam("HoldersList", "[SearchEngine].[UIDs]", holdersFilter);
					command.AddTableParam("Conditions", "[SearchEngine].[Conditions]", filter);
					command.AddTableParam("TokenNames", "[SearchEngine].[Names]", tokenNamesFilter);
					command.AddStringParam("SortTokenName", request.SortTokenName);
					command.AddStringParam("SortingValueType", ConvertSortingRule(request.SortTokenField).ToString());
					command.AddBoolParam("AscendingSort", request.SortTokenDirection == SortDirection.Ascending);
					command.AddIntParam("Start", request.StartIndex);
					command.AddIntParam("Count", request.Count);
					command.AddGuidParam("ProfileUid", GetProfileId(request.Holders));
					SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
					while (reader.Read())
					{
						docs.Add(new SearchDocumentResult
						{
							DocumentId = reader.GetGuid(0),
							LastUpdateTime = reader.GetDateTime(1),
						});
					}
					// Document ids in the first result set must be unique; tokens from the second
					// set are attached by id.
					var docsDict = docs.ToDictionary(x => x.DocumentId);
					if (reader.NextResult())
					{
						while (reader.Read())
						{
							Guid documentId = reader.GetGuid(0);
							// A token row whose document id is absent from the first result set
							// throws KeyNotFoundException.
							SearchDocumentResult doc = docsDict[documentId];
							if (doc.Tokens == null)
							{
								doc.Tokens = new List<TokenResult>();
							}
							doc.Tokens.Add(new TokenResult
							{
								TokenId = reader.GetInt32(1),
								ValueId = reader.GetInt64(2),
								TokenName = reader.GetString(3),
								StringValue = reader.IsDBNull(4) ? null : reader.GetString(4),
								IntegerValue = reader.IsDBNull(5) ? (long?)null : reader.GetInt64(5),
								MoneyValue = reader.IsDBNull(6) ? (decimal?)null : reader.GetDecimal(6),
								DateTimeValue = reader.IsDBNull(7) ? (DateTime?)null : reader.GetDateTime(7),
								GuidValue = reader.IsDBNull(8) ? (Guid?)null : reader.GetGuid(8),
								Statistics = 0,
							});
						}
						reader.Close();
					}
					return new SearchDocumentsResponse
					{
						Documents = docs.Select(x => new DocumentInfo
						{
							Id = x.DocumentId,
							LastUpdateTime = x.LastUpdateTime,
							Tokens = x.Tokens == null ? null : x.Tokens.Select(t => new TokenInfo
							{
								Id = t.TokenId,
								TokenName = t.TokenName,
								StringValue = t.StringValue,
								DecimalValue = t.MoneyValue,
								GuidValue = t.GuidValue,
								DateTimeValue = t.DateTimeValue,
								NumberValue = t.IntegerValue,
								Statistics = t.Statistics,
							}).ToArray(),
						}).ToArray()
					};
				}
			}
		}

		/// <summary>
		/// Builds a profile Id from the holders.
		/// <para />
		/// 1. The holders are sorted.
		/// <para />
		/// 2. The initial profile Id is taken equal to the first holder.
		/// <para />
		/// 3. Each next holder ID is XORed with the formed profile Id, which is then mixed with its hash.
		/// </summary>
		private static Guid? GetProfileId(Guid[] holders)
		{
			Array.Sort(holders);
			if (holders == null || holders.Length == 0)
			{
				return null;
			}
			List<Guid> sorted = holders.ToList();
			// The result starts as the bytes of the smallest holder, so a single holder gives a
			// profile id equal to that holder.
			byte[] result = sorted[0].ToByteArray();
			for (int i = 1; i < sorted.Count; ++i)
			{
				// Holder i uses a rotation offset of i mod 16 and is XORed in rotated by that
				// offset; with i = 1, result[0] takes bytes[1] and result[15] takes bytes[0].
				int offset = i % 16;
				byte[] bytesI = sorted[i].ToByteArray();
				for (int j = 0; j < bytesI.Length; j++)
				{
					int offsetJ = j + offset;
					if (offsetJ > 15)
					{
						offsetJ -= 16;
					}
					result[j] ^= bytesI[offsetJ];
				}
				// The 8-byte hash of the running result is then XORed in at positions offset to
				// offset + 7, wrapping past 15. For i = 9 those positions are 9 to 15 and 0.
				byte[] hash = GetHash(result);
				for (int j = 0; j < hash.Length; j++)
				{
					int offsetH = j + offset;
					if (offsetH > 15)
					{
						offsetH -= 16;
					}
					result[offsetH] ^= hash[j];
				}
			}
			// Because the holders are sorted first, the same set of holders in any order yields
			// the same id.
			return new Guid(result);
		}

		/// <summary>
		/// Folds the bytes into a 64-bit value by adding each byte and then multiplying by a
		/// constant; in the default unchecked context the products wrap modulo 2^64. The 8 bytes
		/// come back in the machine's byte order.
		/// </summary>
		private static byte[] GetHash(byte[] bytes)
		{
			ulong p = 307445734568258791;
			for (int i = 0; i < bytes.Length; i++)
			{
				p += bytes[i];
				p *= 307445734568258799;
			}
			return BitConverter.GetBytes(p);
		}

		#endregion

		#region SearchTokens

		/// <summary>
		/// Finds token values that match a text pattern through
		/// [SearchEngine].[SearchTokensByTerm], filtered by holders and an optional documents
		/// query. Unlike the other search calls, it does not call UpdateSchema first.
		/// </summary>
		public async Task<SearchTokensResponse> SearchTokens(SearchTokensRequest request, CancellationToken cancellationToken)
		{
			// A null TokensRequests gives an empty result without touching the database.
			if (request.TokensRequests == null)
			{
				return new SearchTokensResponse { Tokens = new TokenInfo[0] };
			}
			string indexName = request.IndexName?.ToLower();
			DataTable holdersFilter = new DataTable();
			holdersFilter.Columns.Add("UID", typeof(Guid));
			foreach (Guid holder in request.Holders)
			{
				holdersFilter.Rows.Add(holder);
			}
			TokenNamesWithSortRule tokenNamesWithSortRule = new TokenNamesWithSortRule();
			foreach (TokensRequest tokenRequest in request.TokensRequests)
			{
				tokenNamesWithSortRule.Add(tokenRequest);
			}
			List<TokenResult> tokens = new List<TokenResult>();
			string pattern = request.Pattern?.ToLower();
			// No Pattern gives no terms. Commas, semicolons and whitespace separate the terms.
			string[] parts = (pattern ?? string.Empty).Split(_shortPunctuation, StringSplitOptions.RemoveEmptyEntries);
			SearchTerms searchTerms = new SearchTerms(parts);
			// A single Count goes to the procedure: the largest among the token requests. Max
			// throws on an empty TokensRequests array.
			int count = request.TokensRequests.Max(x => x.Count);
			Query query = Query.Parse(request.DocumentsFilter);
			ConditionalFilter filter = new ConditionalFilter();
			if (query != null)
			{
				query = Query.TransformToSimpleAndGroupsQuery(query);
				if (query is NotQuery notQuery && notQuery.Query is AllwaysQuery)
				{
					return new SearchTokensResponse { Tokens = new TokenInfo[0] };
				}
				if (query != null && !(query is AllwaysQuery))
				{
					filter.Convert(query);
				}
			}
			using (SqlConnection connection = new SqlConnection(_connectionString))
			{
				connection.Open();
				using (SqlCommand command = connection.CreateCommand())
				{
					command.CommandTimeout = 30;
					command.CommandType = CommandType.StoredProcedure;
					command.CommandText = "[SearchEngine].[SearchTokensByTerm]";
					command.AddStringParam("IndexName", indexName);
					// The whole lower-cased pattern is sent as SearchText, alongside the table of
					// split terms.
					command.AddStringParam("SearchText", pattern);
					command.AddTableParam("SearchTerms", "[SearchEngine].[SearchTerms]", searchTerms);
					command.AddTableParam("HoldersList", "[SearchEngine].[UIDs]", holdersFilter);
					command.AddTableParam("Conditions", "[SearchEngine].[Conditions]", filter);
					command.AddTableParam("TokenNamesWithSortRule", "[SearchEngine].[Sortings]", tokenNamesWithSortRule);
					command.AddIntParam("Count", count);
					command.AddGuidParam("ProfileUid", GetProfileId(request.Holders));
					SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
					while (reader.Read())
					{
						tokens.Add(new TokenResult
						{
							TokenId = reader.GetInt32(0),
							ValueId = reader.GetInt64(1),
							TokenName = reader.GetString(2),
							StringValue = reader.IsDBNull(3) ? null : reader.GetString(3),
							IntegerValue = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
							MoneyValue = reader.IsDBNull(5) ? (decimal?)null : reader.GetDecimal(5),
							DateTimeValue = reader.IsDBNull(6) ? (DateTime?)null : reader.GetDateTime(6),
							GuidValue = reader.IsDBNull(7) ? (Guid?)null : reader.GetGuid(7),
							Statistics = reader.GetInt32(8)
						});
					}
					reader.Close();
					return new SearchTokensResponse
					{
						Tokens = tokens.Select(x => new TokenInfo
						{
							Id = x.TokenId,
							ValueId = x.ValueId,
							TokenName = x.TokenName,
							StringValue = x.StringValue,
							DecimalValue = x.MoneyValue,
							GuidValue = x.GuidValue,
							DateTimeValue = x.DateTimeValue,
							NumberValue = x.IntegerValue,
							Statistics = x.Statistics
						}).ToArray()
					};
				}
			}
		}

		/// <summary>
		/// Maps each listed TokenSortField to a SortingFieldType member. Any other value falls back
		/// to K, the same as Id, so the nullable result is never null here.
		/// </summary>
		private static SortingFieldType? ConvertSortingRule(TokenSortField sortField)
		{
			switch (sortField)
			{
				case TokenSortField.Id:
					return SortingFieldType.K;
				case TokenSortField.Statistic:
					return SortingFieldType.U;
				case TokenSortField.NumberValue:
					return SortingFieldType.I;
				case TokenSortField.StringValue:
					return SortingFieldType.S;
				case TokenSortField.DateTimeValue:
					return SortingFieldType.D;
				case TokenSortField.DecimalValue:
					return SortingFieldType.M;
			}
			return SortingFieldType.K;
		}
		#endregion

		#region TokensByNames

		/// <summary>
		/// Returns token values for the requested names through
		/// [SearchEngine].[SearchTokensByTypes], filtered by holders and an optional documents
		/// query. The work runs on the thread pool with a synchronous reader.
		/// </summary>
		public async Task<TokensByNamesResponse> TokensByNames(TokensByNamesRequest request, CancellationToken cancellationToken)
		{
			await UpdateSchema(cancellationToken);
			return await Task.Run(() =>
			{
				string indexName = request.IndexName?.ToLower();
				DataTable holdersFilter = new DataTable();
				holdersFilter.Columns.Add("UID", typeof(Guid));
				foreach (Guid holder in request.Holders)
				{
					holdersFilter.Rows.Add(holder);
				}
				TokenNamesWithSortRule tokenIdsWithSortRule = new TokenNamesWithSortRule();
				foreach (TokensRequest tokenRequest in request.TokensRequests)
				{
					tokenIdsWithSortRule.Add(tokenRequest);
				}

				Query query = Query.Parse(request.DocumentsFilter);
				ConditionalFilter filter = new ConditionalFilter();
				if (query != null)
				{
					query = Query.TransformToSimpleAndGroupsQuery(query);
					if (query is NotQuery notQuery && notQuery.Query is AllwaysQuery)
					{
						return new TokensByNamesResponse
						{
							Tokens = new TokenInfo[0]
						};
					}
					if (query != null && !(query is AllwaysQuery))
					{
						filter.Convert(query);
					}
				}
				List<TokenResult> tokens = new List<TokenResult>();
				using (SqlConnection connection = new SqlConnection(_connectionString))
				{
					connection.Open();
					using (SqlCommand command = connection.CreateCommand())
					{
						command.CommandTimeout = 30;
						command.CommandType = CommandType.StoredProcedure;
						command.CommandText = "[SearchEngine].[SearchTokensByTypes]";
						command.AddStringParam("IndexName", indexName);
						command.AddTableParam("HoldersList", "[SearchEngine].[UIDs]", holdersFilter);
						command.AddTableParam("Conditions", "[SearchEngine].[Conditions]", filter);
						command.AddTableParam("TokenNamesWithSortRule", "[SearchEngine].[Sortings]", tokenIdsWithSortRule);
						// As in SearchTokens, the largest Count among the requests is sent once
						// for all of them.
						command.AddIntParam("Count", request.TokensRequests.Max(x => x.Count));
						command.AddGuidParam("ProfileUid", GetProfileId(request.Holders));
						SqlDataReader reader = command.ExecuteReader();
						while (reader.Read())
						{
							tokens.Add(new TokenResult
							{
								TokenId = reader.GetInt32(0),
								ValueId = reader.GetInt64(1),
								TokenName = reader.GetString(2),
								StringValue = reader.IsDBNull(3) ? null : reader.GetString(3),
								IntegerValue = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
								MoneyValue = reader.IsDBNull(5) ? (decimal?)null : reader.GetDecimal(5),
								DateTimeValue = reader.IsDBNull(6) ? (DateTime?)null : reader.GetDateTime(6),
								GuidValue = reader.IsDBNull(7) ? (Guid?)null : reader.GetGuid(7),
								Statistics = reader.GetInt32(8)
							});
						}
						reader.Close();
						return new TokensByNamesResponse
						{
							Tokens = tokens.Select(x => new TokenInfo
							{
								Id = x.TokenId,
								ValueId = x.ValueId,
								TokenName = x.TokenName,
								StringValue = x.StringValue,
								DecimalValue = x.MoneyValue,
								GuidValue = x.GuidValue,
								DateTimeValue = x.DateTimeValue,
								NumberValue = x.IntegerValue,
								Statistics = x.Statistics
							}).ToArray()
						};
					}
				}
			});
		}

		#endregion

		/// <summary>
		/// Filters the same way as SearchDocuments but calls [SearchEngine].[CountDocuments] for a
		/// single number; a query that reduces to NOT always returns 0 without a database call.
		/// </summary>
		public async Task<CountDocumentsResponse> CountDocuments(CountDocumentsRequest request, CancellationToken cancellationToken)
		{
			await UpdateSchema(cancellationToken);
			string indexName = request.IndexName?.ToLower();
			DataTable holdersFilter = new DataTable();
			holdersFilter.Columns.Add("UID", typeof(Guid));
			foreach (Guid holder in request.Holders)
			{
				holdersFilter.Rows.Add(holder);
			}
			Query query = Query.Parse(request.QueryExpression);
			ConditionalFilter filter = new ConditionalFilter();
			if (query != null)
			{
				query = Query.TransformToSimpleAndGroupsQuery(query);
				if (query is NotQuery notQuery && notQuery.Query is AllwaysQuery)
				{
					return new CountDocumentsResponse { DocumentsCount = 0 };
				}
				if (query != null && !(query is AllwaysQuery))
				{
					filter.Convert(query);
				}
			}
			int result = 0;
			using (SqlConnection connection = new SqlConnection(_connectionString))
			{
				connection.Open();
				using (SqlCommand command = connection.CreateCommand())
				{
					command.CommandTimeout = 60;
					command.CommandType = CommandType.StoredProcedure;
					command.CommandText = "[SearchEngine].[CountDocuments]";
					command.AddStringParam("IndexName", indexName);
					command.AddTableParam("HoldersList", "[SearchEngine].[UIDs]", holdersFilter);
					command.AddTableParam("Conditions", "[SearchEngine].[Conditions]", filter);
					command.AddGuidParam("ProfileUid", GetProfileId(request.Holders));
					// The scalar is unboxed straight to int, so the procedure must return an int;
					// a null or another type throws.
					result = (int)await command.ExecuteScalarAsync(cancellationToken);
				}
			}
			return new CountDocumentsResponse
			{
				DocumentsCount = result
			};
		}
	}
}
