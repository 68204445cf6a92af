/*
 * Tests the handler when it reads the library from the running music application through iTunesLib
 * rather than from a library XML. The constructor does the setup only once, while the static field
 * is still null, and holds a type lock while it does. That setup creates an Uploads playlist,
 * builds a tagged MP3 with embedded artwork, registers Uploads as the upload playlist, uploads the
 * song in one chunk, and caches its listed entry. Each test then checks listings, play-count
 * write-back or album art against that shared entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

namespace ValriDex.Tests
{
    /// <summary>With no library XML, the library comes from the iTunes application (the stand-in).</summary>
    [Trait("Library", "Application")]
    public class ApplicationLibraryTests
    {
        /// <summary>
        /// Shared by every instance, since xUnit builds a new class instance for each test; it
        /// stays null until a constructor has uploaded the song, so the upload happens only once.
        /// </summary>
        private static PlaylistFileInfo uploaded;
        private readonly Phone phone = new Phone(new ValriDexServerHandler()) { Password = Settings.Password };

        public ApplicationLibraryTests()
        {
            // If two constructors ran at once, both could see null and upload twice; checking
            // inside the lock lets only the first do the work.
            lock (typeof(ApplicationLibraryTests))
            {
                if (uploaded == null)
                {
                    // The playlist is created in the application first, so that SetUploadPlaylists
                    // below names a playlist the library has.
                    new iTunesLib.iTunesAppClass().CreatePlaylist("Uploads");
                    // The embedded picture is 50 by 80; AlbumArtFromTheLibraryArtwork expects it
                    // back as a 400 by 400 image.
                    string song = TestLibrary.MakeSong(Path.Combine(TestLibrary.Songs, "up.mp3"), "Upload Song", "Upload Artist", "Upload Genre", TestLibrary.Jpeg(50, 80));
                    byte[] data = File.ReadAllBytes(song);
                    phone.SetUploadPlaylists("Uploads");
                    // The whole file goes in one chunk: it starts at 0, its total length equals
                    // the data length, and the hash is the MD5 of all the bytes, so the call must
                    // report the upload complete.
                    Assert.True(phone.UploadFileData("up.mp3", 0, data.Length, data, MD5.Create().ComputeHash(data)));
                    // Single() fails the setup unless exactly one file is listed under the artist,
                    // which also proves the upload reached the library.
                    uploaded = phone.GetArtistFiles("Upload Artist").Single();
                }
            }
        }

        [Fact]
        public void UploadedSongShowsUnderItsArtistGenreAndUploadPlaylist()
        {
            // Uploads land in the amazonmp3 folder under the user's music folder and keep the name
            // the phone sent.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "amazonmp3", "up.mp3"), uploaded.FileLocation);
            Assert.Equal("Upload Song", uploaded.SongName);
            Assert.Contains("Upload Artist", phone.GetArtistNames());
            Assert.Contains("Upload Genre", phone.GetGenreNames());
            Assert.Contains("Uploads", phone.GetPlaylistNames());
            // The genre and playlist listings must each hold this one song and nothing else,
            // compared by persistent ID.
            Assert.Equal(new[] { uploaded.Persistentid }, phone.GetGenreFiles("Upload Genre").Select(f => f.Persistentid));
            Assert.Equal(new[] { uploaded.Persistentid }, phone.GetPlaylistFiles("Uploads").Select(f => f.Persistentid));
            Assert.Equal(16, uploaded.Persistentid.Length);
        }

        [Fact]
        public void PlayCountsAreWrittenToTheLibraryAndOnlyRise()
        {
            // The first update is addressed by persistent ID and sets play count 7, skip count 2,
            // rating 80 and a last-played time; the listing must show all four.
            phone.UpdateSongCounts(new List<UpdatePlayCount> { new UpdatePlayCount { Persistentid = uploaded.Persistentid, Newplaycount = 7, Newskipcount = 2, Newplaydate = "2026-03-01T10:00:00Z", Newrating = 80 } });
            PlaylistFileInfo song = phone.GetArtistFiles("Upload Artist").Single();
            Assert.Equal(new object[] { 7, 2, 80, "2026-03-01T10:00:00Z" }, new object[] { song.Playcount, song.Skipcount, song.Rating, song.Lastplaydate });

            // The second update is addressed by database ID and carries lower counts, an earlier
            // time and rating -1; all four values from the first update remain.
            phone.UpdateSongCounts(new List<UpdatePlayCount> { new UpdatePlayCount { Databaseid = uploaded.Databaseid, Newplaycount = 1, Newskipcount = 0, Newplaydate = "2025-01-01T00:00:00Z", Newrating = -1 } });
            song = phone.GetArtistFiles("Upload Artist").Single();
            Assert.Equal(new object[] { 7, 2, 80, "2026-03-01T10:00:00Z" }, new object[] { song.Playcount, song.Skipcount, song.Rating, song.Lastplaydate });

            // counts still being written back are merged into listings; an empty date leaves the date
            var helper = new iTunesHelper();
            // The helper's private map is read by reflection, so renaming persistentIdPlayCounts
            // makes GetField return null and the test fail. A fresh helper keeps the planted entry
            // away from the phone's handler.
            var cache = (Dictionary<string, UpdatePlayCount>)typeof(iTunesHelper).GetField("persistentIdPlayCounts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(helper);
            cache[uploaded.Persistentid] = new UpdatePlayCount { Persistentid = uploaded.Persistentid, Newplaycount = 9, Newplaydate = "", Newrating = -1 };
            song = helper.GetArtistFiles("Upload Artist").Single();
            // The pending count 9 is shown over the stored 7, while the stored last-played time
            // survives the pending entry's empty date.
            Assert.Equal(new object[] { 9, "2026-03-01T10:00:00Z" }, new object[] { song.Playcount, song.Lastplaydate });
        }

        [Fact]
        public void AlbumArtFromTheLibraryArtwork()
        {
            // A snapshot of the temp folder lets the last assertion show that fetching art leaves
            // no new files behind.
            string[] tempFiles = Directory.GetFiles(Path.GetTempPath());
            Assert.Equal(new System.Drawing.Size(400, 400), TestLibrary.ImageSize(phone.GetAlbumArt(uploaded.Databaseid, uploaded.Persistentid)));
            // With a null persistent ID, the database ID alone must find the track.
            Assert.Equal(new System.Drawing.Size(400, 400), TestLibrary.ImageSize(phone.GetAlbumArt(uploaded.Databaseid, null)));
            // A database ID 1000 past the uploaded one matches no track and gives an empty array,
            // not an exception.
            Assert.Empty(phone.GetAlbumArt(uploaded.Databaseid + 1000, null));
            Assert.Empty(Directory.GetFiles(Path.GetTempPath()).Except(tempFiles));
        }
    }
}
