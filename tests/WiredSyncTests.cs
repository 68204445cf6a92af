/*
 * Tests syncing a drive folder from the application-backed library. The constructor builds that
 * library once per process, under a static flag and a type lock. It holds a 25-song Big playlist,
 * a two-song Road playlist (one song with embedded art), and two Lost Artist songs in no playlist;
 * the second Lost song's file is deleted after it is added. Each test writes a Thrift binary
 * wiredsync.dat into its own drive folder through Drive, optionally seeds a wiredsyncdone.dat and
 * stale files, and runs WiredSync.DoSync. It then checks the mp3 tree through Songs and the
 * completion record through ReadDone. Each test uses a different drive name, because the home
 * folder is shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Thrift.Protocol;
using Thrift.Transport;
using Xunit;

namespace ValriDex.Tests
{
    /// <summary>Wired sync of a drive folder from the library of the iTunes application (the stand-in).</summary>
    [Trait("Library", "Application")]
    public class WiredSyncTests
    {
        /// <summary>
        /// xUnit constructs the class once per test, so this flag keeps the songs from being added
        /// again for each test.
        /// </summary>
        private static bool libraryMade;

        public WiredSyncTests()
        {
            lock (typeof(WiredSyncTests))
            {
                if (!libraryMade)
                {
                    var app = new iTunesLib.iTunesAppClass();
                    app.CreatePlaylist("Big");
                    app.CreatePlaylist("Road");
                    var helper = new iTunesHelper();
                    for (int i = 0; i < 25; i++)
                    {
                        helper.AddSongToLibrary(TestLibrary.MakeSong(Path.Combine(TestLibrary.Songs, "Big", i + ".mp3"), "Big " + i, "Big Artist", "Big Genre", null), new List<string> { "Big" });
                    }
                    helper.AddSongToLibrary(TestLibrary.MakeSong(Path.Combine(TestLibrary.Songs, "Road", "1.mp3"), "Road 1", "Road Artist", "Road Genre", TestLibrary.Jpeg(20, 20)), new List<string> { "Road" });
                    helper.AddSongToLibrary(TestLibrary.MakeSong(Path.Combine(TestLibrary.Songs, "Road", "2.mp3"), "Road 2", "Road Artist", "Road Genre", null), new List<string> { "Road" });
                    helper.AddSongToLibrary(TestLibrary.MakeSong(Path.Combine(TestLibrary.Songs, "Lost", "1.mp3"), "Lost 1", "Lost Artist", "Lost Genre", null), new List<string>());
                    // Lost 2 is added to the library and then its file is deleted, leaving a track
                    // whose file is missing.
                    string moved = TestLibrary.MakeSong(Path.Combine(TestLibrary.Songs, "Lost", "2.mp3"), "Lost 2", "Lost Artist", "Lost Genre", null);
                    helper.AddSongToLibrary(moved, new List<string>());
                    File.Delete(moved);
                    libraryMade = true;
                }
            }
        }

        /// <summary>
        /// Writes the sync request to Home/name/Music/ValriDex/wiredsync.dat. Null lists become
        /// empty and a null hash becomes 16 bytes, so every field has a value to serialize.
        /// Uploadplaylists is always replaced by an empty request. The returned file's Directory is
        /// where synced songs land, and its parent holds the Playlist folder.
        /// </summary>
        private static FileInfo Drive(string name, WiredSyncInfo info)
        {
            var file = new FileInfo(Path.Combine(TestLibrary.Home, name, "Music", "ValriDex", "wiredsync.dat"));
            file.Directory.Create();
            info.Syncplaylists = info.Syncplaylists ?? new List<string>();
            info.Syncartists = info.Syncartists ?? new List<string>();
            info.Syncgenres = info.Syncgenres ?? new List<string>();
            info.Hash = info.Hash ?? new byte[16];
            info.Uploadplaylists = new SetUploadPlaylistRequest { Playlists = new List<string>() };
            using (var fs = file.Create())
            {
                info.Write(new TBinaryProtocol(new TStreamTransport(null, fs)));
            }
            return file;
        }

        private static void WriteDone(DirectoryInfo dir, DateTime lastSync)
        {
            // The caller passes a UTC time, which matches the literal Z suffix in the format.
            var done = new WiredSyncComplete { Lastsynctime = lastSync.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") };
            using (var fs = File.Create(Path.Combine(dir.FullName, "wiredsyncdone.dat")))
            {
                done.Write(new TBinaryProtocol(new TStreamTransport(null, fs)));
            }
        }

        private static WiredSyncComplete ReadDone(DirectoryInfo dir)
        {
            var done = new WiredSyncComplete();
            using (var fs = File.OpenRead(Path.Combine(dir.FullName, "wiredsyncdone.dat")))
            {
                done.Read(new TBinaryProtocol(new TStreamTransport(fs, null)));
            }
            return done;
        }

        private static string[] Songs(DirectoryInfo dir)
        {
            // Returns paths relative to dir, sorted, so comparisons with expected arrays don't
            // depend on file-system enumeration order.
            return dir.GetFiles("*.mp3", SearchOption.AllDirectories).Select(f => f.FullName.Substring(dir.FullName.Length + 1)).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void DriveIsSyncedWithStatusWindow()
        {
            List<PlaylistFileInfo> road = new iTunesHelper().GetPlaylistFiles("Road");
            // Road is synced both as a playlist and as its artist, which cover the same two songs.
            // The request also asks for road[0]'s play count to become 9.
            FileInfo syncFile = Drive("Drive1", new WiredSyncInfo
            {
                Syncplaylists = new List<string> { "Road" },
                Syncartists = new List<string> { "Road Artist" },
                UpdatePlayCounts = true,
                Playcountinfo = new List<UpdatePlayCount> { new UpdatePlayCount { Persistentid = road[0].Persistentid, Newplaycount = 9, Newskipcount = 0, Newplaydate = "", Newrating = -1 } },
            });
            DirectoryInfo dir = syncFile.Directory;
            string album = Path.Combine(dir.FullName, "Road Artist", "Album");
            Directory.CreateDirectory(album);
            // Art already on the drive with three known bytes; the check further down expects it
            // to survive the sync untouched.
            File.WriteAllBytes(Path.Combine(album, "AlbumArt.jpg"), new byte[] { 1, 2, 3 });
            // A stale album folder and a stale playlist file that the sync must remove.
            Directory.CreateDirectory(Path.Combine(dir.FullName, "Old", "Album"));
            File.WriteAllText(Path.Combine(dir.FullName, "Old", "Album", "old.mp3"), "old");
            string playlists = Path.Combine(dir.Parent.FullName, "Playlist");
            Directory.CreateDirectory(playlists);
            File.WriteAllText(Path.Combine(playlists, "Old.m3u"), "old");
            // A last sync two days ago is past the 12-hour window that
            // SyncIsSkippedWithin12HoursOfTheLast exercises, so this sync runs.
            WriteDone(dir, DateTime.UtcNow.AddDays(-2));

            var stages = new List<string>();
            bool syncing = true;
            // Polls every 20 ms for open status windows and records their first control's text.
            // Invoke reads it on the window's own thread, and any exception from a window that
            // closed mid-poll is ignored.
            var watcher = new Thread(() =>
            {
                while (syncing)
                {
                    foreach (var form in Application.OpenForms.OfType<WiredSyncStatus>().ToArray())
                    {
                        try
                        {
                            form.Invoke(new MethodInvoker(() => stages.Add(form.Controls[0].Text)));
                        }
                        catch (Exception)
                        {
                            // the window closed meanwhile
                        }
                    }
                    Thread.Sleep(20);
                }
            });
            watcher.Start();
            new WiredSync(syncFile).DoSync();
            // Waits up to 5 s (50 × 100 ms) for the status window to close before the watcher is
            // stopped.
            for (int i = 0; i < 50 && Application.OpenForms.OfType<WiredSyncStatus>().Any(); i++)
            {
                Thread.Sleep(100);
            }
            // The stages list is read only after Join, so the watcher has finished adding to it.
            syncing = false;
            watcher.Join();
            Assert.Contains("Sync complete", stages);
            Assert.Empty(Application.OpenForms.OfType<WiredSyncStatus>());

            // Synced songs are named Artist/Album/SongName_Persistentid.mp3.
            string[] names = road.Select(f => Path.Combine("Road Artist", "Album", f.SongName + "_" + f.Persistentid + ".mp3")).ToArray();
            Assert.Equal(names, Songs(dir));
            Assert.Equal(File.ReadAllBytes(road[0].FileLocation), File.ReadAllBytes(Path.Combine(dir.FullName, names[0])));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(album, "AlbumArt.jpg")));
            Assert.False(Directory.Exists(Path.Combine(dir.FullName, "Old")));
            Assert.Equal(new[] { "Road.m3u" }, Directory.GetFiles(playlists).Select(Path.GetFileName));
            // Each m3u line is "/sdcard" followed by the song's full local path. The byte-order
            // mark is trimmed and empty lines are dropped before comparing.
            Assert.Equal(names.Select(n => "/sdcard" + Path.Combine(dir.FullName, n)), File.ReadAllText(Path.Combine(playlists, "Road.m3u")).TrimStart('\ufeff').Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));

            WiredSyncComplete done = ReadDone(dir);
            Assert.Equal(new[] { "Road" }, done.Syncplaylists.Select(p => p.Name));
            Assert.Equal(new[] { "Road Artist" }, done.Syncartists.Select(p => p.Name));
            // The completion record must carry a sync time from within the last five minutes.
            Assert.True((DateTime.UtcNow - DateTime.Parse(done.Lastsynctime).ToUniversalTime()).TotalMinutes < 5);
            // The requested play count of 9 has been written back to the library.
            Assert.Equal(9, new iTunesHelper().GetPlaylistFiles("Road")[0].Playcount);
        }

        [Fact]
        public void ArtistSyncKeepsItsSyncedSongsAndSkipsMissingOnes()
        {
            // Lost Artist has one song with a file and one whose file was deleted in the
            // constructor.
            FileInfo syncFile = Drive("Drive4", new WiredSyncInfo { Syncartists = new List<string> { "Road Artist", "Lost Artist" } });
            DirectoryInfo dir = syncFile.Directory;
            // synced before: the artist's songs, and an album since gone from the library
            string[] road = new iTunesHelper().GetArtistFiles("Road Artist").Select(f => Path.Combine("Road Artist", "Album", f.SongName + "_" + f.Persistentid + ".mp3")).ToArray();
            Directory.CreateDirectory(Path.Combine(dir.FullName, "Road Artist", "Album"));
            foreach (string song in road)
            {
                // The placeholder text stands in for already-synced files; if it is still there
                // afterwards, those files were kept rather than copied again.
                File.WriteAllText(Path.Combine(dir.FullName, song), "synced before");
            }
            Directory.CreateDirectory(Path.Combine(dir.FullName, "Road Artist", "Old Album"));
            File.WriteAllText(Path.Combine(dir.FullName, "Road Artist", "Old Album", "old.mp3"), "old");

            new WiredSync(syncFile).DoSync();

            Assert.All(road, song => Assert.Equal("synced before", File.ReadAllText(Path.Combine(dir.FullName, song))));
            Assert.False(Directory.Exists(Path.Combine(dir.FullName, "Road Artist", "Old Album")));
            PlaylistFileInfo lost = new iTunesHelper().GetArtistFiles("Lost Artist").First();
            // Only Lost 1 is added to the drive; Lost 2 is skipped because its file no longer
            // exists.
            Assert.Equal(road.Concat(new[] { Path.Combine("Lost Artist", "Album", "Lost 1_" + lost.Persistentid + ".mp3") }).OrderBy(f => f), Songs(dir));
            Assert.Equal(new[] { "Lost 1" }, ReadDone(dir).Syncartists.Single(a => a.Name == "Lost Artist").Syncfiles.Select(f => f.SongName));
        }

        [Fact]
        public void SyncIsSkippedWithin12HoursOfTheLast()
        {
            FileInfo syncFile = Drive("Drive2", new WiredSyncInfo { Syncplaylists = new List<string> { "Road" } });
            // A last sync 11 hours ago falls inside the skip window, so no songs are copied.
            WriteDone(syncFile.Directory, DateTime.UtcNow.AddHours(-11));
            new WiredSync(syncFile).DoSync();
            Assert.Empty(Songs(syncFile.Directory));
        }

        [Fact]
        public void WithoutLicenceOnePlaylistIsSyncedAndItsSongsCapped()
        {
            // With these settings only Big, the first listed playlist, is synced. Its 25 songs
            // must be cut to between 20 and 21.
            FileInfo syncFile = Drive("Drive3", new WiredSyncInfo { Syncplaylists = new List<string> { "Big", "Road" }, IsLite = false, Hash = new byte[16] });
            new WiredSync(syncFile).DoSync();
            string[] songs = Songs(syncFile.Directory);
            Assert.All(songs, s => Assert.StartsWith("Big Artist", s));
            Assert.InRange(songs.Length, 20, 21);
            Assert.Equal(new[] { "Big" }, ReadDone(syncFile.Directory).Syncplaylists.Select(p => p.Name));
        }
    }
}
