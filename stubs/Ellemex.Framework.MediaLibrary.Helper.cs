// Stand-in for the host's media-library helper assembly (Ellemex.Framework.MediaLibrary.Helper):
// the stack-trace logger, the thread that user settings are saved on, the removal of a damaged
// user.config, and the host's folder for application data.
using System;
using System.Diagnostics;
using System.IO;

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

    public static class UserConfigValidation
    {
        /// <summary>Deletes a damaged user.config so that the defaults load on the next start.</summary>
        public static void RemoveConfigFile(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName) && System.IO.File.Exists(fileName))
            {
                System.IO.File.Delete(fileName);
            }
        }
    }

    public static class DefaultSettings
    {
        /// <summary>The host's folder under the user's local application data; it is created if missing.</summary>
        public static string BaseDirectoryForAppData
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ellemex", "MediaHub");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
