/*
 * Reduces typed values to 64-bit value ids and offers the entry points for declaring indexes and
 * reaching providers. Each GenerateValueId overload returns NullValueId for null. Otherwise
 * integers, booleans and enums become longs, floating and decimal numbers become double bits,
 * dates become ticks, Guids are folded to half their bytes, and strings are hashed. ProtectId then
 * shifts results that fit in the 32-bit int range out of it, the range IsValueId excludes.
 */
using System.Text;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.InMemory;
using Cyriren.SearchEngine.PublicInMemory;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Caching.Memory;

namespace Cyriren.SearchEngine;

public static class SearchEngine
{
	public static readonly Guid PublicHolder = new Guid(0x99999999, 0x7877, 0x409A, 0xB0, 0x7, 0xFB, 0xD3, 0x15, 0x3B, 0x24, 0xA5);
	internal static readonly Guid[] PublicHolderArray = new[] { PublicHolder };

	public static SearchIndexDefinitionBuilder DeclareIndex(string indexName)
	{
		return new SearchIndexDefinitionBuilder().Name(indexName);
	}

	/// <summary>
	/// Lies below int.MinValue, so IsValueId accepts it and ProtectId returns it unchanged.
	/// </summary>
	internal static readonly long NullValueId = long.MinValue + int.MaxValue;
	internal static readonly int MaxStringValueLength = 300;

	public static readonly SearchEngineProviders Providers = new SearchEngineProviders();

	public static long GenerateValueId(decimal? value)
	{
		if (value == null) return NullValueId;
		// Works on the bits of the double: 1.0 has large raw bits and passes ProtectId unchanged,
		// while 0.0 has bits 0 and gets shifted.
		return ProtectId(BitConverter.DoubleToInt64Bits((double)value.Value));
	}
	public static long GenerateValueId(double? value)
	{
		if (value == null) return NullValueId;
		// NaN, infinity and values past the decimal range have no decimal form; their own bits
		// give the id.
		if (!double.IsFinite(value.Value) || Math.Abs(value.Value) >= (double)decimal.MaxValue)
			return ProtectId(BitConverter.DoubleToInt64Bits(value.Value));
		// Routed through decimal so that float, double and decimal values that are equal give one
		// id.
		return GenerateValueId((decimal?)value.Value);
	}
	public static long GenerateValueId(float? value)
	{
		if (value == null) return NullValueId;
		if (!float.IsFinite(value.Value) || Math.Abs(value.Value) >= (float)decimal.MaxValue)
			return GenerateValueId((double?)value.Value);
		return GenerateValueId((decimal?)value.Value);
	}
	public static long GenerateValueId(long? value)
	{
		if (value == null) return NullValueId;
		return ProtectId(value.Value);
	}
	public static long GenerateValueId(byte? value)
	{
		if (value == null) return NullValueId;
		return GenerateValueId((long?)value.Value);
	}
	public static long GenerateValueId(int? value)
	{
		if (value == null) return NullValueId;
		return GenerateValueId((long?)value.Value);
	}

	public static long GenerateValueId(short? value)
	{
		if (value == null) return NullValueId;
		return GenerateValueId((long?)value.Value);
	}
	public static long GenerateValueId(bool? value)
	{
		if (value == null) return NullValueId;
		return GenerateValueId(value.Value ? 1L : 0L);
	}
	public static long GenerateValueId<T>(T? value) where T : struct, Enum
	{
		if (value == null) return NullValueId;
		// Enums of any underlying type are reduced to their number.
		return GenerateValueId(Convert.ToInt64(value.Value));
	}
	public static long GenerateValueId(DateTime? value)
	{
		return ProtectId(value == null ? NullValueId : value.Value.Ticks);
	}
	public static long GenerateValueId(DateTimeOffset? value)
	{
		if (value == null) return NullValueId;
		// Only the clock time is used and the offset is dropped, so equal local times with
		// different offsets share an id.
		return GenerateValueId(value.Value.DateTime);
	}
	public static long GenerateValueId(Guid? value)
	{
		if (value == null) return NullValueId;
		var guidBytes = value.Value.ToByteArray();
		// Folds the 16 bytes into 8 by XORing byte i with byte 15 - i across the first half.
		for (int i = 0; i < 8; i++)
		{
			guidBytes[i] = (byte)(guidBytes[15 - i] ^ guidBytes[i]);
		}

		return ProtectId(BitConverter.ToInt64(guidBytes, 0));
	}

	public static long GenerateValueId(string value)
	{
		if (value == null) return NullValueId;
		// Multiply-add hash over the UTF-16 chars with unsigned wraparound; case matters, so "A"
		// and "a" get different ids.
		ulong hash = 307445734568258791;
		for (int i = 0; i < value.Length; i++)
		{
			hash += value[i];
			hash *= 307445734568258799;
		}
		return ProtectId(BitConverter.ToInt64(BitConverter.GetBytes(hash), 0));
	}
	public static bool IsValueId(long value)
	{
		// True for anything outside the 32-bit int range, which covers NullValueId and the ids
		// ProtectId shifts.
		return value < int.MinValue || value > int.MaxValue;
	}

	private static readonly int _diffuse = 268435455;
	private static long ProtectId(long valueId)
	{
		if (valueId <= int.MaxValue && valueId >= int.MinValue)
		{
			// The offset depends on the id: 0 maps to long.MaxValue - 4 * int.MaxValue and 1 to
			// long.MaxValue - 5 * int.MaxValue + 1, both far above int.MaxValue.
			var result = long.MaxValue - int.MaxValue * (4 + (valueId % _diffuse));
			result += valueId;
			return result;
		}
		return valueId;
	}
}
