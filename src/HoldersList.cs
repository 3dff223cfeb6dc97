/*
 * A read-only view over a set of holder Guids with order-independent equality and hashing, built
 * directly or through implicit conversions. Null arrays, lists and sets convert to Any, which is a
 * null reference, and empty ones convert to the shared Empty instance, so callers must tell the
 * two apart by a null test.
 */
using System.Collections;

namespace Cyriren.SearchEngine;

public class HoldersList: IReadOnlyCollection<Guid>
{
    /// <summary>
    /// Any is a null reference, so a value equal to Any has no members to call; code receiving a
    /// HoldersList must test it for null first.
    /// </summary>
    public static readonly HoldersList Any = null;
    public static readonly HoldersList Empty = new HoldersList(new HashSet<Guid>());
    private static readonly int _hashBase = "Hash Base".GetHashCode();

    private readonly HashSet<Guid> _holders;

    /// <summary>
    /// Keeps the given set itself rather than a copy, so later changes to that set show through
    /// this list.
    /// </summary>
    public HoldersList(HashSet<Guid> holders)
    {
        this._holders = holders;
    }
    public HoldersList(IEnumerable<Guid> holders)
    {
        this._holders = new HashSet<Guid>(holders);
    }
    public HoldersList(params Guid[] holders)
    {
        this._holders = new HashSet<Guid>(holders);
    }

    public int Count => _holders.Count;

    public IEnumerator<Guid> GetEnumerator()
    {
        return _holders.GetEnumerator();
    }
    IEnumerator IEnumerable.GetEnumerator()
    {
        return _holders.GetEnumerator();
    }

    public static implicit operator HoldersList(Guid[] holders)
    {
        if (holders == null) return Any;
        if (holders.Length == 0) return Empty;
        return new HoldersList(holders);
    }
    public static implicit operator HoldersList(List<Guid> holders)
    {
        if (holders == null) return Any;
        if (holders.Count == 0) return Empty;
        return new HoldersList(holders);
    }
    public static implicit operator HoldersList(HashSet<Guid> holders)
    {
        if (holders == null) return Any;
        if (holders.Count == 0) return Empty;
        return new HoldersList(holders);
    }
    public static implicit operator HoldersList(Guid holder)
    {
        return new HoldersList(holder);
    }
    /// <summary>
    /// Unlike the collection conversions, a null Guid? becomes Empty, not Any.
    /// </summary>
    public static implicit operator HoldersList(Guid? holder)
    {
        return holder.HasValue ? new HoldersList(holder.Value) : Empty;
    }

    public override bool Equals(object obj)
    {
        HoldersList other = obj as HoldersList;

        return other != null && this._holders.SetEquals(other._holders);
    }
    public override int GetHashCode()
    {
        int result = _hashBase;

        foreach (Guid holder in _holders)
        {
            // XOR ignores order, which matches SetEquals: sets {a, b} and {b, a} hash alike, and
            // an empty set hashes to the base value.
            result = result ^ holder.GetHashCode();
        }

        return result;
    }
}
