/*
 * Serves a remote Thrift interface over the local music library, with every library lookup going
 * through the helper object below. The plain methods fetch lists, files, artwork or counts and
 * rethrow any failure as ValriDexException. Each overload that takes Authentication checks the
 * password first and, for lists, serialises the result with the Thrift binary protocol and gzips
 * it. File-list queries record every returned path in allowedFiles, and getFileData reads only
 * paths recorded there, so a song must be listed before it can be downloaded. Uploads build up
 * chunk by chunk in a temp file, are checked by MD5 on the last chunk, then moved under My Music
 * and added to the library.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Linq;
using log4net;
using System.Security.Cryptography;
using System.Reflection;
using System.Diagnostics;
using System.IO.Compression;
using Thrift.Transport;

namespace ValriDex
{
    public class ValriDexServerHandler : ValriDexServer.Iface
    {
        /// <summary>
        /// Library queries, play-count updates, artwork lookups and library additions in this class
        /// all go through this one helper, obtained from the factory when the handler is
        /// constructed.
        /// </summary>
        private IiTunesHelper itunesHelper = ITunesHelperFactory.GetHelper();

        public ValriDexServerHandler()
        {
        }

        /// <summary>
        /// get the remote version - for doing things like refusing a connection
        /// are the versions don't match
        /// </summary>
        /// <returns></returns>
        public int getRemoteVersion()
        {
            return 8;
        }

        /// <summary>
        /// Any failure from the helper is logged and rethrown as ValriDexException whose Why holds
        /// the full exception text, including the stack trace; the other plain query methods do the
        /// same.
        /// </summary>
        public List<string> getPlaylistNames()
        {

            Log.Debug("Getting playlistNames");
            try
            {
                List<string> results = itunesHelper.GetPlaylists();
                Log.Debug("Done getting playlistNames");
                return results;
            }
            catch (Exception e)
            {
                Log.Error("getPlaylistNames", e);
                throw new ValriDexException() { Why = e.ToString() };
            }
        }
        /// <summary>
        /// After the password check it reuses the plain overload, writes the list as a PlaylistData
        /// struct with the binary protocol into memory, and returns the gzipped bytes; the receiver
        /// must gunzip and decode with the same struct. The artist, genre and file-list overloads
        /// follow these same steps.
        /// </summary>
        public byte[] getPlaylistNames(Authentication authentication)
        {
            CheckAuthentication(authentication);
            var results = getPlaylistNames();
            var data = new PlaylistData();
            data.Playlist = results;

            var ms = new MemoryStream();
            // The transport gets no input stream and the memory stream as output, because it is
            // only written to.
            var transport = new TStreamTransport(null, ms);

            Thrift.Protocol.TBinaryProtocol tp = new Thrift.Protocol.TBinaryProtocol(transport);
            data.Write(tp);
            return GZip(ms.ToArray());
        }

        public List<string> getArtistNames()
        {

            Log.Debug("Getting artist Names");
            try
            {
                List<string> results = itunesHelper.GetArtists();
                Log.Debug("Done getting artist Names");
                return results;
            }
            catch (Exception e)
            {
                Log.Error("getArtistNames", e);
                throw new ValriDexException() { Why = e.ToString() };
            }
        }
        /// <summary>
        /// Same encoding as the playlist overload, with ArtistData as the container.
        /// </summary>
        public byte[] getArtistNames(Authentication authentication)
        {
            CheckAuthentication(authentication);
            var results = getArtistNames();
            var data = new ArtistData();
            data.Artist = results;
            var ms = new MemoryStream();
            var transport = new TStreamTransport(null, ms);

            var tp = new Thrift.Protocol.TBinaryProtocol(transport);
            data.Write(tp);
            return GZip(ms.ToArray());
        }

        public List<string> getGenreNames()
        {
            Log.Debug("Getting Genre Names");
            try
            {
                List<string> results = itunesHelper.GetGenres();
                Log.Debug("Done getting Genre Names");
                return results;
            }
            catch (Exception e)
            {
                Log.Error("getGenreNames", e);
                throw new ValriDexException() { Why = e.ToString() };
            }
        }
        /// <summary>
        /// Same encoding as the playlist overload, with GenreData as the container.
        /// </summary>
        public byte[] getGenreNames(Authentication authentication)
        {
            CheckAuthentication(authentication);
            var results = getGenreNames();
            var data = new GenreData();
            data.Genre = results;

            var ms = new MemoryStream();
            var transport = new TStreamTransport(null, ms);
            var tp = new Thrift.Protocol.TBinaryProtocol(transport);
            data.Write(tp);
            return GZip(ms.ToArray());
        }

        /// <summary>
        /// Static, so every handler instance shares it. It starts signalled, updatesongcounts
        /// resets it while it runs, and each file-list query waits on it, so a listing that starts
        /// during an update waits for the update to finish.
        /// </summary>
        static ManualResetEvent playCountUpdateDone = new ManualResetEvent(true);
        /// <summary>
        /// Holds the paths this handler instance has returned from file-list queries, and
        /// getFileData refuses any other path. Entries are added but never removed, and every
        /// access takes a lock on the set.
        /// </summary>
        readonly HashSet<string> allowedFiles = new HashSet<string>();

        /// <summary>
        /// Duplicate locations are ignored by the set.
        /// </summary>
        private void allowSongs(List<PlaylistFileInfo> playlistFiles)
        {
            lock (allowedFiles)
            {
                foreach (PlaylistFileInfo info in playlistFiles)
                {
                    allowedFiles.Add(info.FileLocation);
                }
            }
        }

        public List<PlaylistFileInfo> getPlaylistFiles(string playlistName)
        {
            Log.Debug("Getting playlist files for " + playlistName);
            try
            {
                // Blocks while a play-count update holds the event reset.
                playCountUpdateDone.WaitOne();
                List<PlaylistFileInfo> results = itunesHelper.GetPlaylistFiles(playlistName);
                // Registering the results here is what later lets getFileData serve these files.
                allowSongs(results);
                return results;
            }
            catch (Exception e)
            {
                Log.Error("getPlaylistFiles", e);
                throw new ValriDexException() { Why = e.ToString() };
            }
        }

        public byte[] getPlaylistFiles(Authentication authentication, string playlistName)
        {
            CheckAuthentication(authentication);
            var results = getPlaylistFiles(playlistName);
            var data = new PlaylistFileInfoData();
            data.PlaylistData = results;
            var ms = new MemoryStream();
            var transport = new TStreamTransport(null, ms);
            var tp = new Thrift.Protocol.TBinaryProtocol(transport);
            data.Write(tp);
            Log.Debug("Done getting playlist files for " + playlistName);
            return GZip(ms.ToArray());
        }

        /// <summary>
        /// Same flow as getPlaylistFiles, keyed by artist.
        /// </summary>
        public List<PlaylistFileInfo> getArtistFiles(string artistName)
        {
            Log.Debug("Getting artist files for " + artistName);
            try
            {
                playCountUpdateDone.WaitOne();
                List<PlaylistFileInfo> results = itunesHelper.GetArtistFiles(artistName);
                allowSongs(results);
                return results;
            }
            catch (Exception e)
            {
                Log.Error("getArtistFiles", e);
                throw new ValriDexException() { Why = e.ToString() };
            }
        }

        public byte[] getArtistFiles(Authentication authentication, string artistName)
        {
            CheckAuthentication(authentication);
            var results = getArtistFiles(artistName);
            var data = new PlaylistFileInfoData();
            data.PlaylistData = results;

            var ms = new MemoryStream();
            var transport = new TStreamTransport(null, ms);
            var tp = new Thrift.Protocol.TBinaryProtocol(transport);
            data.Write(tp);

            Log.Debug("Done getting artist files for " + artistName);

            return GZip(ms.ToArray());
        }

        /// <summary>
        /// Same flow as getPlaylistFiles, keyed by genre.
        /// </summary>
        public List<PlaylistFileInfo> getGenreFiles(string genreName)
        {
            Log.Debug("Getting genre files for " + genreName);
            try
            {
                playCountUpdateDone.WaitOne();
                List<PlaylistFileInfo> results = itunesHelper.GetGenreFiles(genreName);
                allowSongs(results);
                return results;
            }
            catch (Exception e)
            {
                Log.Error("getGenreFiles", e);
                throw new ValriDexException() { Why = e.ToString() };
            }
        }
        public byte[] getGenreFiles(Authentication authentication, string genreName)
        {
            CheckAuthentication(authentication);
            var results = getGenreFiles(genreName);
            var data = new PlaylistFileInfoData();
            data.PlaylistData = results;

            var ms = new MemoryStream();
            var transport = new TStreamTransport(null, ms);

            var tp = new Thrift.Protocol.TBinaryProtocol(transport);
            data.Write(tp);
            Log.Debug("Done getting genre files for " + genreName);
            return GZip(ms.ToArray());
        }

        /// <summary>
        /// Returns a raw, uncompressed slice of a listed file. The length is clamped to the bytes
        /// left after startByte: a 1000-byte file read with startByte 900 and length 500 gives a
        /// 100-byte buffer.
        /// </summary>
        public byte[] getFileData(Authentication authentication, string file, int startByte, int length)
        {
            CheckAuthentication(authentication);
            lock (allowedFiles)
            {
                // The path must match exactly a string returned by an earlier file-list call on
                // this handler.
                if (!allowedFiles.Contains(file))
                {
                    Log.Error("Error reading file - not in allowed files" + file);
                    throw new ValriDexException() { Why = "File is not in the list of songs" };
                }
            }

            var info = new FileInfo(file);
            if (!info.Exists)
            {
                Log.Error("Error reading file - does not exist" + file);
                throw new FileReadError() { Why = "File missing" };
            }

            byte[] buf;

            try
            {
                // FileShare.ReadWrite lets the read go ahead even while another process has the
                // file open for writing.
                using (var fs = System.IO.File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A startByte past the end makes this negative, so the allocation below throws
                    // and the caller gets a FileReadError.
                    length = Math.Min((int)(fs.Length - startByte), length);
                    buf = new byte[length];
                    fs.Seek(startByte, SeekOrigin.Begin);

                    int total = 0;
                    // Read may return fewer bytes than asked for, so the loop continues until the
                    // buffer is full. A zero-byte read before that means the file ended early.
                    while (length - total > 0)
                    {
                        int bytesread = fs.Read(buf, total, length - total);
                        total += bytesread;
                        if (bytesread == 0)
                        {
                            Log.Error("Unexpected end of file");
                            throw new IOException("Unexpected end of file");
                        }
                    }
                    fs.Close();
                }
            }
            catch (Exception e)
            {
                // Every failure inside the block, including the early end of file, is rethrown as
                // FileReadError carrying the full exception text.
                Log.Error("Error reading file " + file, e);
                throw new FileReadError() { Why = e.ToString() };
            }

            return buf;
        }

        // the temp file of each upload in progress, by file name; clients upload at the same time
        Dictionary<string, FileInfo> uploadTempFiles = new Dictionary<string, FileInfo>();

        /// <summary>
        /// Used to upload file data into the server
        /// If starting a new file then totallength will be greater than data.length
        /// otherwise they will be equal so after writing data, we should check the MD5 hash
        /// and return false if need to upload again or true if uploaded safely
        /// </summary>
        /// <param name="authentication"></param>
        /// <param name="file"></param>
        /// <param name="startByte"></param>
        /// <param name="totalLength"></param>
        /// <param name="data"></param>
        /// <param name="hash"></param>
        /// <returns></returns>
        public bool uploadFileData(Authentication authentication, string file, int startByte, int totalLength, byte[] data, byte[] hash)
        {
            CheckAuthentication(authentication);
            Log.Debug("Uploading data for file " + file);
            // The path is resolved before anything is written, so a name that escapes the upload
            // folder fails before any temp file exists.
            var uploadPath = GetUploadPath(file);
            FileInfo tempFile;

            lock (uploadTempFiles)
            {
                uploadTempFiles.TryGetValue(file, out tempFile);
            }

            // No upload is in progress for this name, so only a chunk starting at byte 0 may begin
            // one.
            if (tempFile == null)
            {
                if (startByte != 0)
                {
                    throw new Exception("Cannot create a new upload and start on byte not 0");
                }
                // The temp file is filled with totalLength zero bytes so that later chunks can be
                // written at their offsets within it.
                tempFile = new FileInfo(System.IO.Path.GetTempFileName());
                //write out temp file but zero fill to given length
                using (var fs = System.IO.File.OpenWrite(tempFile.FullName))
                {
                    for (int i = 0; i < totalLength; i++)
                    {
                        fs.WriteByte(0);
                    }
                    fs.Close();
                }
                lock (uploadTempFiles)
                {
                    uploadTempFiles[file] = tempFile;
                }
            }

            //write the data
            int length = (totalLength - startByte) < data.Length ? (totalLength - startByte) : data.Length;
            Log.Debug("Writing byte " + startByte + " ");

            // At most totalLength minus startByte bytes are written at startByte. For example,
            // totalLength 1000, startByte 800 and 500 data bytes writes 200 bytes.
            using (var tempFs = System.IO.File.Open(tempFile.FullName, FileMode.OpenOrCreate))
            {
                tempFs.Seek(startByte, SeekOrigin.Begin);
                tempFs.Write(data, 0, length);
                tempFs.Flush();
                tempFs.Close();
            }

            // A chunk that reaches or passes the end completes the upload; in the example above,
            // 200 <= 500. Earlier chunks return false, so false means either that more data is
            // needed or, after the last chunk, that the hash failed.
            if ((totalLength - startByte) <= data.Length)
            {
                //got to end - uploaded file should be complete so do hash check

                if (!GetMD5HashFromFile(tempFile.FullName).SequenceEqual(hash))
                {
                    Log.Error("hashes dont match");
                    // On a mismatch the temp file and its dictionary entry are kept. A later call
                    // for the same name therefore reuses that file instead of starting over, and
                    // may start at a nonzero byte.
                    return false;
                }

                var newFile = new FileInfo(uploadPath);

                if (!newFile.Directory.Exists)
                {
                    newFile.Directory.Create();
                }

                // An existing file at the target path is replaced.
                if (newFile.Exists)
                {
                    newFile.Delete();
                }
                System.IO.File.Move(tempFile.FullName, newFile.FullName);

                try
                {
                    // Songs are added to whatever playlists were last set through
                    // setUploadPlaylists. A failure here is only logged: the moved file stays in
                    // place and the call still returns true.
                    itunesHelper.AddSongToLibrary(newFile.FullName, uploadPlaylists);
                }
                catch (Exception e)
                {
                    Log.Error("Error adding to library", e);
                }

                lock (uploadTempFiles)
                {
                    uploadTempFiles.Remove(file);
                }
                Log.Debug("Done uploading for file " + file);
                return true;
            }

            Log.Debug("Done uploading data for file " + file);

            return false;
        }

        /// <summary>
        /// Maps the client's name to a path under the amazonmp3 folder in the user's My Music
        /// folder. GetFullPath resolves '..' segments before the prefix test. The trailing
        /// separator on the prefix stops a sibling folder whose name only begins with the same text
        /// from matching, and the comparison ignores case.
        /// </summary>
        private static string GetUploadPath(string file)
        {
            var baseDir = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "amazonmp3"));
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, file));
            var prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                Log.Error("Upload file name is outside the upload folder " + file);
                throw new ValriDexException() { Why = "Invalid file name" };
            }
            return fullPath;
        }

        public void updatesongcounts(List<UpdatePlayCount> newplaycounts)
        {
            try
            {
                // The event is reset before the update and set again in finally, so listings
                // waiting in WaitOne resume even if the update throws.
                playCountUpdateDone.Reset();
                itunesHelper.UpdatePlayedSkippedCounts(newplaycounts);
            }
            finally
            {
                playCountUpdateDone.Set();
            }
        }

        public void updatesongcounts(Authentication authentication, List<UpdatePlayCount> newplaycounts)
        {
            CheckAuthentication(authentication);
            updatesongcounts(newplaycounts);
        }

        public AlbumArtData getAlbumArt(AlbumArtRequest albumArtReq)
        {
            Log.Debug("Getting album art " + albumArtReq);
            try
            {
                var results = new AlbumArtData();
                results.Data = itunesHelper.GetArtwork(albumArtReq.Databaseid, albumArtReq.Persistentid);
                // Data.Length is read here, so a null array from the helper ends in the catch
                // below as a ValriDexException.
                Log.Debug("Artwork for id " + albumArtReq.Databaseid + " was " + results.Data.Length);
                return results;
            }
            catch (Exception e)
            {
                Log.Error("getAlbumArt", e);
                throw new ValriDexException() { Why = e.ToString() };
            }
        }

        public AlbumArtData getAlbumArt(Authentication authentication, AlbumArtRequest albumArtReq)
        {
            CheckAuthentication(authentication);
            return getAlbumArt(albumArtReq);
        }

        /// <summary>
        /// Starts empty and is replaced as a whole by setUploadPlaylists; all uploads on this
        /// handler use the current list.
        /// </summary>
        private List<string> uploadPlaylists = new List<string>();

        public void setUploadPlaylists(Authentication authentication, SetUploadPlaylistRequest uploadPlaylistRequest)
        {
            CheckAuthentication(authentication);
            // Stores the request's list reference itself, not a copy.
            uploadPlaylists = uploadPlaylistRequest.Playlists;
        }

        /// <summary>
        /// Needs no authentication. It reports the OS version string, the assembly version and the
        /// configured library name.
        /// </summary>
        public ServerInfo getServerInfo()
        {
            return new ServerInfo()
                       {
                           Os = Environment.OSVersion.VersionString,
                           Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                           Libraryname = Settings.LibraryName
                       };
        }

        /// <summary>
        /// Reads the whole file to produce its 16-byte MD5 digest, which uploadFileData compares
        /// with the hash sent by the client.
        /// </summary>
        protected byte[] GetMD5HashFromFile(string fileName)
        {
            byte[] retVal;

            using (var file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                MD5 md5 = new MD5CryptoServiceProvider();
                retVal = md5.ComputeHash(file);
                file.Close();
            }

            return retVal;
        }

        /// <summary>
        /// The GZipStream must be closed before ToArray so that the gzip footer gets written;
        /// ToArray still works after the MemoryStream is closed.
        /// </summary>
        private byte[] GZip(byte[] data)
        {
            byte[] gzipbuf = null;

            using (var stream = new MemoryStream())
            {
                using (var compressionStream = new GZipStream(stream, CompressionMode.Compress))
                {
                    compressionStream.Write(data, 0, data.Length);
                    compressionStream.Flush();
                    compressionStream.Close();
                }
                gzipbuf = stream.ToArray();
            }
            return gzipbuf;
        }


        /// <summary>
        /// Each Authentication overload calls this before doing any work. A null authentication, or
        /// a password that differs from Settings.Password, throws AuthenticationException.
        /// </summary>
        private void CheckAuthentication(Authentication authentication)
        {
            if (authentication == null || authentication.Password != Settings.Password)
            {
                throw new AuthenticationException() { Why = "Passwords do not match" };
            }
        }

        static readonly ILog Log = LogManager.GetLogger(typeof(ValriDexServerHandler));

    }
}
