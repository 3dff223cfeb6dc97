/*
 * Lets a string be converted to a Term inline, with split rule Auto by default.
 */
using System.Diagnostics.CodeAnalysis;
using Cyriren.SearchEngine;

namespace Cyriren.SearchEngine;

public static class TermExtentionMethods
{
	public static Term ToTerm( this string str, TermSplitRule splitRule = TermSplitRule.Auto )
	{
		return new Term( str, splitRule );
	}
}
