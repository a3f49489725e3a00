namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    /// <summary>
    /// Two item tuple
    /// </summary>
    internal class Tuple<T1, T2>
    {
        private readonly T1 item1;
        private readonly T2 item2;

        /// <summary>
        /// Constructor.
        /// </summary>
        public Tuple(T1 item1, T2 item2)
        {
            this.item1 = item1;
            this.item2 = item2;
        }

        /// <summary>
        /// Value of first item in tuple.
        /// </summary>
        public T1 Item1
        {
            get { return this.item1; }
        }

        /// <summary>
        /// Value of second item in tuple.
        /// </summary>
        public T2 Item2
        {
            get { return this.item2; }
        }
    }

    /// <summary>
    /// Helper class to create tuples.
    /// </summary>
    internal static class Tuple
    {
        /// <summary>
        /// Creates a tuple from items.
        /// </summary>
        public static Tuple<T1, T2> Create<T1, T2>(T1 item1, T2 item2)
        {
            return new Tuple<T1, T2>(item1, item2);
        }
    }
}
