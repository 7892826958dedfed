using System;
using System.Diagnostics;
using System.Threading;
using Elnolin.Plugins.DLNA.Helper;
using Elnolin.Plugins.DLNA.ViewModels;
using NMMediaServerLib;
using Xunit;

namespace DLNA.Tests
{
    public class DLNAMediaServerManagerTests
    {
        private static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(20);
            }
            return condition();
        }

        [Fact]
        public void StartsTheEngineUnderItsNameStopsItAndStartsItAgain()
        {
            var engine = NMMediaServerClass.Default;
            using (var manager = new DLNAMediaServerManager())
            {
                manager.SetServerName("Living room server");
                manager.StartServer();
                Assert.True(WaitFor(() => engine.IsMediaServerRunning));
                Assert.Equal("Living room server", engine.ServerName);
                Assert.NotNull(engine.DataProvider);

                manager.StopServer();
                Assert.True(WaitFor(() => !engine.IsMediaServerRunning));

                manager.StartServer();
                Assert.True(WaitFor(() => engine.IsMediaServerRunning));

                manager.StopServer();
                Assert.True(WaitFor(() => !engine.IsMediaServerRunning));
            }
        }

        [Fact]
        public void ManagerViewModelLeavesTheServerOffWithoutALicence()
        {
            using (var manager = new DLNAMediaServerManager())
            using (var viewModel = new UPnPManagerViewModel(manager))
            {
                Thread.Sleep(500);
                Assert.False(UPnPManagerViewModel.IsUPnPSupported);
                Assert.False(NMMediaServerClass.Default.IsMediaServerRunning);
            }
        }
    }
}
