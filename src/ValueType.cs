/*
 * Kinds of main token value. Within this namespace, this enum hides System.ValueType.
 */
namespace Cyriren.SearchEngine
{
    public enum ValueType
    {
        String,
        Text,
        Guid,
        Decimal,
        Number,
        DateTime
    }
}
