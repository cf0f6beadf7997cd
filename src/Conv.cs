namespace StickHead
{
    /// <summary>
    /// Tolerant primitive conversion for untyped <c>object</c> values. A direct cast would throw
    /// <see cref="System.InvalidCastException"/> on an unexpected boxed type; this returns <c>0</c>
    /// instead so the caller can simply fall back.
    /// </summary>
    internal static class Conv
    {
        /// <summary>
        /// Fractional values truncate toward zero: 2.9f gives 2 and -2.9 gives -2. A boxed type not
        /// listed here, such as byte or long, yields 0.
        /// </summary>
        public static int I(object o)
        {
            try
            {
                if (o == null) return 0;
                if (o is int) return (int)o;
                if (o is float) return (int)(float)o;
                if (o is double) return (int)(double)o;
                // Parsing follows the current culture; text that fails to parse yields 0.
                if (o is string) return int.TryParse((string)o, out int n) ? n : 0;
            }
            catch { }
            return 0;
        }

        public static float F(object o)
        {
            try
            {
                if (o == null) return 0f;
                if (o is float) return (float)o;
                if (o is int) return (int)o;
                if (o is double) return (float)(double)o;
                if (o is byte) return (byte)o;
                if (o is string) return float.TryParse((string)o, out float f) ? f : 0f;
            }
            catch { }
            return 0f;
        }

        /// <summary>Element accessor that never throws and defaults to 0 (or 0f).</summary>
        public static int I(object[] a, int i)
        {
            // A null array or an index past either end reads as 0, so missing trailing elements
            // act as zeros.
            return a == null || i < 0 || i >= a.Length ? 0 : I(a[i]);
        }

        public static float F(object[] a, int i)
        {
            return a == null || i < 0 || i >= a.Length ? 0f : F(a[i]);
        }
    }
}
