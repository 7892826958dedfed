// Stand-in for the host base library's diagnostics (Ellemex.Library.Diagnostics): marks in the trace
// output.
namespace Ellemex.Library.Diagnostics
{
    public static class Trace
    {
        /// <summary>Writes the mark, with the time, to the trace output.</summary>
        public static void SetMark(string mark)
        {
            System.Diagnostics.Trace.WriteLine(System.DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " " + mark);
        }
    }
}
