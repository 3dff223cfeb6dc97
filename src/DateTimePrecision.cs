namespace Cyriren.SearchEngine
{
    /// <summary>
    /// Members are ordered from no rounding to the coarsest truncation.
    /// </summary>
    public enum DateTimePrecision
    {
        None,     // no rounding
        Second,   // truncate milliseconds
        Minute,   // truncate seconds + milliseconds
        Hour,     // truncate to the hour
        Day       // truncate to the day
    }
}
