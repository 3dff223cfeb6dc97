/*
 * Hands the base provider a factory that builds an MSSQLSearchEngine from the given connection
 * string, and adds DestroyEngine, which gets an engine from that factory and awaits its Destroy
 * with the caller's cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.MSSQL;

namespace Cyriren.SearchEngine
{
    public class SqlSearchEngineProvider : SearchEngineProvider
    {
        public SqlSearchEngineProvider(string connectionString) : base(() => new MSSQLSearchEngine(connectionString))
        {
        }

        public async Task DestroyEngine(CancellationToken cancellationToken = default(CancellationToken))
        {
            await (EngineFactory() as MSSQLSearchEngine).Destroy(cancellationToken);
        }
    }
}
