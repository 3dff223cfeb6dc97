/*
 * Holds a mutable list of ranked expressions that starts empty rather than null.
 */
namespace Cyriren.SearchEngine.Api;

using System.Collections.Generic;

public class RankedQueryExpressionGroup
{
    public IList<RankedQueryExpression> RankedQueryExpressions { get; set; } = new List<RankedQueryExpression>();
}
