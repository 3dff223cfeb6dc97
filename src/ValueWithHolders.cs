namespace Cyriren.SearchEngine
{
    /// <summary>
    /// Pairs a token value with the holders list attached to it.
    /// </summary>
    public struct ValueWithHolders<T>
    {
        public T Value { get; set; }
        public HoldersList Holders { get; set; }

        /// <summary>
        /// Lets a getter return a bare T where ValueWithHolders&lt;T&gt; is expected; its holders
        /// are then HoldersList.Any.
        /// </summary>
        public static implicit operator ValueWithHolders<T>(T value) => new ValueWithHolders<T>
        {
            Value = value,
            Holders = HoldersList.Any
        };
    }
}
