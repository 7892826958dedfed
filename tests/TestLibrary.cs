/*
 * Builds a fixed library inside the local library's dispatcher: two drives, seven folders, and
 * files, playlists, movies and a TV show linked to them by key. Each entity goes through Add,
 * which records a matching removal. Dispose runs the removals in reverse order within one Invoke,
 * so link rows go before the entities they point to. Relative times come from Now, captured once,
 * so every entry shares one reference time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Ellemex.MediaLibrary;
using MediaKind = Ellemex.Framework.SmmContracts.MediaLibrary.MediaKind;

namespace DLNA.Tests
{
    /// <summary>
    /// Puts a small library into the process's local library, as the host's indexer would, and takes
    /// it out again on Dispose: photos, videos, music, movies and a TV show in folders on two drives.
    /// Keys start at 9000.
    /// </summary>
    internal sealed class TestLibrary : IDisposable
    {
        /// <summary>
        /// Static readonly, so it is captured once per process; "a day ago", "two days ago" and "60
        /// days ago" all agree across entries and with tests comparing against Now.
        /// </summary>
        public static readonly DateTime Now = DateTime.UtcNow;
        /// <summary>
        /// Removals are kept in the order entities were added.
        /// </summary>
        private readonly List<Action> removals = new List<Action>();

        public TestLibrary()
        {
            Invoke(entities =>
            {
                Add(entities.Drive, new Drive { PKDrive = 9001, DriveName = "C:" });
                Add(entities.Drive, new Drive { PKDrive = 9002, DriveName = "D:" });
                // The first letter picks the drive: 'C' gives 9001, anything else 9002.
                // Substring(2) drops the drive, so "C:\Pictures\Holiday" is stored as
                // "\Pictures\Holiday". Folder keys run 9001 to 9007 in this order, and the files
                // below refer to them.
                string[] folders = { "C:\\Pictures\\Holiday", "D:\\Photos\\Family", "C:\\Videos\\Clips", "D:\\Music\\Jazz", "C:\\Music\\Rock", "D:\\Movies", "D:\\TV\\Space Show" };
                for (int i = 0; i < folders.Length; i++)
                {
                    Add(entities.Folder, new Folder { PKFolder = 9001 + i, FKDrive = folders[i][0] == 'C' ? 9001 : 9002, FolderName = folders[i].Substring(2) });
                }

                // Photos: 2021 (March, July) and 2022 (January), on both drives.
                Add(entities.File, NewFile(9101, 9001, "beach", MediaKind.Picture, new DateTime(2021, 3, 5), rating: 5, favorite: true, location: "Nice"));
                Add(entities.File, NewFile(9102, 9001, "sunset", MediaKind.Picture, new DateTime(2021, 7, 9), rating: 3, location: "Nice"));
                Add(entities.File, NewFile(9103, 9002, "grandma", MediaKind.Picture, new DateTime(2022, 1, 2), rating: 5));
                // Videos.
                Add(entities.File, NewFile(9201, 9003, "party", MediaKind.Video, new DateTime(2020, 5, 1), rating: 4));
                Add(entities.File, NewFile(9202, 9003, "wedding", MediaKind.Video, new DateTime(2020, 6, 1)));
                // Music: two albums of two artists and genres, and a track with none.
                Add(entities.File, NewTrack(9301, 9004, "So What", "Kind of Blue", "Miles Davis", "Jazz", 1, 5));
                Add(entities.File, NewTrack(9302, 9004, "Freddie Freeloader", "Kind of Blue", "Miles Davis", "Jazz", 2, 4));
                Add(entities.File, NewTrack(9303, 9005, "Paranoid", "Paranoid", "Black Sabbath", "Rock", 1, 4));
                Add(entities.File, NewTrack(9304, 9005, "Iron Man", "Paranoid", "Black Sabbath", "Rock", 2, 0));
                Add(entities.File, NewTrack(9305, 9005, "Demo", null, null, null, null, 0));
                // Playlist 9001 holds tracks 9301 and 9303; 9002 holds only 9402.
                Add(entities.Playlist, new Playlist { PKPlaylist = 9001, Name = "Evening", TypeAsNumber = 1 });
                Add(entities.PlaylistFile, new PlaylistFile { FKPlaylist = 9001, FKFile = 9301 });
                Add(entities.PlaylistFile, new PlaylistFile { FKPlaylist = 9001, FKFile = 9303 });
                // Movies, one on the watchlist.
                Add(entities.File, NewFile(9401, 9006, "Metropolis", MediaKind.Video, new DateTime(2019, 1, 1)));
                Add(entities.File, NewFile(9402, 9006, "Nosferatu", MediaKind.Video, new DateTime(2019, 2, 1), favorite: true));
                Add(entities.MovieAndTVShow, new MovieAndTVShow { PKMovieAndTVShow = 9001, Name = "Metropolis", DateReleased = "1927-01-10" });
                Add(entities.MovieAndTVShow, new MovieAndTVShow { PKMovieAndTVShow = 9002, Name = "Nosferatu", DateReleased = "1922-03-04" });
                Add(entities.MovieAndTVShowFile, new MovieAndTVShowFile { FKMovieAndTVShow = 9001, FKFile = 9401 });
                Add(entities.MovieAndTVShowFile, new MovieAndTVShowFile { FKMovieAndTVShow = 9002, FKFile = 9402 });
                Add(entities.Playlist, new Playlist { PKPlaylist = 9002, Name = "To watch", TypeAsNumber = 8 });
                Add(entities.PlaylistFile, new PlaylistFile { FKPlaylist = 9002, FKFile = 9402 });
                // A TV show: two episodes of season 1, one of season 2 added two months ago.
                Add(entities.MovieAndTVShow, new MovieAndTVShow { PKMovieAndTVShow = 9003, Name = "Space Show" });
                Add(entities.TVShowSeason, new TVShowSeason { FKMovieAndTVShow = 9003, Season = "1", Name = "Season 1" });
                Add(entities.TVShowSeason, new TVShowSeason { FKMovieAndTVShow = 9003, Season = "2", Name = "Season 2" });
                // Each tuple is (file key, season, episode), giving names such as "Space Show
                // S1E2".
                foreach (var episode in new[] { Tuple.Create(9501L, "1", "1"), Tuple.Create(9502L, "1", "2"), Tuple.Create(9503L, "2", "1") })
                {
                    var file = NewFile(episode.Item1, 9007, "Space Show S" + episode.Item2 + "E" + episode.Item3, MediaKind.Video, new DateTime(2018, 1, 1));
                    // Only the season 2 episode is moved to 60 days before Now; the others keep
                    // NewFile's one day before.
                    file.RecordAddedTime = episode.Item2 == "2" ? Now.AddDays(-60) : file.RecordAddedTime;
                    Add(entities.File, file);
                    Add(entities.MovieAndTVShowFile, new MovieAndTVShowFile { FKMovieAndTVShow = 9003, FKFile = episode.Item1, Season = episode.Item2, Episode = episode.Item3 });
                }
            });
        }

        /// <summary>Adds an entity now and takes it out on Dispose.</summary>
        public void Add<T>(EntitySet<T> set, T item)
        {
            set.Add(item);
            // The closure captures both the set and the item, so Dispose removes the same object
            // from the same set.
            removals.Add(() => set.Remove(item));
        }

        public static void Invoke(Action<MediaLibraryEntities> action)
        {
            // Runs the action on the library's entities through its dispatcher at Normal priority.
            MediaLibraries.LocalLibrary.Invoke(library => action(library.Entities), DispatcherPriority.Normal);
        }

        public static File NewFile(long key, long folder, string name, MediaKind kind, DateTime created, int rating = 0, bool favorite = false, string location = null)
        {
            string extension = kind == MediaKind.Picture ? ".jpg" : kind == MediaKind.Music ? ".mp3" : ".mp4";
            return new File
            {
                PKFile = key, FKFolder = folder, FileName = name, Title = name, Extension = extension, MediaKind = kind,
                Uri = new Uri("file:///media/" + key + extension), Rating = rating, IsFavorite = favorite, Location = location,
                IsHidden = false, StateInternal = 0, ItemCreationTime = created, FileCreationTime = created, FileModificationTime = created,
                RecordAddedTime = Now.AddDays(-1), LastPlayedTime = Now.AddDays(-2),
            };
        }

        private static File NewTrack(long key, long folder, string title, string album, string artist, string genre, int? track, int rating)
        {
            // Every track is created on 2015-01-01 and uses its artist as album artist too.
            var file = NewFile(key, folder, title, MediaKind.Music, new DateTime(2015, 1, 1), rating);
            file.Album = album;
            file.Artist = artist;
            file.AlbumArtist = artist;
            file.Genre = genre;
            file.TrackNumber = track;
            return file;
        }

        public void Dispose()
        {
            // Enumerable.Reverse yields a reversed sequence without reordering the list. The last
            // added entity is removed first, so playlist and episode links go before their
            // targets.
            Invoke(entities => { foreach (var removal in Enumerable.Reverse(removals)) removal(); });
        }
    }
}
