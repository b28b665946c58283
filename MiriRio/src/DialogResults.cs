/*
 * Generic classes that hold one or two typed values with public setters, so code given a holder
 * can replace its values and whoever keeps the same holder reads the new ones.
 */
namespace MiriRio
{
    /// <summary>
    /// Holders a dialog fills in with what the user chose.
    /// </summary>
    [ClassName("DialogResults")]
    public static class DialogResults
    {
        public class Generic<T>
        {
            public T Value { get; set; }

            public Generic(T value)
            {
                Value = value;
            }
        }

        /// <summary>
        /// A pair of values, each of its own type, set and replaced separately.
        /// </summary>
        public class Generic<T1, T2>
        {
            public T1 Value1 { get; set; }
            public T2 Value2 { get; set; }

            public Generic(T1 value1, T2 value2)
            {
                Value1 = value1;
                Value2 = value2;
            }
        }
    }
}
