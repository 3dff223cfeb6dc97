/*
 * Keeps a searchable in-memory copy of a document set and refreshes it as documents change. Create
 * builds a new engine, index and size estimate from scratch. Update either patches the existing
 * engine in place or falls back to Create when the estimated waste or total size gets too large.
 * When an adapter is present, token ids are renumbered densely and every update is a full rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyriren.SearchEngine.PublicInMemory;

namespace Cyriren.SearchEngine.Caching;
using Cyriren.SearchEngine.Api;

internal sealed class QueryCacheSnapshot
{
    public const string Name="query-cache.1";
    public required Api.ISearchEngine Engine{get;init;}
    public required Dictionary<Guid,DocumentInfo>Documents{get;init;}
    public required long EstimatedBytes{get;init;}
    /// <summary>
    /// Estimated bytes of replaced document versions carried since the last full rebuild.
    /// </summary>
    public long ObsoleteEstimatedBytes{get;init;}
    IQueryCacheAdapter?Adapter{get;init;}

    internal static async Task<QueryCacheSnapshot>Create(IEnumerable<DocumentInfo>source,string[]names,IQueryCacheAdapter?adapter=null)
    {
        // Duplicate document Ids make ToDictionary throw.
        var documents=source.ToDictionary(d=>d.Id);
        Api.ISearchEngine engine=new PublicInMemorySearchEngine();
        // Numbers distinct token ids from 1 in first-seen order, e.g. ids 900, 42, 900 map to
        // 900→1 and 42→2.
        var ids=adapter==null?null:documents.Values.SelectMany(d=>d.Tokens).Select(t=>t.Id)
            .Distinct().Select((id,i)=>(id,i+1)).ToDictionary(x=>x.Item1,x=>x.Item2);
        await engine.CreateIndex(new(){IndexName=Name,TokenNames=names},default);
        await engine.PutDocuments(new(){IndexName=Name,Documents=[.. documents.Values.OrderBy(d=>d.SourceOrder).Select(d=>Project(d,ids,adapter?.ToProjectionOrder(d.SourceOrder!.Value)))]},default);
        // The adapter receives the reverse map (new number → original id).
        return new() { Engine= adapter?.AdaptQueryCache(engine,ids!.ToDictionary(x=>x.Value,x=>x.Key),documents)??engine,Documents=documents,EstimatedBytes=Estimate(documents.Values),Adapter=adapter };
    }
    static Document Project(DocumentInfo d,Dictionary<long,int>?ids=null,int?order=null)
        => new()
        {
            Id=d.Id,Holders=SearchEngine.PublicHolderArray,SourceOrder=order??d.SourceOrder,SourceCreationTime=d.LastUpdateTime,
            Tokens=[.. d.Tokens.Select(t=>new Token
            {
                SourceTokenId=ids==null?checked((int)t.Id):ids[t.Id],TokenName=t.TokenName,ValueId=t.ValueId,
                StringValue=t.StringValue,NumberValue=t.NumberValue,DecimalValue=t.DecimalValue,
                DateTimeValue=t.DateTimeValue,GuidValue=t.GuidValue,
                Terms=[.. t.Terms.Select(s=>new Term{Value=s,SplitRule=TermSplitRule.Solid})]
            })]
        };

    internal async Task<QueryCacheSnapshot>Update(
        Dictionary<Guid,DocumentInfo>next,Guid[]changedIds,string[] names,long maximumBytes)
    {
        // With an adapter, token numbering spans the whole set, so it is rebuilt rather than
        // patched.
        if(Adapter!=null)return await Create(next.Values,names,Adapter);
        var obsolete=this.ObsoleteEstimatedBytes;
        foreach(var id in changedIds)if(Documents.TryGetValue(id,out var old))
            obsolete+=Estimate([old]) - 16 * 1024;
        var live=Estimate(next.Values);
        // Rebuilds when over budget or when waste exceeds half the live size; e.g. live 100 KiB
        // tolerates up to 50 KiB obsolete.
        if(live+obsolete>maximumBytes||obsolete>Math.Max(32*1024L,live/2))
            return await Create(next.Values,names);
        // Deletes first any changed document that vanished or whose order, time or token id
        // sequence differs. The others are only put again.
        var removed=changedIds.Where(id=>Documents.TryGetValue(id,out var old)&&
            (!next.TryGetValue(id,out var current)||current.SourceOrder!=old.SourceOrder||
            current.LastUpdateTime!=old.LastUpdateTime||
            !old.Tokens.Select(t=>t.Id).SequenceEqual(current.Tokens.Select(t=>t.Id)))).ToArray();
        if(removed.Length!=0)
            await Engine.DeleteDocuments(new(){IndexName=Name,DocumentIds=removed},default);
        var changed=changedIds.Where(next.ContainsKey).Select(id=>Project(next[id])).ToArray();
        if(changed.Length!=0)await Engine.PutDocuments(new(){IndexName=Name,Documents=changed},default);
        return new(){Engine=Engine,Documents=next,EstimatedBytes=live+obsolete,ObsoleteEstimatedBytes=obsolete};
    }

    internal static long Estimate(IEnumerable<DocumentInfo>documents)
    {
        // Base cost; e.g. one document with one token named "abcd" and no values or terms gives
        // 16384+512+512+8 = 17416.
        long bytes=16*1024;
        foreach(var document in documents)
        {
            bytes+=512;
            foreach(var token in document.Tokens)
                bytes+=512+4L*(token.StringValue?.Length??0)+2L*token.TokenName.Length+
                    (token.Terms?.Sum(s=>128L+4L*s.Length)??0);
        }
        return bytes;
    }
    /// <summary>
    /// Requires an order in [0, int.MaxValue), an empty Id exactly when the order is 0, and token
    /// ids that fit an int.
    /// </summary>
    internal static bool Complete(DocumentInfo document,bool signedTokenIds=false)
        => document.SourceOrder is >=0 and<int.MaxValue and var order&&
            (document.Id==Guid.Empty)==(order==0)&&
        document.Tokens.All(t=>t.Terms!=null&&t.Id<=int.MaxValue&&(signedTokenIds?t.Id>=int.MinValue:t.Id>0)&&
            SearchEngine.IsValueId(t.ValueId)&&t.TextValue==null);
}
