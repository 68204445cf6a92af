/*
 * Tests the library as read from the XML file that iTunesPrefs.xml locates. Each test gets a new
 * Phone over a handler from TestLibrary.Handler, which ensures the files exist first. The tests
 * cover re-reading after the file changes, names containing quotes, which tracks a genre listing
 * drops or keeps, and the play-count cache. That cache merges sent counts into listings until the
 * real helper writes them back. To hold or fail that write-back, the reader singleton's private
 * helper field is swapped by reflection and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace ValriDex.Tests
{
    /// <summary>The library read from the iTunes XML file that iTunesPrefs.xml names.</summary>
    public class XmlLibraryTests
    {
        private readonly Phone phone = new Phone(TestLibrary.Handler()) { Password = Settings.Password };

        [Fact]
        public void LibraryFromPrefsLocationIsReReadWhenItChanges()
        {
            string defaultXml = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "iTunes", "iTunes Music Library.xml");
            // With no file at the default location, the playlist names below can only come from
            // the XML that the prefs name.
            Assert.False(File.Exists(defaultXml));
            Assert.Equal("12.1.0.71", ITunesHelperFactory.GetHelper().GetItunesVersion());
            Assert.DoesNotContain("Added Later", phone.GetPlaylistNames());

            TestLibrary.WriteXml("\t\t<dict><key>Name</key><string>Added Later</string></dict>\n");
            // Moving the write time a minute ahead guarantees a newer timestamp than the earlier
            // write.
            File.SetLastWriteTime(TestLibrary.XmlFile, DateTime.Now.AddMinutes(1));
            // Polls for up to 10 s (50 × 200 ms) for the reader to pick up the change.
            for (int i = 0; i < 50 && !phone.GetPlaylistNames().Contains("Added Later"); i++)
            {
                Thread.Sleep(200);
            }
            Assert.Contains("Added Later", phone.GetPlaylistNames());
        }

        [Fact]
        public void NamesWithQuotesAreFound()
        {
            Assert.Equal(new[] { "Song B" }, phone.GetArtistFiles("The \"Best\" Band's").Select(f => f.SongName));
            Assert.Equal(new[] { "Song B" }, phone.GetPlaylistFiles("\"Quoted\" Mix").Select(f => f.SongName));
        }

        [Fact]
        public void ProtectedRemoteAndLocationlessTracksAreSkippedAndMissingFilesListed()
        {
            List<PlaylistFileInfo> files = phone.GetGenreFiles("Rock");
            // Of the Rock tracks, only these three are listed, in this order; Missing is kept even
            // though its file does not exist.
            Assert.Equal(new[] { "Song A", "Song C", "Missing" }, files.Select(f => f.SongName));
            PlaylistFileInfo missing = files[2];
            Assert.Equal(Path.Combine(TestLibrary.Songs, "Gone", "missing.mp3"), missing.FileLocation);
            // A missing file is listed with its path and a length of 0.
            Assert.Equal(0, missing.FileLength);
        }

        /// <summary>Holds the write-back to iTunes, so that listings must merge the cached counts.</summary>
        private class HeldWriteBack : IiTunesHelper
        {
            public readonly ManualResetEvent Release = new ManualResetEvent(false);
            public readonly ManualResetEvent Failed = new ManualResetEvent(false);
            public bool Fails;
            /// <summary>
            /// Blocks until Release is set; when Fails is true, it signals Failed and then throws,
            /// as a failed write-back would.
            /// </summary>
            public void UpdatePlayedSkippedCounts(List<UpdatePlayCount> newplaycounts)
            {
                Release.WaitOne();
                if (Fails)
                {
                    Failed.Set();
                    throw new InvalidOperationException("iTunes is busy");
                }
            }
            /// <summary>
            /// Every listing member throws here, so listings that succeed while this helper is
            /// installed must come from the XML reader.
            /// </summary>
            public string GetItunesVersion() { throw new NotSupportedException(); }
            public List<string> GetPlaylists() { throw new NotSupportedException(); }
            public List<string> GetArtists() { throw new NotSupportedException(); }
            public List<string> GetGenres() { throw new NotSupportedException(); }
            public List<PlaylistFileInfo> GetPlaylistFiles(string playlistName) { throw new NotSupportedException(); }
            public List<PlaylistFileInfo> GetArtistFiles(string artistName) { throw new NotSupportedException(); }
            public List<PlaylistFileInfo> GetGenreFiles(string genre) { throw new NotSupportedException(); }
            public void AddSongToLibrary(string fileLocation, List<string> playlists) { throw new NotSupportedException(); }
            public byte[] GetArtwork(int trackID, string persistentId) { return new byte[0]; }
        }

        [Fact]
        public void SentPlayCountsAreMergedIntoListingsUntilWrittenBack()
        {
            // Swaps the reader singleton's private helper for the held one; the finally block puts
            // the original back.
            FieldInfo real = typeof(iTunesXmlReader).GetField("realiTuneshelper", BindingFlags.NonPublic | BindingFlags.Instance);
            object original = real.GetValue(iTunesXmlReader.INSTANCE);
            var held = new HeldWriteBack();
            real.SetValue(iTunesXmlReader.INSTANCE, held);
            try
            {
                // The first entry carries a persistent id alongside database id 999. A rating of
                // -1 leaves Song A's existing rating of 60 in place, and an empty date leaves Song
                // B with the minimum date.
                phone.UpdateSongCounts(new List<UpdatePlayCount>
                {
                    new UpdatePlayCount { Persistentid = "00000000000000A1", Databaseid = 999, Newplaycount = 10, Newskipcount = 0, Newplaydate = "2026-06-01T00:00:00Z", Newrating = -1 },
                    new UpdatePlayCount { Databaseid = 102, Newplaycount = 1, Newskipcount = 0, Newplaydate = "2020-01-01T00:00:00Z", Newrating = 0 },
                    new UpdatePlayCount { Databaseid = 101, Newplaycount = 4, Newskipcount = 0, Newplaydate = "", Newrating = -1 },
                });
                // The write-back is still blocked on Release, so these values can only come from
                // the cached counts merged into the listing.
                List<PlaylistFileInfo> files = phone.GetPlaylistFiles("Mix");
                PlaylistFileInfo a = files.First(f => f.SongName == "Song A");
                Assert.Equal(new object[] { 10, 60, "2026-06-01T00:00:00Z" }, new object[] { a.Playcount, a.Rating, a.Lastplaydate });
                PlaylistFileInfo c = files.First(f => f.SongName == "Song C");
                Assert.Equal(new object[] { 5, 0, "2026-01-01T00:00:00Z" }, new object[] { c.Playcount, c.Rating, c.Lastplaydate });
                PlaylistFileInfo b = files.First(f => f.SongName == "Song B");
                Assert.Equal(new object[] { 4, "0001-01-01T00:00:00Z" }, new object[] { b.Playcount, b.Lastplaydate });

                held.Release.Set();
                // After release, Mix's first song should go back to 3 once the cache is cleared;
                // this polls for up to 5 s.
                for (int i = 0; i < 50 && phone.GetPlaylistFiles("Mix")[0].Playcount != 3; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Equal(3, phone.GetPlaylistFiles("Mix")[0].Playcount);

                // a failed write-back leaves the counts cached, and the program running
                held.Fails = true;
                phone.UpdateSongCounts(new List<UpdatePlayCount> { new UpdatePlayCount { Databaseid = 100, Newplaycount = 8, Newskipcount = 0, Newplaydate = "", Newrating = -1 } });
                // Sleeping after Failed gives the throw time to finish before the listing is
                // checked for the still-cached 8.
                Assert.True(held.Failed.WaitOne(5000));
                Thread.Sleep(200);
                Assert.Equal(8, phone.GetPlaylistFiles("Mix")[0].Playcount);
            }
            finally
            {
                // Releasing first keeps a blocked write-back from hanging. Restoring before the
                // empty update sends that update to the original helper.
                held.Release.Set();
                real.SetValue(iTunesXmlReader.INSTANCE, original);
                phone.UpdateSongCounts(new List<UpdatePlayCount>());
            }
        }
    }
}
