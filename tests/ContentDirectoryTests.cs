/*
 * Tests the content directory end to end: each test browses through the shared engine and checks
 * the titles, paths and counts that come back. The constructor puts a MEF container into
 * CompositionHelper.Default, takes the server manager and the UPnP manager view model from it, and
 * starts the server. Dispose undoes this in reverse. Helpers at the end turn a list of titles into
 * a browse path. The engine, CommonSettings.Instance and the plug-in settings are shared by every
 * test, so a test that changes them puts them back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Ellemex.Framework.MediaLibrary;
using Elnolin.Plugins.DLNA.Helper;
using Elnolin.Plugins.DLNA.ViewModels;
using MediaController.PlayTo;
using NMMediaServerLib;
using NMUPnPServicesLib;
using Olymp.Sdk;
using Olymp.Sdk.Properties;
using Xunit;
using Settings = Elnolin.Plugins.DLNA.Properties.Settings;

using static DLNA.Tests.Host;

namespace DLNA.Tests
{
    /// <summary>
    /// A client browses the library through the engine, which asks the data provider that
    /// DLNAMediaServerManager connects. The manager and the IUPnPManager come from a MEF container,
    /// as the host composes them; the server is started at the manager, behind the licence.
    /// </summary>
    public sealed class ContentDirectoryTests : IDisposable
    {
        /// <summary>
        /// Folder titles come back as resource ids, because StringLoader.LoadString returns the id
        /// it is given; tests compare against this prefix plus a suffix.
        /// </summary>
        private const string Folder = "IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_";
        private static readonly NMMediaServerClass Engine = NMMediaServerClass.Default;
        private readonly TestLibrary library = new TestLibrary();
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the container that was
        /// in place before this test set its own; Dispose puts it back.
        /// </summary>
        private readonly CompositionContainer previousContainer = CompositionHelper.Default.Container;
        private readonly CompositionContainer container = new CompositionContainer(new TypeCatalog(typeof(DLNAMediaServerManager), typeof(UPnPManagerViewModel)));
        private readonly IDisposable managerViewModel;

        public ContentDirectoryTests()
        {
            // Set before any export is created, so a part that satisfies its imports through
            // CompositionHelper.Default gets them from this container.
            CompositionHelper.Default.Container = container;
            var manager = container.GetExportedValue<DLNAMediaServerManager>();
            managerViewModel = (IDisposable)container.GetExportedValue<IUPnPManager>();
            manager.StartServer();
            // Every test needs a running server; the constructor fails unless WaitFor reports that
            // the engine is running.
            Assert.True(WaitFor(() => Engine.IsMediaServerRunning));
        }

        public void Dispose()
        {
            // As at the host's shutdown: the manager's view model first, which stops the server.
            managerViewModel.Dispose();
            // The container is disposed after the view model, then the earlier container is
            // restored, so the next test class starts from the same state.
            container.Dispose();
            CompositionHelper.Default.Container = previousContainer;
            library.Dispose();
        }

        [Fact]
        public void BrowsesFromTheRootDownToAPhoto()
        {
            // A null address browses the root, which has the five media folders in this order.
            Assert.Equal(new[] { Folder + "PHOTOS", Folder + "VIDEOS", Folder + "MUSIC", Folder + "MOVIES", Folder + "TVSHOWS" }, Titles(Browse(null, out uint total)));
            Assert.Equal(5u, total);

            var photos = Open(Folder + "PHOTOS");
            Assert.Equal(12, photos.Count);
            // Timeline years are listed newest first, 2022 before 2021, and the months of 2021 are
            // also newest first, July before March.
            Assert.Equal(new[] { "2022", "2021" }, Titles(Browse(Id(photos, Folder + "TIMELINE"), out total)));
            var year = Browse(Id(Open(Folder + "PHOTOS", Folder + "TIMELINE"), "2021"), out total);
            Assert.Equal(new[] { Month(7), Month(3) }, Titles(year));

            string march = Id(year, Month(3));
            var beach = Assert.Single(Browse(march, out total));
            Assert.Equal("beach", beach.GetPropertyById("dc:title"));
            Assert.Equal("object.item.imageItem", beach.GetPropertyById("upnp:class"));
            Assert.Equal(march, beach.GetPropertyById("@parentID"));
            Assert.Contains(":image/jpeg:", beach.GetResource(0).GetAttributeById("res@protocolInfo"));
            // The item's @id is also an address the data provider resolves back to the same file.
            Assert.Equal("beach", Engine.DataProvider.GetObjectByUri(beach.GetPropertyById("@id")).DisplayName);
            // A hidden photo is not given by its address either.
            var hidden = TestLibrary.NewFile(9104, 9001, "hidden", Ellemex.Framework.SmmContracts.MediaLibrary.MediaKind.Picture, new DateTime(2021, 3, 6));
            hidden.IsHidden = true;
            TestLibrary.Invoke(entities => library.Add(entities.File, hidden));
            // The hidden file, key 9104, is dated 6 March 2021, so its address would be the March
            // container's id followed by 9104; the provider must return null for it.
            Assert.Null(Engine.DataProvider.GetObjectByUri(march + "9104"));
        }

        [Fact]
        public void EveryCategoryLeadsDownToItsItems()
        {
            Assert.Equal(new[] { "So What", "Freddie Freeloader" }, Titles(Open(Folder + "MUSIC", Folder + "ALBUMS", "Kind of Blue")));
            Assert.Equal(new[] { "Black Sabbath", "IDS_PLUGIN_DLNA_UNKNOWN_ARTIST", "Miles Davis" }, Titles(Open(Folder + "MUSIC", Folder + "ARTISTS")));
            Assert.Equal(new[] { "Paranoid", "Iron Man" }, Titles(Open(Folder + "MUSIC", Folder + "GENRES", "Rock")));
            // The four-star and five-star folders are concatenated, so the expected list is
            // four-star titles first, then five-star.
            Assert.Equal(new[] { "Freddie Freeloader", "Paranoid", "So What" }, Titles(Open(Folder + "MUSIC", Folder + "RATED", Folder + "FOURSTAR").Concat(Open(Folder + "MUSIC", Folder + "RATED", Folder + "FIVESTAR"))));
            Assert.Equal(new[] { "So What", "Paranoid" }, Titles(Open(Folder + "MUSIC", Folder + "PLAYLISTS", "Evening")));
            Assert.Equal(new[] { "Family", "Holiday" }, Titles(Open(Folder + "PHOTOS", "IDS_PLUGIN_DLNA_SERVER_FOLDER_FOLDER")));
            Assert.Equal(new[] { "wedding", "party" }, Titles(Open(Folder + "VIDEOS", Folder + "TIMELINE", "2020").SelectMany(month => Browse(month.GetPropertyById("@id"), out uint total))));
            Assert.Equal(new[] { "Metropolis", "Nosferatu" }, Titles(Open(Folder + "MOVIES", Folder + "ALLMOVIES")));
            Assert.Equal(new[] { "Nosferatu" }, Titles(Open(Folder + "MOVIES", Folder + "WATCHLIST", "To watch")));
            // Lately released: a movie released a year ago is within the window.
            TestLibrary.Invoke(entities =>
            {
                library.Add(entities.File, TestLibrary.NewFile(9403, 9006, "Sunrise", Ellemex.Framework.SmmContracts.MediaLibrary.MediaKind.Video, new DateTime(2019, 3, 1)));
                // The release date is written as yyyy-MM-dd, 365 days before TestLibrary.Now, so
                // it falls inside the lately-released window checked next.
                library.Add(entities.MovieAndTVShow, new MovieAndTVShow { PKMovieAndTVShow = 9004, Name = "Sunrise", DateReleased = TestLibrary.Now.AddDays(-365).ToString("yyyy-MM-dd") });
                library.Add(entities.MovieAndTVShowFile, new MovieAndTVShowFile { FKMovieAndTVShow = 9004, FKFile = 9403 });
            });
            Assert.Equal(new[] { "Sunrise" }, Titles(Open(Folder + "MOVIES", Folder + "LATELYRELEASED")));
            Assert.Equal(new[] { "Season 1", "Season 2" }, Titles(Open(Folder + "TVSHOWS", Folder + "ALLTVSHOWS", "Space Show")));
            Assert.Equal(new[] { "Space Show S1E1", "Space Show S1E2" }, Titles(Open(Folder + "TVSHOWS", Folder + "ALLTVSHOWS", "Space Show", "Season 1")));
            // The recently added shows keep their own show folders: the list of all keeps season 2.
            string show = Id(Open(Folder + "TVSHOWS", Folder + "ALLTVSHOWS"), "Space Show");
            Assert.Equal(new[] { "Season 1" }, Titles(Open(Folder + "TVSHOWS", Folder + "RECENTLYADDED", "Space Show")));
            // The show's id taken from all TV shows is browsed directly, showing it still has both
            // seasons while the recently-added copy has only season 1.
            Assert.Equal(new[] { "Season 1", "Season 2" }, Titles(Browse(show, out uint total)));
            // An episode on a watchlist: that watchlist, its show and season.
            TestLibrary.Invoke(entities => library.Add(entities.PlaylistFile, new PlaylistFile { FKPlaylist = 9002, FKFile = 9502 }));
            Assert.Equal(new[] { "Space Show S1E2" }, Titles(Open(Folder + "TVSHOWS", Folder + "WATCHLIST", "To watch", "Space Show", "Season 1")));
        }

        [Fact]
        public void NamesTheMonthsInAUICultureWhoseCalendarCannotShowYearOne()
        {
            var culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // The ar-SA culture's default calendar, Um Al Qura, cannot represent a date in
                // year 1, so formatting such a date throws there.
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("ar-SA");
                // Rerunning the static initializer builds the month names under the current UI
                // culture; the test passes only if this does not throw.
                typeof(Elnolin.Plugins.DLNA.Data.UPnPDataProvider).TypeInitializer.Invoke(null, null);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
                // Runs the initializer again under the restored culture so later tests see month
                // names in that culture.
                typeof(Elnolin.Plugins.DLNA.Data.UPnPDataProvider).TypeInitializer.Invoke(null, null);
            }
        }

        [Fact]
        public void PagesByStartAndCountAndTellsTheTotal()
        {
            string titles = Id(Open(Folder + "MUSIC"), Folder + "TITLES");
            // Start 1 and count 2 return the second and third of the five titles, and the total is
            // still all five.
            Assert.Equal(new[] { "Freddie Freeloader", "Iron Man" }, Titles(Browse(titles, out uint total, 1, 2)));
            Assert.Equal(5u, total);
            // Start 4 leaves only one item, so a count of 2 returns just the last title.
            Assert.Equal(new[] { "So What" }, Titles(Browse(titles, out total, 4, 2)));
            // A count of 0 returns every item from the start onward: start 3 gives the fourth and
            // fifth titles.
            Assert.Equal(new[] { "Paranoid", "So What" }, Titles(Browse(titles, out total, 3, 0)));
            // A start equal to the total gives an empty page, but the total is still reported.
            Assert.Empty(Browse(titles, out total, 5, 2));
            Assert.Equal(5u, total);
        }

        [Fact]
        public void SharesOnlyTheSelectedKindsOfMedia()
        {
            try
            {
                Settings.Default.IsPhotoSelected = false;
                Settings.Default.IsMusicSelected = false;
                // The settings are saved as well as set, and the finally block saves the restored
                // values, so no other test sees the cleared kinds.
                Settings.Default.Save();
                Assert.Equal(new[] { Folder + "VIDEOS", Folder + "MOVIES", Folder + "TVSHOWS" }, Titles(Browse(null, out uint total)));
                // A photo folder or a photo asked for by its address has no photos either.
                Assert.Empty(Browse("nmh:///Photos/Folder/", out total));
                Assert.Null(Engine.DataProvider.GetObjectByUri("nmh:///Photos/Marked/9101"));
            }
            finally
            {
                Settings.Default.IsPhotoSelected = true;
                Settings.Default.IsMusicSelected = true;
                Settings.Default.Save();
            }
            // After restoring both kinds, the root again has all five folders.
            Assert.Equal(5, Browse(null, out uint all).Count);
        }

        [Fact]
        public void KeepsTheSlideshowsClosedWithoutTheirLicences()
        {
            TestLibrary.Invoke(entities => library.Add(entities.Slideshow, new Slideshow { PKSlideshow = 9001, Id = 9101, Name = "Holiday", Kind = (int)SlideshowKind.Manually }));
            // LicenseHelper refuses every licence check, so the slideshow folder stays hidden even
            // with a slideshow in the library.
            Assert.DoesNotContain(Folder + "SLIDESHOWS", Titles(Browse(null, out uint total)));
            // The folder's address has its space escaped as %20; neither browsing it nor resolving
            // the slideshow by key gives anything.
            Assert.Empty(Browse("nmh:///Slide%20Shows/", out total));
            Assert.Null(Engine.DataProvider.GetObjectByUri("nmh:///Slide%20Shows/9001"));
        }

        [Fact]
        public void ChoosesTheTranscodingByTheClientsModelOrUserAgent()
        {
            var settings = CommonSettings.Instance;
            Engine.AddClientDevice(new NMMSClientDeviceClass("tv", "TV", "192.0.2.5") { ModelDescription = "Samsung UE55", MediaController = null });
            try
            {
                // With dynamic detection on, browsing as device "tv" sets the transcoding types
                // and device type in CommonSettings.Instance from its model description.
                settings.IsDynamicGetTranscodeType = true;
                Browse(null, out uint total, deviceId: "tv");
                Assert.Equal((DLNAVideoTranscodeStreamType.Mpeg2Std, DLNAAudioTranscodeStreamType.Ac3, DLNADeviceType.Type5), (settings.DLNAVideoTranscodeStreamType, settings.DLNAAudioTranscodeStreamType, settings.DLNACurrentDeviceType));
                Browse(null, out total, deviceId: "unknown", userAgent: "SomePlayer/1.0");
                // An unknown device with an unrecognized user agent gets Type7, which has the same
                // value as DLNA.
                Assert.Equal(DLNADeviceType.Type7, settings.DLNACurrentDeviceType);
            }
            finally
            {
                settings.IsDynamicGetTranscodeType = false;
                // CommonSettings.Instance keeps the last value set, so the detected device type is
                // reset along with the flag.
                settings.DLNACurrentDeviceType = DLNADeviceType.DLNA;
                Engine.RemoveClientDevice("tv");
            }
        }

        [Fact]
        public void TellsTheEngineWhichBrowsedContainersTheLibraryChanged()
        {
            var changes = ((NMMSDidlObjectManagerClass)Engine.GetDidlObjectManager()).ContainerChangedEvents;
            // Clearing first leaves only events raised during this test; the list is read and
            // cleared under a lock on itself.
            lock (changes)
            {
                changes.Clear();
            }
            // Each container is browsed before the change because the test expects change events
            // only for containers that have been browsed.
            string family = Id(Open(Folder + "PHOTOS", "IDS_PLUGIN_DLNA_SERVER_FOLDER_FOLDER"), "Family");
            Assert.Single(Browse(family, out uint total));
            var photos = Open(Folder + "PHOTOS");
            string recentlyAdded = Id(photos, Folder + "RECENTLYADDED"), marked = Id(photos, Folder + "MARKED");
            Assert.Equal(3, Browse(recentlyAdded, out total).Count);
            Assert.Single(Browse(marked, out total));

            // New photo 9104 goes into folder 9002, "Family", and is recent, so both the folder
            // and recently added should be reported.
            TestLibrary.Invoke(entities => library.Add(entities.File, TestLibrary.NewFile(9104, 9002, "newborn", Ellemex.Framework.SmmContracts.MediaLibrary.MediaKind.Picture, new DateTime(2022, 1, 20))));

            // Each event holds several container ids; this flattens them into one array, taking
            // the same lock on the list.
            Func<string[]> changed = () => { lock (changes) { return changes.SelectMany(uris => uris).ToArray(); } };
            // The ids found are joined into the failure message, so a failure shows which
            // containers were reported.
            Assert.True(WaitFor(() => changed().Contains(family) && changed().Contains(recentlyAdded)), string.Join(" ", changed()));
            // The new photo is no favourite.
            Assert.DoesNotContain(marked, changed());
        }

        /// <summary>
        /// A count of 0 asks for all items from start; the engine's changed flag is ignored, and by
        /// default the request comes from device "client" with an empty user agent.
        /// </summary>
        private static List<INMUPnPDidlObject> Browse(string uri, out uint total, uint start = 0, uint count = 0, string deviceId = "client", string userAgent = "")
        {
            var enumerator = Engine.Browse(deviceId, userAgent, uri, start, count, out total, out bool changed).GetEnumerator();
            var objects = new List<INMUPnPDidlObject>();
            while (enumerator.MoveNext())
            {
                objects.Add(enumerator.GetCurrent());
            }
            return objects;
        }

        /// <summary>The children of the container reached from the root through the titles.</summary>
        private static List<INMUPnPDidlObject> Open(params string[] titles)
        {
            // Starts at the root and browses one level per title, so each title must name exactly
            // one child of the level before.
            var objects = Browse(null, out uint total);
            foreach (var title in titles)
            {
                objects = Browse(Id(objects, title), out total);
            }
            return objects;
        }

        private static string Id(IEnumerable<INMUPnPDidlObject> objects, string title)
        {
            // Single throws when no child or more than one child has the title, which makes a test
            // fail at the exact level it could not follow.
            return objects.Single(o => o.GetPropertyById("dc:title") == title).GetPropertyById("@id");
        }

        private static string[] Titles(IEnumerable<INMUPnPDidlObject> objects)
        {
            return objects.Select(o => o.GetPropertyById("dc:title")).ToArray();
        }

        private static string Month(int month)
        {
            // Year 1 is used only to build a date; the result is the month's full name in the
            // current UI culture, as the timeline titles are.
            return new DateTime(1, month, 1).ToString("MMMM", System.Globalization.CultureInfo.CurrentUICulture);
        }
    }
}
