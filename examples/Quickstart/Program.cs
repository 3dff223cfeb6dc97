/*
 * Declares a "books" index over the Book record, with its Id as document id, Title as a text
 * token, and Genre and Year as string and number tokens. It loads three books into an in-memory
 * engine and searches for titles containing "sea" from before 1960, asking for the Genre and Year
 * tokens back. It then counts science books and lists each Genre token with its statistic.
 */
using Cyriren.SearchEngine;

var definition = SearchEngine.DeclareIndex("books")
    .Document<Book>()
        .Id(x => x.Id)
        .TextToken(x => x.Title).X
        .Token(x => x.Genre).String(x => x).X
        .Token(x => x.Year).Number(x => x).X
    .X_document
    .BuildIndexDefinition();

var index = await SearchEngine.Providers.GetInMemoryProvider().SetupIndex(definition);
await index.PutDocuments(new List<Book>
{
    new(Guid.NewGuid(), "The Old Man and the Sea", "novel", 1952),
    new(Guid.NewGuid(), "A Brief History of Time", "science", 1988),
    new(Guid.NewGuid(), "The Sea Around Us", "science", 1951),
});

var context = index.GetSearchContext();
// Both conditions must hold, and two sample books meet them: 1952 and 1951, each with "Sea" in the
// title. Only the Genre and Year tokens are requested, which is why the loop reads just those two.
foreach (var book in await context.SearchDocuments(d => d["Title"].ContainsText("sea") & d["Year"] < 1960L, 0, 10, "Genre", "Year"))
{
    Console.WriteLine($"{book.GetSingleToken("Year").NumberValue} {book.GetSingleToken("Genre").StringValue}: {book.DocumentId}");
}
// Two of the three sample books have the genre "science".
Console.WriteLine($"science books: {await context.CountDocuments(d => d["Genre"] == "science")}");
foreach (var genre in await context.GetTokensByName("Genre"))
{
    Console.WriteLine($"{genre.StringValue}: {genre.Statistic}");
}

/// <summary>
/// Id is the document id chosen by .Id(x =&gt; x.Id) in the declaration above.
/// </summary>
record Book(Guid Id, string Title, string Genre, long Year);
