/*
 * Drives the handler that TestLibrary.Handler builds over the test library XML, through the
 * in-memory Phone, checking each call a phone makes. The tests cover version and server info, the
 * name listings, file metadata and byte-range downloads, and the rule that a file can be
 * downloaded only after a listing has returned it. They also cover chunked uploads and their
 * refusals, the album-art sources, and password checks on every authenticated call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Thrift;
using Xunit;

namespace ValriDex.Tests
{
    /// <summary>The calls the phone makes, answered from the library XML.</summary>
    public class ServerTests
    {
        /// <summary>
        /// Each test gets its own Phone, so a test that changes Password leaves the others alone.
        /// </summary>
        private readonly Phone phone = new Phone(TestLibrary.Handler()) { Password = Settings.Password };

        [Fact]
        public void RemoteVersionAndServerInfo()
        {
            Assert.Equal(8, phone.GetRemoteVersion());
            ServerInfo info = phone.GetServerInfo();
            Assert.Equal(Settings.LibraryName, info.Libraryname);
            // The version must equal the server assembly's version string, so it follows the
            // assembly's versioning rather than a constant.
            Assert.Equal(typeof(ValriDexServerHandler).Assembly.GetName().Version.ToString(), info.Version);
            Assert.False(string.IsNullOrEmpty(info.Os));
        }

        [Fact]
        public void PlaylistArtistAndGenreNames()
        {
            // Names keep their embedded quotes; only the first three playlists are compared.
            Assert.Equal(new[] { "Library", "Mix", "\"Quoted\" Mix" }, phone.GetPlaylistNames().Take(3));
            // Artist E comes after The "Best" Band's, so the listing keeps its own order rather
            // than sorting alphabetically.
            Assert.Equal(new[] { "Artist A", "The \"Best\" Band's", "Artist E" }, phone.GetArtistNames());
            Assert.Equal(new[] { "Rock", "Pop", "Jazz" }, phone.GetGenreNames());
        }

        [Fact]
        public void ListedFilesCanBeDownloaded()
        {
            List<PlaylistFileInfo> files = phone.GetPlaylistFiles("Mix");
            Assert.Equal(new[] { "Song A", "Song B", "Song C", "Missing" }, files.Take(4).Select(f => f.SongName));
            PlaylistFileInfo song = files[0];
            string path = Path.Combine(TestLibrary.Songs, "A", "a.mp3");
            Assert.Equal(path, song.FileLocation);
            // FileLength is the size of the file on disk in bytes.
            Assert.Equal(new FileInfo(path).Length, song.FileLength);
            Assert.Equal(".mp3", song.Extension);
            Assert.Equal("00000000000000A1", song.Persistentid);
            Assert.Equal(100, song.Databaseid);
            // Durations are in milliseconds: 215000 is 3 minutes 35 seconds.
            Assert.Equal(215000, song.SongDurationMs);

            byte[] all = File.ReadAllBytes(path);
            // Start 100 and length 50 give exactly bytes 100 to 149.
            Assert.Equal(all.Skip(100).Take(50), phone.GetFileData(path, 100, 50));
            // A request for 4096 bytes starting 10 before the end returns just those 10 bytes, so
            // an overlong length is clipped rather than refused.
            Assert.Equal(all.Skip(all.Length - 10), phone.GetFileData(path, all.Length - 10, 4096));
        }

        [Fact]
        public void FilesOfArtistAndGenreBecomeDownloadable()
        {
            string path = Path.Combine(TestLibrary.Songs, "C", "c.mp3");
            // c.mp3 is refused until GetArtistFiles returns it; after that, the same download
            // succeeds.
            Assert.Throws<ValriDexException>(() => phone.GetFileData(path, 0, 10));
            Assert.Contains(path, phone.GetArtistFiles("Artist A").Select(f => f.FileLocation));
            Assert.Equal(10, phone.GetFileData(path, 0, 10).Length);

            path = Path.Combine(TestLibrary.Songs, "B", "b.mp3");
            // Pop holds only b.mp3, and listing the genre is enough to allow its download.
            Assert.Equal(new[] { path }, phone.GetGenreFiles("Pop").Select(f => f.FileLocation));
            Assert.Equal(10, phone.GetFileData(path, 0, 10).Length);
        }

        [Fact]
        public void FileDataIsRefusedForUnlistedAndDeletedFiles()
        {
            string unlisted = Path.Combine(TestLibrary.Songs, "B", "Folder.jpg");
            // A path in a song folder that no listing has returned is refused with this Why text.
            Assert.Equal("File is not in the list of songs", Assert.Throws<ValriDexException>(() => phone.GetFileData(unlisted, 0, 10)).Why);

            string path = TestLibrary.MakeSong(Path.Combine(TestLibrary.Songs, "E", "e.mp3"), "Deleted", "Artist E", "Jazz", null);
            Assert.Equal(new[] { path }, phone.GetArtistFiles("Artist E").Select(f => f.FileLocation));
            // Deleting the file after listing keeps its path allowed, so the call reaches the disk
            // and fails with FileReadError rather than ValriDexException.
            File.Delete(path);
            Assert.Equal("File missing", Assert.Throws<FileReadError>(() => phone.GetFileData(path, 0, 10)).Why);
        }

        [Fact]
        public void UploadedChunksMakeTheFile()
        {
            // The 3000 bytes count 0 to 255 over and over, so a chunk written at the wrong offset
            // changes the file's content.
            byte[] data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            byte[] hash = MD5.Create().ComputeHash(data);
            byte[] other = data.Reverse().ToArray();
            byte[] otherHash = MD5.Create().ComputeHash(other);
            // a second phone uploads to the same server meanwhile
            Assert.False(phone.UploadFileData("Uploads/new.mp3", 0, data.Length, data.Take(1000).ToArray(), hash));
            Assert.False(phone.UploadFileData("Uploads/other.mp3", 0, other.Length, other.Take(1000).ToArray(), otherHash));
            // The first chunk of each file returns false because the file is not yet whole. The
            // second reaches the total length with a matching hash and returns true, and the
            // interleaving shows that chunks are kept apart by file name.
            Assert.True(phone.UploadFileData("Uploads/new.mp3", 1000, data.Length, data.Skip(1000).ToArray(), hash));
            Assert.True(phone.UploadFileData("Uploads/other.mp3", 1000, other.Length, other.Skip(1000).ToArray(), otherHash));

            // The name Uploads/new.mp3 becomes a subfolder path under amazonmp3 in the music
            // folder.
            string uploaded = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "amazonmp3", "Uploads", "new.mp3");
            Assert.Equal(data, File.ReadAllBytes(uploaded));
            Assert.Equal(other, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(uploaded), "other.mp3")));
        }

        [Fact]
        public void UploadRefusesBadHashLateStartAndOutsideNames()
        {
            byte[] data = { 1, 2, 3 };
            // This hash is not the data's MD5, so the call returns false and leaves no file.
            Assert.False(phone.UploadFileData("bad.mp3", 0, 3, data, new byte[16]));
            Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "amazonmp3", "bad.mp3")));

            // A first chunk starting at byte 2, with nothing uploaded before, comes back as an
            // application exception rather than a declared one.
            Assert.Throws<TApplicationException>(() => phone.UploadFileData("late.mp3", 2, 3, data, new byte[16]));
            // A name that climbs out of the upload folder with .. is refused with Invalid file
            // name, and nothing appears one level up.
            Assert.Equal("Invalid file name", Assert.Throws<ValriDexException>(() => phone.UploadFileData("../outside.mp3", 0, 3, data, MD5.Create().ComputeHash(data))).Why);
            Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "outside.mp3")));
        }

        [Fact]
        public void AlbumArtFromTagFolderJpgAndAlbumArtLarge()
        {
            // Track 100 returns its tag picture byte for byte. The next two come back as 400 by
            // 400 images, the last by database ID alone, while 103 has no art and gives an empty
            // array.
            Assert.Equal(TestLibrary.PictureA, phone.GetAlbumArt(100, "00000000000000A1"));
            Assert.Equal(new System.Drawing.Size(400, 400), TestLibrary.ImageSize(phone.GetAlbumArt(101, "00000000000000B1")));
            Assert.Equal(new System.Drawing.Size(400, 400), TestLibrary.ImageSize(phone.GetAlbumArt(102, null)));
            Assert.Empty(phone.GetAlbumArt(103, null));
        }

        [Fact]
        public void WrongOrMissingPasswordIsRefused()
        {
            // Every call that carries the auth field; GetRemoteVersion and GetServerInfo send none
            // and are left out.
            var calls = new List<Action<Phone>>
            {
                p => p.GetPlaylistNames(), p => p.GetArtistNames(), p => p.GetGenreNames(),
                p => p.GetPlaylistFiles("Mix"), p => p.GetArtistFiles("Artist A"), p => p.GetGenreFiles("Rock"),
                p => p.GetFileData(Path.Combine(TestLibrary.Songs, "A", "a.mp3"), 0, 10),
                p => p.UploadFileData("x.mp3", 0, 1, new byte[1], new byte[16]),
                p => p.UpdateSongCounts(new List<UpdatePlayCount>()),
                p => p.GetAlbumArt(100, null), p => p.SetUploadPlaylists("Mix"),
            };
            // A wrong password and a null one, which omits the auth field, must both fail with the
            // same Why text on every call.
            foreach (string password in new[] { Settings.Password + "x", null })
            {
                phone.Password = password;
                foreach (var call in calls)
                {
                    Assert.Equal("Passwords do not match", Assert.Throws<AuthenticationException>(() => call(phone)).Why);
                }
            }
        }
    }
}
