// Stand-in for the host's media-library helper assembly (Ellemex.Framework.MediaLibrary.Helper):
// the stack-trace logger and the thread that user settings are saved on.
using System;
using System.Diagnostics;

namespace Ellemex.Framework.MediaLibrary.Helper
{
    /// <summary>Logs caught exceptions to the trace output.</summary>
    public sealed class MHStackTrace
    {
        public static MHStackTrace Instance { get; } = new MHStackTrace();

        public void Trace(Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(ex?.ToString());
        }
    }

    /// <summary>Runs the work that reads or writes user.config one piece at a time.</summary>
    public sealed class UserConfigThreadWithDispatcher
    {
        private readonly object guard = new object();

        public static UserConfigThreadWithDispatcher Instance { get; } = new UserConfigThreadWithDispatcher();

        public void Invoke(Action action)
        {
            lock (guard)
            {
                action();
            }
        }
    }
}
