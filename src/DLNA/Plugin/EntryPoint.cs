using System;

namespace DLNA.Plugin
{
    /// <summary>
    /// Called by the host once the application has started and when it shuts down; the plug-in's
    /// parts listen to the two events.
    /// </summary>
    public static class EntryPoint
    {
        public static event EventHandler<EventArgs> AppStartup;

        public static event EventHandler<EventArgs> AppShutdown;

        public static void OnAppStartup()
        {
            AppStartup?.Invoke(null, EventArgs.Empty);
        }

        public static void OnAppShutdown()
        {
            AppShutdown?.Invoke(null, EventArgs.Empty);
        }
    }
}
