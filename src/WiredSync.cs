/*
 * Runs a one-way wired sync of a music library into a folder on a removable drive, driven by a
 * Thrift-serialised request file that sits in that folder. DoSync decides whether to run.
 * SyncThread opens a status form on its own thread, loads the request, asks ValriDexServerHandler
 * for the names and file lists of the selected playlists, artists and genres, and then runs the
 * steps in a fixed order: update play counts, delete stale files and playlists, import files from
 * an amazonmp3 folder at the drive root, then copy playlists, genres and artists. Each copied song
 * queues an album-art job on the thread pool, and each group waits for its jobs before the next
 * group starts. A completion record written at the end stops the sync from running again for 12
 * hours.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using log4net;
using Thrift.Protocol;
using Thrift.Transport;

namespace ValriDex
{
    /// <summary>
    /// Holds the state of one sync run. DoSync must be the entry point, because each step reads the
    /// request loaded by SyncThread and the file lists fetched there.
    /// </summary>
    public class WiredSync
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WiredSync));

        /// <summary>
        /// Characters removed from every path component. These are '!', '#', '"', '*', '/', ':',
        /// '&lt;', '&gt;', '?', '\', '|' and the control range 0x00–0x1F (which includes tab, CR,
        /// LF, escape and form feed).
        /// </summary>
        private static readonly Regex invalidChars = new Regex("[!\\x00-\\x1F#\"\\*/:<>\\?\\\\\\|\\t\\r\\n\\e\\f]");
        /// <summary>
        /// Dots are stripped from both ends of each path component by this pattern and the next
        /// one.
        /// </summary>
        private static readonly Regex trailingDots = new Regex("\\.+$");
        private static readonly Regex leadingDots = new Regex("^\\.+");

        public delegate void StatusChangedEventHandler(object sender, StatusChangedEventArgs e);

        public event StatusChangedEventHandler StatusChanged;
        public event EventHandler SyncComplete;

        /// <summary>
        /// Each artist, album and song-name component is cut to this many characters before invalid
        /// characters are stripped, so a sanitised component can end up shorter than 100
        /// characters.
        /// </summary>
        private const int MAX_SONG_NAME_LEN = 100;

        /// <summary>
        /// Static, so the re-entry guard in DoSync is shared by every WiredSync instance in the
        /// process, not just this one.
        /// </summary>
        private static bool syncRunning = false;

        private FileInfo syncFile;

        private ValriDexServerHandler handler;

        /// <summary>
        /// Selected playlist, artist and genre names mapped to the song lists the handler returned
        /// for them. SyncThread fills these maps before any copy step reads them.
        /// </summary>
        private Dictionary<string, List<PlaylistFileInfo>> playlistFiles = new Dictionary<string, List<PlaylistFileInfo>>();
        private Dictionary<string, List<PlaylistFileInfo>> artistFiles = new Dictionary<string, List<PlaylistFileInfo>>();
        private Dictionary<string, List<PlaylistFileInfo>> genreFiles = new Dictionary<string, List<PlaylistFileInfo>>();

        /// <summary>
        /// The request read from the sync file: which names to sync, the option flags, the
        /// play-count data and the hash that CheckIsLite checks.
        /// </summary>
        private WiredSyncInfo wirelessSyncInfo;
        private DirectoryInfo valriDexDirectory;

        /// <summary>
        /// The record that is built up during the run and then serialised to wiredsyncdone.dat.
        /// DoSync also reads it back from that file to decide whether to skip the run.
        /// </summary>
        private WiredSyncComplete wiredSyncComplete;

        /// <summary>
        /// Starts as true, and CheckIsLite sets it to false only when the hash matches. While it is
        /// true, only the first selected playlist is synced and each group's new copies are capped.
        /// </summary>
        private bool isLite = true;

        /// <summary>
        /// One event per album-art job queued by the current group. A job's index in this list is
        /// the counter passed to it, so the list is cleared only after every event has been waited
        /// on.
        /// </summary>
        private List<ManualResetEvent> manualResetEvents = new List<ManualResetEvent>();

        /// <summary>
        /// The arguments handed to one thread-pool album-art job. Counter is the index of that
        /// job's event in manualResetEvents.
        /// </summary>
        private class AlbumArtContext
        {
            public int DatabaseID { get; private set; }
            public DirectoryInfo CopyToDirectory { get; private set; }
            public int Counter { get; private set; }
            public string PersistentId { get; private set; }

            public AlbumArtContext(int counter, int databaseID, string persistentId, DirectoryInfo copyToDirectory)
            {
                DatabaseID = databaseID;
                CopyToDirectory = copyToDirectory;
                Counter = counter;
                PersistentId = persistentId;
            }
        }

        /// <summary>
        /// Carries a stage title and a detail message to StatusChanged subscribers. An empty
        /// Message is passed when there is no detail to show.
        /// </summary>
        public class StatusChangedEventArgs
        {
            public string Stage { get; private set; }
            public string Message { get; private set; }

            public StatusChangedEventArgs(string stage, string message)
            {
                this.Stage = stage;
                this.Message = message;
            }
        }

        /// <summary>
        /// The sync folder is taken as the directory that holds the request file. Removal, path
        /// building and the amazonmp3 and Playlist locations are all resolved from that folder.
        /// </summary>
        public WiredSync(FileInfo syncFile)
        {
            this.syncFile = syncFile;
            this.valriDexDirectory = syncFile.Directory;
        }

        /// <summary>
        /// Runs the whole sync on the calling thread and returns when it has finished. It returns
        /// at once if a sync is already running, or if the completion file shows a sync within the
        /// last 12 hours. Exceptions raised before SyncThread starts are logged, not thrown.
        /// </summary>
        public void DoSync()
        {
            if (syncRunning)
            {
                return;
            }
            syncRunning = true;
            try
            {
                // check if sync has been done before
                string syncCompleteFile = Path.Combine(valriDexDirectory.FullName, "wiredsyncdone.dat");

                // When no completion file exists, for example on a first sync, the run always goes
                // ahead.
                if (File.Exists(syncCompleteFile))
                {
                    using (FileStream fs = new FileStream(syncCompleteFile, FileMode.Open))
                    {
                        TStreamTransport transport = new TStreamTransport(fs, null);
                        TBinaryProtocol protocol = new TBinaryProtocol(transport);

                        wiredSyncComplete = new WiredSyncComplete();
                        wiredSyncComplete.Read(protocol);

                        transport.Close();
                    }
                    // Both times are compared in UTC. For example, with a last sync at 06:00Z, a
                    // call at 17:59Z gives 11.98 hours and is skipped, while a call at 18:01Z
                    // gives 12.02 hours and runs.
                    if (DateTime.Now.ToUniversalTime().Subtract(DateTime.Parse(wiredSyncComplete.Lastsynctime).ToUniversalTime()).TotalHours <= 12.0d)
                    {
                        Log.Debug("Skipping since last sync is less than 12 hours");
                        syncRunning = false;
                        return;
                    }
                }

                SyncThread();
            }
            catch (Exception exc)
            {
                Log.Error("Error starting wired sync", exc);
            }

            // The guard is cleared on the normal path and after a caught exception, so a later
            // call can start a new sync.
            syncRunning = false;
        }

        /// <summary>
        /// Raised synchronously on the sync thread. A handler that updates a form has to marshal
        /// the update to that form's own thread.
        /// </summary>
        private void NotifySetStatus(string stage, string message)
        {
            if (this.StatusChanged != null)
            {
                this.StatusChanged(this, new StatusChangedEventArgs(stage, message));
            }
        }

        /// <summary>
        /// The event arguments are passed as null, so handlers must not read them.
        /// </summary>
        private void NotifySyncComplete()
        {
            if (this.SyncComplete != null)
            {
                this.SyncComplete(this, null);
            }
        }


        /// <summary>
        /// Runs the status form on its own message loop, so the form stays responsive while the
        /// sync thread blocks on copies. Cancelling from the form only sets isCancelled, and the
        /// steps check that flag between files.
        /// </summary>
        private void threadedForm()
        {
            WiredSyncStatus status = new WiredSyncStatus(this);
            status.SyncCancelled += new EventHandler(wiredSyncStatus_SyncCancelled);
            System.Windows.Forms.Application.Run(status);
        }

        /// <summary>
        /// Written by the form thread and polled by the sync thread. Once it is set, nothing resets
        /// it for the rest of this instance's life.
        /// </summary>
        private bool isCancelled = false;

        private void wiredSyncStatus_SyncCancelled(object sender, EventArgs e)
        {
            isCancelled = true;
        }

        /// <summary>
        /// The ordered body of a sync. Removal runs before copying, so stale files are gone before
        /// free space is checked for new ones. If the run is cancelled, the request file is deleted
        /// and no completion file is written. Any exception is logged, and SyncComplete is raised
        /// in every case.
        /// </summary>
        private void SyncThread()
        {
            // The form thread needs STA apartment state for Windows Forms. It is started before
            // any work, so status events can reach the form.
            Thread statusThread = new Thread(threadedForm);
            statusThread.SetApartmentState(ApartmentState.STA);
            statusThread.Start();
            string syncCompleteFile = Path.Combine(valriDexDirectory.FullName, "wiredsyncdone.dat");
            try
            {
                NotifySetStatus(Strings.StartingSync, "");
                this.handler = new ValriDexServerHandler();
                // The request file is opened read-only with shared read access, then deserialised
                // with the Thrift binary protocol.
                using (FileStream fs = new FileStream(this.syncFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    TStreamTransport transport = new TStreamTransport(fs, null);
                    TBinaryProtocol protocol = new TBinaryProtocol(transport);

                    this.wirelessSyncInfo = new WiredSyncInfo();
                    this.wirelessSyncInfo.Read(protocol);

                    fs.Close();
                }

                // The output lists are created up front, so the copy steps can add to them without
                // null checks.
                wiredSyncComplete = new WiredSyncComplete();
                wiredSyncComplete.Amazonmp3files = new List<string>();
                wiredSyncComplete.Syncplaylists = new List<WiredSyncCompletePlaylist>();
                wiredSyncComplete.Syncartists = new List<WiredSyncCompletePlaylist>();
                wiredSyncComplete.Syncgenres = new List<WiredSyncCompletePlaylist>();

                NotifySetStatus(Strings.GettingPlaylists, "");
                // The full name lists are stored in the completion record. The copy steps then
                // walk those stored lists in the handler's order, not in the order of the request.
                List<string> playlists = this.handler.getPlaylistNames();
                this.wiredSyncComplete.Playlistnames = playlists;
                foreach (string playlist in playlists)
                {
                    // Only selected names are fetched. The ContainsKey check stops a name that
                    // appears twice from throwing on Dictionary.Add. Each copy step indexes these
                    // maps only with names that passed this same test.
                    if (this.wirelessSyncInfo.Syncplaylists.Contains(playlist) && !this.playlistFiles.ContainsKey(playlist))
                    {
                        NotifySetStatus(Strings.GettingPlaylists, string.Format(Strings.GettingFiles, playlist));
                        this.playlistFiles.Add(playlist, this.handler.getPlaylistFiles(playlist));
                    }
                }

                NotifySetStatus(Strings.GettingArtists, "");
                List<string> artists = this.handler.getArtistNames();
                this.wiredSyncComplete.Artistnames = artists;
                foreach (string artist in artists)
                {
                    if (this.wirelessSyncInfo.Syncartists.Contains(artist) && !this.artistFiles.ContainsKey(artist))
                    {
                        NotifySetStatus(Strings.GettingArtists, string.Format(Strings.GettingFiles, artist));
                        this.artistFiles.Add(artist, this.handler.getArtistFiles(artist));
                    }
                }

                NotifySetStatus(Strings.GettingGenres, "");
                List<string> genres = this.handler.getGenreNames();
                this.wiredSyncComplete.Genrenames = genres;
                foreach (string genre in genres)
                {
                    if (this.wirelessSyncInfo.Syncgenres.Contains(genre) && !this.genreFiles.ContainsKey(genre))
                    {
                        NotifySetStatus(Strings.GettingGenres, string.Format(Strings.GettingFiles, genre));
                        this.genreFiles.Add(genre, this.handler.getGenreFiles(genre));
                    }
                }

                // Must run before the copy steps, because they read isLite to apply the lite
                // limits.
                CheckIsLite();

                DoUpdatePlayCount();

                // Each step is skipped once cancellation is seen, and each step also checks the
                // flag inside its own loop.
                if (!isCancelled)
                    RemoveFilesNotInSync();

                if (!isCancelled)
                    RemovePlaylistsNotInSync();

                if (!isCancelled)
                    TransferAmazonMp3();

                if (!isCancelled)
                    SyncPlaylists();

                if (!isCancelled)
                    SyncGenre();

                if (!isCancelled)
                    SyncArtist();

                if (!isCancelled)
                {
                    // Stored as an ISO-8601 UTC string. This is the value DoSync parses for its
                    // 12-hour check.
                    wiredSyncComplete.Lastsynctime = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                    using (FileStream fs = new FileStream(syncCompleteFile, FileMode.Create))
                    {
                        TStreamTransport transport = new TStreamTransport(null, fs);
                        TBinaryProtocol protocol = new TBinaryProtocol(transport);

                        wiredSyncComplete.Write(protocol);

                        transport.Close();
                    }
                    NotifySetStatus(Strings.SyncComplete, "");
                    // Pauses five seconds after the final status is reported and before
                    // SyncComplete is raised.
                    Thread.Sleep(5000);
                }
                else
                {
                    // After a cancel the request file is removed, and no completion record is
                    // written.
                    syncFile.Delete();
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception.ToString(), exception);
            }

            NotifySyncComplete();

            return;
        }

        /// <summary>
        /// Grants the full mode only when the request is not marked lite and its Hash equals an MD5
        /// taken over a fixed prefix string followed by every selected playlist name. The names are
        /// joined in request order with no separator, so reordering the names changes the hash.
        /// </summary>
        private void CheckIsLite()
        {
            isLite = true;
            if (wirelessSyncInfo.IsLite)
            {
                return;
            }

            string data = "LICENSE_SALT_PLACEHOLDER";
            foreach (var playlist in wirelessSyncInfo.Syncplaylists)
            {
                data += playlist;
            }

            // Hash encodes with ASCII, so any non-ASCII character in a playlist name becomes '?'
            // before hashing. The request's hash has to be computed the same way to match.
            byte[] checkHash = Hash(data);

            if (checkHash.SequenceEqual(wirelessSyncInfo.Hash))
            {
                isLite = false;
            }
        }

        /// <summary>
        /// Returns the 16-byte MD5 digest of the ASCII bytes of the given string.
        /// </summary>
        private byte[] Hash(string hashString)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] hash = md5.ComputeHash(encoding.GetBytes(hashString));
            return hash;
        }

        /// <summary>
        /// Passes the play-count data from the request to the handler, but only when the request
        /// asks for play-count updates.
        /// </summary>
        private void DoUpdatePlayCount()
        {
            if (wirelessSyncInfo.UpdatePlayCounts)
            {
                NotifySetStatus(Strings.UpdateSongPlayCounts, "");
                this.handler.updatesongcounts(this.wirelessSyncInfo.Playcountinfo);
            }
        }

        /// <summary>
        /// Deletes every file under the sync folder whose path is not one this sync would produce,
        /// unless the request says to keep old files. Paths are compared in lowercase, so they must
        /// match exactly what ConvertPlaylistFileInfoToFilePath builds. When CheckedFilesOnly is
        /// set, unchecked songs count as unwanted and are deleted.
        /// </summary>
        private void RemoveFilesNotInSync()
        {
            if (this.wirelessSyncInfo.DontDeleteOldFiles)
            {
                return;
            }
            Log.Debug("Wired Sync: removing files not in sync");
            List<string> checkFiles = new List<string>();

            NotifySetStatus(Strings.RemovingOldFiles, "");
            // Walks all three maps. Because the maps hold only selected names, the Contains test
            // here always passes for entries built by SyncThread.
            foreach (KeyValuePair<string, List<PlaylistFileInfo>> kvp in playlistFiles.Concat(artistFiles).Concat(genreFiles))
            {
                if (this.wirelessSyncInfo.Syncplaylists.Contains(kvp.Key) || this.wirelessSyncInfo.Syncartists.Contains(kvp.Key) || this.wirelessSyncInfo.Syncgenres.Contains(kvp.Key))
                {
                    foreach (var playlistFile in kvp.Value)
                    {
                        if (!wirelessSyncInfo.CheckedFilesOnly || playlistFile.Enabled)
                        {
                            checkFiles.Add(ConvertPlaylistFileInfoToFilePath(playlistFile).ToLower());
                        }
                    }
                }
            }

            // Lists every file in every subfolder of the sync folder, including the
            // Playlist-independent art files that are excluded below.
            FileInfo[] syncedFiles = this.valriDexDirectory.GetFiles("*.*", SearchOption.AllDirectories);
            for (int i = 0; i < syncedFiles.Length; ++i)
            {
                NotifySetStatus(Strings.RemovingOldFiles, (i + 1) + " / " + syncedFiles.Length);
                FileInfo file = syncedFiles[i];
                // Album art, the request file and the completion file never appear in checkFiles.
                // They are skipped by name, case-insensitively, so they are never deleted here.
                if (file.Name.ToLower() == "albumart.jpg")
                {
                    continue;
                }
                if (file.Name.ToLower() == "wiredsync.dat")
                {
                    continue;
                }
                if (file.Name.ToLower() == "wiredsyncdone.dat")
                {
                    continue;
                }
                if (isCancelled)
                    return;
                // The read-only flag is cleared before deleting. A failure on one file is logged,
                // and the loop moves on to the next file.
                if (file.Exists && !checkFiles.Contains(file.FullName.ToLower()))
                {
                    try
                    {
                        // file no longer to be synced
                        Log.Debug("Wired Sync: file no longer in sync: " + file.FullName);
                        file.IsReadOnly = false;
                        file.Delete();
                        // After a file is removed, its album and artist folders are pruned upward
                        // if they are now empty.
                        PurgeEmptyDirectories(file.Directory);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("unable to remove file " + file.ToString(), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a folder that has no subfolders and either no files or only albumart.jpg, then
        /// repeats the test on its parent. The walk stops at a folder named valridex (any case),
        /// and Delete(true) also removes a leftover albumart.jpg.
        /// </summary>
        private void PurgeEmptyDirectories(DirectoryInfo directory)
        {
            // hack to make sure this doesn't delete the valridex dir
            if (directory.Name.ToLower() == "valridex")
            {
                return;
            }
            FileInfo[] files = directory.GetFiles();
            if (directory.GetDirectories().Length == 0 && (files.Length == 0 || (files.Length == 1 && files[0].Name.ToLower() == "albumart.jpg")))
            {
                //directory empty
                directory.Delete(true);
                PurgeEmptyDirectories(directory.Parent);
            }
        }

        /// <summary>
        /// Builds the target path as syncFolder\artist\album\songname_persistentid plus the
        /// extension, with each part passed through ReplaceInvalidCharacters. For example, album
        /// artist "AC/DC", album "Live", song "Thunder", id "X1" and extension ".mp3" give
        /// syncFolder\ACDC\Live\Thunder_X1.mp3.
        /// </summary>
        private string ConvertPlaylistFileInfoToFilePath(PlaylistFileInfo playlistFileInfo)
        {
            string artist = ReplaceInvalidCharacters(playlistFileInfo.Artist);
            // A non-empty album artist takes priority over the track artist, so an album with
            // mixed track artists lands in one folder.
            if (!string.IsNullOrEmpty(playlistFileInfo.Albumartist))
            {
                artist = ReplaceInvalidCharacters(playlistFileInfo.Albumartist);
            }
            string album = ReplaceInvalidCharacters(playlistFileInfo.Albumn);
            string name = ReplaceInvalidCharacters(playlistFileInfo.SongName);
            // With no persistent id, the name has no suffix, so two songs with the same title on
            // one album map to the same file.
            if (playlistFileInfo.Persistentid != null)
            {
                name = name + "_" + playlistFileInfo.Persistentid;
            }
            string filePath = Path.Combine(this.valriDexDirectory.FullName, artist + Path.DirectorySeparatorChar + album + Path.DirectorySeparatorChar + name + playlistFileInfo.Extension);
            return filePath;
        }

        /// <summary>
        /// Cleans one path component: it truncates to 100 characters, strips invalid characters,
        /// strips dots from the end and then from the start, removes apostrophes, and trims spaces.
        /// For example, "..AC/DC.." becomes "ACDC".
        /// </summary>
        private string ReplaceInvalidCharacters(string input)
        {
            if (input != null)
            {
                if (input.Length > MAX_SONG_NAME_LEN)
                {
                    input = input.Substring(0, MAX_SONG_NAME_LEN);
                }
                input = invalidChars.Replace(input, "");
                input = trailingDots.Replace(input, "");
                input = leadingDots.Replace(input, "");
                input = input.Replace("'", "").Trim();
            }
            // Null, empty, or input that becomes empty after cleaning, such as "???", becomes
            // "Unknown".
            if (string.IsNullOrEmpty(input))
            {
                input = "Unknown";
            }
            return input;
        }

        /// <summary>
        /// Deletes .m3u files in the Playlist folder beside the sync folder whose names are not
        /// among the selected playlists. Names are compared after the same cleaning used when the
        /// files are written, and the comparison is case-sensitive. Nothing happens if the folder
        /// is missing.
        /// </summary>
        private void RemovePlaylistsNotInSync()
        {

            Log.Debug("Wired Sync: removing playlists not in sync");
            // The Playlist folder is a sibling of the sync folder, not inside it, so
            // RemoveFilesNotInSync never touches the .m3u files.
            DirectoryInfo directoryInfo = new DirectoryInfo(Path.Combine(this.valriDexDirectory.Parent.FullName, "Playlist"));
            if (directoryInfo.Exists == false)
            {
                return;
            }
            NotifySetStatus(Strings.RemovingOldPlaylists, "");

            List<string> playlists = new List<string>();
            foreach (string playlist in this.wirelessSyncInfo.Syncplaylists)
            {
                playlists.Add(this.ReplaceInvalidCharacters(playlist));
            }

            FileInfo[] playlistFiles = directoryInfo.GetFiles("*.m3u");
            foreach (FileInfo playlistFile in playlistFiles)
            {
                string playlistName = Path.GetFileNameWithoutExtension(playlistFile.Name);
                if (isCancelled)
                {
                    break;
                }
                if (!playlists.Contains(playlistName))
                {
                    // file no longer to be synced
                    Log.Debug("Wired Sync: removing playlist not in sync: " + playlistFile.FullName);
                    playlistFile.Delete();
                }
            }
        }

        /// <summary>
        /// Copies files from the amazonmp3 folder at the root of the sync drive into the user's
        /// Music folder, optionally deletes each source file, adds each copy to the library through
        /// the helper, and records its device path. The step only runs when the folder exists and
        /// the request enables it.
        /// </summary>
        private void TransferAmazonMp3()
        {
            Log.Debug("Wired Sync: amazon mp3 transfer");
            DirectoryInfo amazonDir = new DirectoryInfo(Path.Combine(this.valriDexDirectory.Root.FullName, "amazonmp3"));
            if (amazonDir.Exists == true && wirelessSyncInfo.SyncAmazonMp3)
            {
                // Found dir get all the files.
                NotifySetStatus(Strings.AmazonMp3Upload, "");
                FileInfo[] amazonMp3Files = amazonDir.GetFiles("*.*", SearchOption.AllDirectories);
                foreach (FileInfo amazonFile in amazonMp3Files)
                {
                    // Any file whose full path contains .imagecache is skipped.
                    if (amazonFile.FullName.Contains(".imagecache"))
                    {
                        continue;
                    }
                    if (isCancelled)
                    {
                        break;
                    }
                    // The drive root is replaced with "sdcard\". For example, with root E:\ the
                    // file E:\amazonmp3\a\song.mp3 gives sdcard\amazonmp3\a\song.mp3.
                    string relFilename = "sdcard" + Path.DirectorySeparatorChar + amazonFile.FullName.Remove(0, amazonFile.Directory.Root.FullName.Length);

                    // The local copy keeps that relative path under Music\amazonmp3, for example
                    // Music\amazonmp3\sdcard\amazonmp3\a\song.mp3.
                    FileInfo copyToFilePath = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "amazonmp3\\" + relFilename));
                    if (!copyToFilePath.Directory.Exists)
                    {
                        copyToFilePath.Directory.Create();
                    }

                    // A file that already exists at the destination is not copied again, deleted,
                    // added to the library, or recorded.
                    if ((!copyToFilePath.Exists))
                    {
                        Log.Debug("Wired Sync: copying " + amazonFile.FullName + " to " + copyToFilePath.FullName);
                        NotifySetStatus(Strings.AmazonMp3Upload, Strings.Transferring + amazonFile.Name);
                        // copy file to local music directory
                        amazonFile.CopyTo(copyToFilePath.FullName);
                        // The source is deleted only after CopyTo returns. A copy failure throws
                        // out of this step and is caught in SyncThread before any delete happens.
                        if (wirelessSyncInfo.DeleteAmazonAfterTransfer)
                        {
                            amazonFile.Delete();
                        }
                        // add song to library
                        IiTunesHelper iTunesHelper = ITunesHelperFactory.GetHelper();
                        try
                        {
                            iTunesHelper.AddSongToLibrary(copyToFilePath.FullName, wirelessSyncInfo.Uploadplaylists.Playlists);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error adding to library", ex);
                        }
                        // Records the device-style path with forward slashes, for example
                        // /sdcard/amazonmp3/a/song.mp3.
                        wiredSyncComplete.Amazonmp3files.Add("/" + relFilename.Replace('\\', '/'));
                    }
                }
            }
        }

        /// <summary>
        /// For each selected playlist, in the handler's order, copies missing songs into the sync
        /// folder, waits for their album art, and writes an .m3u file in the Playlist folder. Each
        /// playlist is added to the completion record only when it finishes without cancellation.
        /// Songs already on the drive are listed without being copied.
        /// </summary>
        private void SyncPlaylists()
        {
            Log.Debug("Wired Sync: sync playlist");
            DirectoryInfo playlistDirectory = new DirectoryInfo(Path.Combine(this.valriDexDirectory.Parent.FullName, "Playlist"));

            int playListCount = 0;
            foreach (string playlistName in this.wiredSyncComplete.Playlistnames)
            {
                if (isCancelled)
                {
                    return;
                }
                if (this.wirelessSyncInfo.Syncplaylists.Contains(playlistName))
                {
                    // In lite mode the step returns after the first selected playlist, so no later
                    // playlist is synced.
                    if (playListCount > 0 && isLite)
                    {
                        return;
                    }
                    playListCount++;

                    NotifySetStatus(playlistName + " " + Strings.Playlist, "");
                    Log.Debug("Wired Sync: starting playlist " + playlistName);
                    // The playlist text starts with a byte-order mark, and each entry ends with
                    // "\n".
                    StringBuilder playlist = new StringBuilder("\ufeff");

                    FileInfo playlistFile = new FileInfo(Path.Combine(playlistDirectory.FullName, ReplaceInvalidCharacters(playlistName) + ".m3u"));

                    WiredSyncCompletePlaylist copiedPlaylist = new WiredSyncCompletePlaylist();
                    copiedPlaylist.Syncfiles = new List<PlaylistFileInfo>();
                    copiedPlaylist.Name = playlistName;

                    int playlistSize = 0;
                    foreach (PlaylistFileInfo playlistFileInfo in this.playlistFiles[playlistName])
                    {
                        if (!wirelessSyncInfo.CheckedFilesOnly || playlistFileInfo.Enabled)
                        {
                            // playlistSize counts only songs copied in this run. The check comes
                            // before the copy, so at a count of 20 one more song is still copied,
                            // and the cap takes effect after 21 new copies. Songs already present
                            // on the drive never count toward it.
                            if (isLite && playlistSize > 20)
                            {
                                Log.Info("Hit 20 song count limit for this playlist");
                                continue;
                            }
                            if (isCancelled)
                            {
                                break;
                            }
                            FileInfo playlistFilePathInfo = new FileInfo(ConvertPlaylistFileInfoToFilePath(playlistFileInfo));
                            // Each entry is the file's path without the drive root, prefixed with
                            // /sdcard/ and written with forward slashes. For example,
                            // E:\sync\A\B\C_X1.mp3 becomes /sdcard/sync/A/B/C_X1.mp3.
                            if (playlistFilePathInfo.Exists)
                            {
                                // add to playlist
                                playlist.Append("/sdcard/").Append(playlistFilePathInfo.FullName.Remove(0, playlistFilePathInfo.Directory.Root.FullName.Length).Replace('\\', '/')).Append("\n");
                                copiedPlaylist.Syncfiles.Add(playlistFileInfo);
                            }
                            else
                            {
                                // The first character of the target path is used as the drive name
                                // for the free-space check.
                                DriveInfo valriDexDriveInfo = new DriveInfo(playlistFilePathInfo.FullName.Substring(0, 1));
                                FileInfo playlistSongInfo = new FileInfo(playlistFileInfo.FileLocation);

                                // A song whose source file is missing, or that is larger than the
                                // drive's free space, is logged and left out of both the playlist
                                // and the completion record.
                                if (!playlistSongInfo.Exists || valriDexDriveInfo.AvailableFreeSpace < playlistSongInfo.Length)
                                {
                                    Log.Debug("missing or out of drive space for file: " + playlistFileInfo.FileLocation);
                                }
                                else
                                {
                                    Log.Debug("Wired Sync: copy " + playlistFileInfo.FileLocation + " to " + playlistFilePathInfo);
                                    if (playlistFilePathInfo.Directory.Exists == false)
                                    {
                                        playlistFilePathInfo.Directory.Create();
                                    }
                                    NotifySetStatus(playlistName + " " + Strings.Playlist, Strings.Transferring + "\n" + playlistFileInfo.Artist + "\n" + playlistFileInfo.Albumn + "\n" + playlistFileInfo.SongName);
                                    // copy file to valridex
                                    try
                                    {
                                        // A copy error is only logged. The song is still queued
                                        // for album art and added to the playlist.
                                        File.Copy(playlistFileInfo.FileLocation, playlistFilePathInfo.FullName);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error("Error copying file", ex);
                                    }

                                    if (isCancelled)
                                        break;

                                    // queue job to get album art
                                    this.manualResetEvents.Add(new ManualResetEvent(false));
                                    // The new event's index, Count - 1, is passed as the job's
                                    // counter, so the worker can signal its own event.
                                    this.GetAlbumArt(this.manualResetEvents.Count - 1, playlistFileInfo.Databaseid, playlistFileInfo.Persistentid, playlistFilePathInfo.Directory);
                                    playlist.Append("/sdcard/").Append(playlistFilePathInfo.FullName.Remove(0, playlistFilePathInfo.Directory.Root.FullName.Length).Replace('\\', '/')).Append("\n");
                                    copiedPlaylist.Syncfiles.Add(playlistFileInfo);
                                    playlistSize++;
                                }
                            }
                        }
                    }

                    NotifySetStatus(playlistName + " " + Strings.Playlist, "");
                    // wait for album art to finish copying
                    foreach (ManualResetEvent manualResetEvent in this.manualResetEvents)
                    {
                        // Blocks until every art job of this playlist has signalled. The events
                        // are then closed and cleared, so counters for the next group start again
                        // at 0.
                        manualResetEvent.WaitOne();
                        manualResetEvent.Close();
                    }
                    this.manualResetEvents.Clear();

                    // write playlist file

                    if (isCancelled == false)
                    {
                        // The .m3u file is written only when the run was not cancelled during this
                        // playlist, and the Playlist folder is created if needed.
                        Log.Debug("Wired Sync: writing m3u file: " + playlistFile.FullName);
                        if (playlistFile.Directory.Exists == false)
                        {
                            playlistFile.Directory.Create();
                        }
                        File.WriteAllText(playlistFile.FullName, playlist.ToString());
                        wiredSyncComplete.Syncplaylists.Add(copiedPlaylist);
                    }
                }
            }
        }


        /// <summary>
        /// Queues one album-art job on the thread pool. The caller must add the job's event to
        /// manualResetEvents before calling, at the index given by counter.
        /// </summary>
        private void GetAlbumArt(int counter, int databaseID, string persistentId, DirectoryInfo copyToDirectory)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(GetAlbumArtThread), new AlbumArtContext(counter, databaseID, persistentId, copyToDirectory));
        }

        /// <summary>
        /// Fetches art for one song from the handler and saves it as AlbumArt.jpg in the album
        /// folder. It always signals its event at the end, even after an error, so the waiting loop
        /// can finish.
        /// </summary>
        private void GetAlbumArtThread(object context)
        {
            AlbumArtContext albumArtContext = (AlbumArtContext)context;
            AlbumArtRequest request = new AlbumArtRequest();
            request.Databaseid = albumArtContext.DatabaseID;
            request.Persistentid = albumArtContext.PersistentId;
            try
            {
                string copyToFile = Path.Combine(albumArtContext.CopyToDirectory.FullName, "AlbumArt.jpg");
                // One image is kept per album folder, so later songs in the same folder skip the
                // request.
                if (false == File.Exists(copyToFile))
                {
                    Log.Debug("Wired Sync: Getting artwork for song ID: " + albumArtContext.DatabaseID);
                    var albumArt = this.handler.getAlbumArt(request);
                    if (albumArt.Data.Length > 0)
                    {
                        Log.Debug("Wired Sync: writing album art to: " + copyToFile);
                        File.WriteAllBytes(copyToFile, albumArt.Data);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error("Error getting album art", exc);
            }
            // Guards the index so a job can still finish without throwing if the list is shorter
            // than its counter.
            if (manualResetEvents.Count > albumArtContext.Counter)
            {
                manualResetEvents[albumArtContext.Counter].Set();
            }
        }

        /// <summary>
        /// Works like SyncPlaylists for selected artists, but writes no .m3u file and has no limit
        /// on how many artists are synced. Lite mode still caps new copies per artist. SyncThread
        /// runs it after SyncGenre.
        /// </summary>
        private void SyncArtist()
        {
            Log.Debug("Wired Sync: sync artist");
            foreach (string artistName in this.wiredSyncComplete.Artistnames)
            {
                if (isCancelled)
                {
                    return;
                }
                if (this.wirelessSyncInfo.Syncartists.Contains(artistName))
                {
                    NotifySetStatus(Strings.Artist + " " + artistName, "");
                    Log.Debug("Wired Sync: starting artist " + artistName);

                    WiredSyncCompletePlaylist copiedPlaylist = new WiredSyncCompletePlaylist();
                    copiedPlaylist.Syncfiles = new List<PlaylistFileInfo>();
                    copiedPlaylist.Name = artistName;

                    int playlistSize = 0;
                    // Songs already on the drive are recorded without being copied. Missing source
                    // files, and files too large for the drive's free space, are skipped.
                    foreach (PlaylistFileInfo playlistFileInfo in this.artistFiles[artistName])
                    {
                        if (!wirelessSyncInfo.CheckedFilesOnly || playlistFileInfo.Enabled)
                        {
                            if (isLite && playlistSize > 20)
                            {
                                Log.Info("Hit 20 song count limit for this playlist");
                                continue;
                            }
                            if (isCancelled)
                            {
                                break;
                            }
                            FileInfo playlistFilePathInfo = new FileInfo(ConvertPlaylistFileInfoToFilePath(playlistFileInfo));
                            if (playlistFilePathInfo.Exists)
                            {
                                // add to playlist
                                copiedPlaylist.Syncfiles.Add(playlistFileInfo);
                            }
                            else
                            {
                                DriveInfo valriDexDriveInfo = new DriveInfo(playlistFilePathInfo.FullName.Substring(0, 1));
                                FileInfo playlistSongInfo = new FileInfo(playlistFileInfo.FileLocation);

                                if (!playlistSongInfo.Exists || valriDexDriveInfo.AvailableFreeSpace < playlistSongInfo.Length)
                                {
                                    Log.Debug("missing or out of drive space for file: " + playlistFileInfo.FileLocation);
                                }
                                else
                                {
                                    Log.Debug("Wired Sync: copy " + playlistFileInfo.FileLocation + " to " + playlistFilePathInfo);
                                    if (playlistFilePathInfo.Directory.Exists == false)
                                    {
                                        playlistFilePathInfo.Directory.Create();
                                    }
                                    NotifySetStatus(Strings.Artist + " " + artistName, Strings.Transferring + "\n" + playlistFileInfo.Artist + "\n" + playlistFileInfo.Albumn + "\n" + playlistFileInfo.SongName);
                                    // copy file to valridex
                                    try
                                    {
                                        File.Copy(playlistFileInfo.FileLocation, playlistFilePathInfo.FullName);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error("Error copying file", ex);
                                    }

                                    if (isCancelled)
                                        break;

                                    // queue job to get album art
                                    this.manualResetEvents.Add(new ManualResetEvent(false));
                                    this.GetAlbumArt(this.manualResetEvents.Count - 1, playlistFileInfo.Databaseid, playlistFileInfo.Persistentid, playlistFilePathInfo.Directory);
                                    // add playlist entry
                                    copiedPlaylist.Syncfiles.Add(playlistFileInfo);
                                    playlistSize++;
                                }
                            }
                        }
                    }
                    // wait for album art to finish copying
                    foreach (ManualResetEvent manualResetEvent in this.manualResetEvents)
                    {
                        manualResetEvent.WaitOne();
                        manualResetEvent.Close();
                    }
                    this.manualResetEvents.Clear();
                    wiredSyncComplete.Syncartists.Add(copiedPlaylist);
                }
            }
        }

        /// <summary>
        /// Works like SyncArtist, using the genre lists. Each finished genre is recorded in
        /// Syncgenres, including a genre whose copy loop stopped early because of a cancel.
        /// </summary>
        private void SyncGenre()
        {
            Log.Debug("Wired Sync: sync genre");
            foreach (string genreName in this.wiredSyncComplete.Genrenames)
            {
                if (isCancelled)
                {
                    return;
                }
                if (this.wirelessSyncInfo.Syncgenres.Contains(genreName))
                {
                    NotifySetStatus(Strings.Genre + " " + genreName, "");
                    Log.Debug("Wired Sync: starting genre " + genreName);

                    WiredSyncCompletePlaylist copiedPlaylist = new WiredSyncCompletePlaylist();
                    copiedPlaylist.Syncfiles = new List<PlaylistFileInfo>();
                    copiedPlaylist.Name = genreName;

                    int playlistSize = 0;
                    // The same 20-song lite check and the same copy, art and record sequence as in
                    // SyncArtist apply to each song in the genre.
                    foreach (PlaylistFileInfo playlistFileInfo in this.genreFiles[genreName])
                    {
                        if (!wirelessSyncInfo.CheckedFilesOnly || playlistFileInfo.Enabled)
                        {
                            if (isLite && playlistSize > 20)
                            {
                                Log.Info("Hit 20 song count limit for this playlist");
                                continue;
                            }
                            if (isCancelled)
                            {
                                break;
                            }
                            FileInfo playlistFilePathInfo = new FileInfo(ConvertPlaylistFileInfoToFilePath(playlistFileInfo));
                            if (playlistFilePathInfo.Exists)
                            {
                                // add to playlist
                                copiedPlaylist.Syncfiles.Add(playlistFileInfo);
                            }
                            else
                            {
                                DriveInfo valriDexDriveInfo = new DriveInfo(playlistFilePathInfo.FullName.Substring(0, 1));
                                FileInfo playlistSongInfo = new FileInfo(playlistFileInfo.FileLocation);

                                if (!playlistSongInfo.Exists || valriDexDriveInfo.AvailableFreeSpace < playlistSongInfo.Length)
                                {
                                    Log.Debug("missing or out of drive space for file: " + playlistFileInfo.FileLocation);
                                }
                                else
                                {
                                    Log.Debug("Wired Sync: copy " + playlistFileInfo.FileLocation + " to " + playlistFilePathInfo);
                                    if (playlistFilePathInfo.Directory.Exists == false)
                                    {
                                        playlistFilePathInfo.Directory.Create();
                                    }
                                    NotifySetStatus(Strings.Genre + " " + genreName, Strings.Transferring + "\n" + playlistFileInfo.Artist + "\n" + playlistFileInfo.Albumn + "\n" + playlistFileInfo.SongName);
                                    // copy file to valridex
                                    try
                                    {
                                        File.Copy(playlistFileInfo.FileLocation, playlistFilePathInfo.FullName);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error("Error copying file", ex);
                                    }


                                    if (isCancelled)
                                        break;

                                    // queue job to get album art
                                    this.manualResetEvents.Add(new ManualResetEvent(false));
                                    this.GetAlbumArt(this.manualResetEvents.Count - 1, playlistFileInfo.Databaseid, playlistFileInfo.Persistentid, playlistFilePathInfo.Directory);
                                    // add playlist entry
                                    copiedPlaylist.Syncfiles.Add(playlistFileInfo);
                                    playlistSize++;
                                }
                            }
                        }
                    }
                    // wait for album art to finish copying
                    foreach (ManualResetEvent manualResetEvent in this.manualResetEvents)
                    {
                        manualResetEvent.WaitOne();
                        manualResetEvent.Close();
                    }
                    this.manualResetEvents.Clear();
                    wiredSyncComplete.Syncgenres.Add(copiedPlaylist);
                }
            }
        }
    }
}
