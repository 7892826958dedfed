/*
 * Drives the shared NMMediaServerClass.Default engine through DLNAMediaServerManager. One test
 * starts the engine under a set name, stops it and starts it again, polling with Host.WaitFor
 * rather than expecting an immediate change. The other builds the UPnP manager view model over a
 * manager and checks that, without UPnP support, the engine stays off.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Elnolin.Plugins.DLNA.Helper;
using Elnolin.Plugins.DLNA.ViewModels;
using NMMediaServerLib;
using Xunit;

using static DLNA.Tests.Host;

namespace DLNA.Tests
{
    public class DLNAMediaServerManagerTests
    {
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
                // Starting the server also hands the engine a data provider.
                Assert.NotNull(engine.DataProvider);

                manager.StopServer();
                Assert.True(WaitFor(() => !engine.IsMediaServerRunning));

                // A second start after a stop must bring the engine back, so one manager serves
                // several start and stop cycles.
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
                // The half-second pause gives the view model time to start the server if it were
                // going to; the assertions then show that it didn't.
                Thread.Sleep(500);
                Assert.False(UPnPManagerViewModel.IsUPnPSupported);
                Assert.False(NMMediaServerClass.Default.IsMediaServerRunning);
            }
        }
    }
}
