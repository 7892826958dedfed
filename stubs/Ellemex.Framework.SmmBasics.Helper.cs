// Stand-in for the host's basics helper assembly (Ellemex.Framework.SmmBasics.Helper): debug text
// of values.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace Ellemex.Framework.SmmBasics.Helper
{
    public static class DebugHelper
    {
        /// <summary>The value as text for a log line: "null", or sequences as "[a, b]".</summary>
        public static string DebugString<T>(this T value)
        {
            if (value == null)
            {
                return "null";
            }
            if (value is IEnumerable sequence && !(value is string))
            {
                return "[" + string.Join(", ", sequence.Cast<object>().Select(DebugString)) + "]";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
