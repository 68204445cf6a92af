/*
 * Gives access to the local iTunes library over COM. It lists artists, genres and playlists,
 * returns track file details for any one of them, adds a file to the library, writes play, skip,
 * date and rating data back into the library, and fetches cover art as JPEG bytes. Every public
 * method runs its COM work on a new single-threaded-apartment thread that creates and releases its
 * own app object, and the caller waits on that thread with a timeout. Most methods turn a worker
 * error into ValriDexException and a timeout into ITunesTimeoutException.
 * UpdatePlayedSkippedCounts fills two caches under a lock, and the three file listings copy those
 * caches and overlay them onto their results. Tracks are matched by a hex persistent ID built from
 * two 32-bit halves, with the database ID as a fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Threading;
using Thrift.Transport;
using Thrift.Protocol;
using Thrift.Server;
using ValriDex;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace ValriDex
{
    /// <summary>
    /// Keeps no COM object between calls. Only the play-count caches and the current batch
    /// reference outlive a single method call, and the constructor sets up nothing beyond the cache
    /// field initializers.
    /// </summary>
    class iTunesHelper:IiTunesHelper

    {
        static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof (iTunesHelper));
        /// <summary>
        /// 480000 ms is 8 minutes. Every worker join except the one in GetArtwork uses this wait.
        /// </summary>
        const int ITUNES_COMMAND_TIMEOUT = 480000;
        /// <summary>
        /// 30000 ms is 30 seconds. Only GetArtwork uses this shorter wait.
        /// </summary>
        const int ITUNES_GET_ARTWORK_COMMAND_TIMEOUT = 30000;

        /// <summary>
        /// Returns a new COM app object, which the caller must release with ReleaseItunes. Each
        /// public method calls it on its own STA worker thread and uses the object only there. On
        /// failure it may register the server and retry once. If both attempts fail it throws a
        /// plain Exception, which the public method's catch records as its error.
        /// </summary>
        private iTunesLib.iTunesApp getItunesApp()
        {
            // First try com
            iTunesLib.iTunesApp app = null;
            try
            {
                // A direct create works when the COM server is already registered, and then the
                // fallback below never runs.
                app = new iTunesLib.iTunesAppClass();
                Log.Info("Found iTunes com object");
                return app;
            }
            catch (Exception e)
            {
                Log.Error("Unable to find itunes", e);
            }
            // Now try start iTunes
            if (app == null)
            {
                try
                {
                    // The resulting path is <32-bit program folder>\itunes\itunes.exe, with the
                    // folder chosen by ProgramFilesx86. If that helper returns null, Path.Combine
                    // throws, and the catch below logs the error.
                    String itunesPath = Path.Combine(ProgramFilesx86(), "itunes" + Path.DirectorySeparatorChar + "itunes.exe");
                    // Register itunes com
                    if (File.Exists(itunesPath))
                    {
                        // Running the executable with /regserver registers its COM server. Only
                        // the process start is done here; the process is never awaited.
                        ProcessStartInfo startInfo = new ProcessStartInfo(itunesPath, "/regserver");
                        new Process { StartInfo = startInfo }.Start();
                        // This fixed 800 ms pause is the only wait for registration. If
                        // registration takes longer, the second create below can still fail and
                        // reach the final throw.
                        Thread.Sleep(800);
                    }
                    // The second create runs whether or not the executable was found, so a failed
                    // first attempt always gets exactly one retry.
                    app = new iTunesLib.iTunesAppClass();
                    Log.Info("Found iTunes com object");
                    return app;
                }
                catch (Exception e)
                {
                    Log.Error("Unable to find itunes", e);
                }
            }
            // Failed
            Log.Error("Failed to find itunes com object");
            // This message reaches callers inside the Why text of a ValriDexException, because the
            // public methods store ex.ToString().
            throw new Exception("iTunes not found or installed correctly. Reinstall itunes.");
        }

        /// <summary>
        /// Picks the folder for 32-bit programs. A 64-bit process (8-byte IntPtr) and a 32-bit
        /// process on 64-bit Windows (PROCESSOR_ARCHITEW6432 set) both get ProgramFiles(x86). On
        /// 32-bit Windows the result is ProgramFiles. If the variable is unset the result is null.
        /// </summary>
        private static string ProgramFilesx86() {
            if( 8 == IntPtr.Size
                || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))) {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Releases the runtime callable wrapper right away on the owning thread, so the COM
        /// reference drops without waiting for finalization. A non-COM object is left alone.
        /// </summary>
        private void ReleaseItunes(iTunesLib.iTunesApp iTunes)
        {
            if (Marshal.IsComObject(iTunes)) Marshal.ReleaseComObject(iTunes);
        }

        /// <summary>
        /// Cached device entries keyed by track database ID, used only for entries that arrived
        /// without a persistent ID. This object is also the lock for both caches and for
        /// cachedPlayCounts.
        /// </summary>
        private Dictionary<int, UpdatePlayCount> tempPlayCounts = new Dictionary<int, UpdatePlayCount>();
        /// <summary>
        /// Cached device entries keyed by persistent ID, in the 16-hex-digit form that
        /// getPersistentIdFromHiLo produces. An entry goes into this map or into tempPlayCounts,
        /// never both. A later entry with the same key replaces the earlier one.
        /// </summary>
        private Dictionary<string, UpdatePlayCount> persistentIdPlayCounts = new Dictionary<string, UpdatePlayCount>();
        /// <summary>The batch the two caches hold, so that a write-back clears only its own.</summary>
        private List<UpdatePlayCount> cachedPlayCounts;

        public iTunesHelper()
        {

        }
        
        /// <summary>
        /// Returns the version string, or the placeholder text if the app cannot be reached. Unlike
        /// the other calls it never throws and ignores the Join result. After the 8-minute wait it
        /// returns whatever the captured variable holds at that moment.
        /// </summary>
        public string GetItunesVersion()
        {
            string version = "Unable to find iTunes";
            // Each public method follows the same pattern. A new thread is set to STA before Start
            // and owns the COM object for its whole life. Captured locals carry results and errors
            // back to the waiting caller.
            Thread thread = new Thread(() =>
            {
                iTunesLib.iTunesApp iTunes = null;
                try
                {
                    iTunes = getItunesApp();
                    version = iTunes.Version;
                }
                catch (Exception e)
                {
                    Log.Error("Error gettin itunes version", e);
                    // Just leave it not found
                }
                finally
                {
                    if (iTunes != null)
                        ReleaseItunes(iTunes);
                }
            });
            // SetApartmentState must come before Start, because calling it on a running thread
            // throws.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join(ITUNES_COMMAND_TIMEOUT);
            return version;
        }

        /// <summary>
        /// Returns each distinct non-null artist name in the order it first appears in the library
        /// playlist. The List.Contains check costs one pass over the names found so far for each
        /// track.
        /// </summary>
        public List<string> GetArtists()
        {
            Log.Info("Getting artists");
            List<string> artists = new List<string>();
            Exception ex = null;
            Thread thread = new Thread(() =>
            {
                iTunesLib.iTunesApp iTunes = null;
                Log.Info("In getting artists thread -- " + DateTime.Now.ToString());
                try
                {
                    iTunes = getItunesApp();
                    iTunesLib.IITTrackCollection iTunesTracks = iTunes.LibraryPlaylist.Tracks;
                    // No track-kind filter is applied here, unlike GetArtistFiles. An artist whose
                    // tracks are all non-file or protected is still listed, but GetArtistFiles
                    // returns an empty list for it.
                    foreach (iTunesLib.IITTrack track in iTunesTracks)
                    {
                        string artist = track.Artist;
                        // The comparison is exact and case-sensitive, so "Band" and "band" are
                        // listed as two artists.
                        if (artist != null && !artists.Contains(artist))
                            artists.Add(artist);
                    }
                    Log.Info("DOne -- " + DateTime.Now.ToString());
                }
                catch (Exception e)
                {
                    Log.Error("Error getting artist", e);
                    ex = e;
                }
                finally
                {
                    if (iTunes != null)
                        ReleaseItunes(iTunes);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Join returns false if the worker is still running after 8 minutes. The worker is not
            // stopped: it keeps its COM object and keeps filling the list until it ends on its
            // own.
            bool finished = thread.Join(ITUNES_COMMAND_TIMEOUT);
            if (!finished)
            {
                Log.Error("Timeout waiting for artist");
                // Why is set so callers can tell a timeout from other failures, which arrive as
                // ValriDexException.
                throw new ITunesTimeoutException() { Why = "Timeout waiting for artist" };
            }
            // A worker exception is rethrown as a ValriDexException whose Why holds the full
            // exception text, so it can travel back to the remote caller.
            if (ex != null)
            {
                ValriDexException e = new ValriDexException();
                e.Why = ex.ToString();
                Log.Info("Rethrowing exception", ex);
                throw e;
            }
            return artists;
        }

        /// <summary>
        /// Returns one entry per file track whose artist equals artistName exactly, with cached
        /// device data overlaid. Non-file tracks, tracks whose kind text mentions protected, and
        /// tracks with no location are skipped. A track that throws while being read is logged and
        /// left out rather than failing the call. With a null artistName nothing matches and the
        /// list is empty.
        /// </summary>
        public List<PlaylistFileInfo> GetArtistFiles(string artistName)
        {
            List<PlaylistFileInfo> artistFiles = new List<PlaylistFileInfo>();
            Exception ex = null;
            Thread thread = new Thread(() =>
            {
                iTunesLib.iTunesApp iTunes = null;
                Dictionary<int, UpdatePlayCount> syncTempPlayCounts;
                Dictionary<string, UpdatePlayCount> syncPersistentIdPlayCounts;
                // The caches are copied under the lock before any COM work. A batch that arrives
                // mid-scan therefore neither changes this overlay nor waits on this scan. The
                // overlay reflects the caches as they were when the thread started.
                lock (tempPlayCounts)
                {
                    syncTempPlayCounts = new Dictionary<int, UpdatePlayCount>(tempPlayCounts);
                    syncPersistentIdPlayCounts = new Dictionary<string, UpdatePlayCount>(persistentIdPlayCounts);
                }
                try
                {
                    iTunes = getItunesApp();
                    iTunesLib.IITTrackCollection tracks = iTunes.LibraryPlaylist.Tracks;
                    foreach (iTunesLib.IITTrack track in tracks)
                    {
                        String artist = track.Artist;

                        if (artist != null && artist == artistName && track.Kind == iTunesLib.ITTrackKind.ITTrackKindFile)
                        {
                            try
                            {
                                // KindAsString is the readable kind text. Any kind whose
                                // lowercased text contains "protected" is skipped before the
                                // location is read.
                                if (((iTunesLib.IITFileOrCDTrack)track).KindAsString.ToLower().Contains("protected"))
                                    continue;
                                String location = ((iTunesLib.IITFileOrCDTrack)track).Location;
                                // A null or empty location means the library has no file path for
                                // the track, so the track is not returned.
                                if (location != null && location != "")
                                {
                                    FileInfo fileInfo = new FileInfo(location);
                                    PlaylistFileInfo playlistFileInfo = new PlaylistFileInfo();
                                    // A file the library lists but that is missing on disk is
                                    // still returned, with length 0 and the extension cut from the
                                    // raw location. If that location has no '.', LastIndexOf gives
                                    // -1, Substring throws, and the per-track catch drops the
                                    // track.
                                    if (fileInfo.Exists)
                                    {
                                        playlistFileInfo.FileLength = fileInfo.Length;
                                        playlistFileInfo.FileLocation = fileInfo.FullName;
                                        // FileInfo.Extension includes the leading dot, for example
                                        // ".mp3", before it is passed to
                                        // RemoveQuestionFromExtension.
                                        playlistFileInfo.Extension =
                                            ValriDexServerUtils.RemoveQuestionFromExtension(fileInfo.Extension);
                                    }
                                    else
                                    {
                                        playlistFileInfo.FileLength = 0;
                                        playlistFileInfo.FileLocation = location;
                                        playlistFileInfo.Extension =
                                            ValriDexServerUtils.RemoveQuestionFromExtension(location.Substring(location.LastIndexOf(".")));
                                    }

                                    // The persistent-ID getters take the object by ref, so each
                                    // call gets its own object variable holding the track. The two
                                    // 32-bit halves are then joined into one hex string.
                                    object hiTrack = track;
                                    int hi = iTunes.get_ITObjectPersistentIDHigh(ref hiTrack);
                                    object loTrack = track;
                                    int lo = iTunes.get_ITObjectPersistentIDLow(ref loTrack);
                                    playlistFileInfo.Persistentid = getPersistentIdFromHiLo(hi, lo);
                                    
                                    // Duration is multiplied as a long, so for example 215 becomes
                                    // 215000 in SongDurationMs.
                                    playlistFileInfo.SongDurationMs = track.Duration * (long)1000;
                                    playlistFileInfo.Artist = track.Artist;
                                    playlistFileInfo.Albumn = track.Album;
                                    playlistFileInfo.Albumartist = ((iTunesLib.IITFileOrCDTrack)track).AlbumArtist;
                                    playlistFileInfo.SongName = track.Name;
                                    playlistFileInfo.Trackorder = ((iTunesLib.IITFileOrCDTrack)track).TrackNumber;
                                    playlistFileInfo.Rating = track.Rating;
                                    playlistFileInfo.Enabled = track.Enabled;
                                    playlistFileInfo.Databaseid = track.TrackDatabaseID;
                                    playlistFileInfo.Trackid = track.trackID;
                                    playlistFileInfo.Skipcount = ((iTunesLib.IITFileOrCDTrack)track).SkippedCount;
                                    playlistFileInfo.Playcount = track.PlayedCount;
                                    // The date is converted to UTC and formatted with a literal Z.
                                    // For example, 14:30 local time at UTC+2 becomes T12:30:00Z.
                                    // UpdatePlaylistFilesWithCachedCounts later parses this string
                                    // back.
                                    playlistFileInfo.Lastplaydate = track.PlayedDate.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                                    playlistFileInfo.Genre = track.Genre;

                                    artistFiles.Add(playlistFileInfo);
                                    Log.Info("Adding file track database ID:" + playlistFileInfo.Databaseid + " TrackID:" + playlistFileInfo.Trackid+" ARtist:" + playlistFileInfo.Artist+" Song:"+playlistFileInfo.SongName);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error("Error getting track info", e);
                                // Just don't send thi song if there is a problem
                            }
                        }
                    }
                    // The overlay runs once, after the scan, on the collected list. It uses the
                    // snapshots taken at thread start, not the live caches.
                    UpdatePlaylistFilesWithCachedCounts(artistFiles, syncTempPlayCounts, syncPersistentIdPlayCounts);
                    
                }
                catch (Exception e)
                {
                    // Any error outside the per-track catch aborts the whole listing, including
                    // getItunesApp failing or a cached date that will not parse in the overlay.
                    // The tracks gathered so far are discarded because the caller throws instead
                    // of returning.
                    ex = e;
                    Log.Error("Error getting playlist files", e);
                }
                finally
                {
                    if (iTunes != null)
                        ReleaseItunes(iTunes);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            bool finished = thread.Join(ITUNES_COMMAND_TIMEOUT);
            if (!finished)
            {
                Log.Error("Timeout getting playlist files for artist " + artistName);
                throw new ITunesTimeoutException() { Why = "Timeout getting playlist files for artist " + artistName };
            }
            if (ex != null)
            {
                ValriDexException e = new ValriDexException();
                e.Why = ex.ToString();
                Log.Info("Rethrowing exception", ex);
                throw e;
            }
            return artistFiles;
        }

        /// <summary>
        /// The same scan as GetArtists, but over Genre: distinct non-null genres in first-seen
        /// order, matched exactly and with no track-kind filter.
        /// </summary>
        public List<string> GetGenres()
        {
            Log.Info("Getting genre");
            List<string> genres = new List<string>();
            Exception ex = null;
            Thread thread = new Thread(() =>
            {
                iTunesLib.iTunesApp iTunes = null;
                Log.Info("In getting genres thread -- " + DateTime.Now.ToString());
                try
                {
                    iTunes = getItunesApp();
                    iTunesLib.IITTrackCollection iTunesTracks = iTunes.LibraryPlaylist.Tracks;
                    foreach (iTunesLib.IITTrack track in iTunesTracks)
                    {
                        string genre = track.Genre;
                        if (genre != null && !genres.Contains(genre))
                            genres.Add(genre);
                    }
                    Log.Info("DOne -- " + DateTime.Now.ToString());
                }
                catch (Exception e)
                {
                    Log.Error("Error getting genres", e);
                    ex = e;
                }
                finally
                {
                    if (iTunes != null)
                        ReleaseItunes(iTunes);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            bool finished = thread.Join(ITUNES_COMMAND_TIMEOUT);
            if (!finished)
            {
                Log.Error("Timeout waiting for genres");
                throw new ITunesTimeoutException() { Why = "Timeout waiting for genres" };
            }
            if (ex != null)
            {
                ValriDexException e = new ValriDexException();
                e.Why = ex.ToString();
                Log.Info("Rethrowing exception", ex);
                throw e;
            }
            return genres;
        }

        /// <summary>
        /// The genre counterpart of GetArtistFiles, matching track.Genre exactly and
        /// case-sensitively. Here the cache snapshot is taken inside the try. The copied data is
        /// the same as in GetArtistFiles.
        /// </summary>
        public List<PlaylistFileInfo> GetGenreFiles(string genre)
        {
            List<PlaylistFileInfo> genreFiles = new List<PlaylistFileInfo>();
            Exception ex = null;
            Thread thread = new Thread(() =>
            {
                iTunesLib.iTunesApp iTunes = null;
                try
                {
                    Dictionary<int, UpdatePlayCount> syncTempPlayCounts;
                    Dictionary<string, UpdatePlayCount> syncPersistentIdPlayCounts;
                    // The snapshot is copied under the same lock that UpdatePlayedSkippedCounts
                    // uses, so it never sees a batch half loaded.
                    lock (tempPlayCounts)
                    {
                        syncTempPlayCounts = new Dictionary<int, UpdatePlayCount>(tempPlayCounts);
                        syncPersistentIdPlayCounts = new Dictionary<string, UpdatePlayCount>(persistentIdPlayCounts);
                    }
                    iTunes = getItunesApp();
                    iTunesLib.IITTrackCollection tracks = iTunes.LibraryPlaylist.Tracks;
                    foreach (iTunesLib.IITTrack track in tracks)
                    {
                        String trackGenre = track.Genre;

                        // Genre match, file-kind check and skip rules are the same as in the
                        // artist listing. A null genre argument matches nothing.
                        if (trackGenre != null && trackGenre == genre && track.Kind == iTunesLib.ITTrackKind.ITTrackKindFile)
                        {
                            try
                            {
                                
                                if (((iTunesLib.IITFileOrCDTrack)track).KindAsString.ToLower().Contains("protected"))
                                    continue;
                                String location = ((iTunesLib.IITFileOrCDTrack)track).Location;
                                if (location != null && location != "")
                                {
                                    FileInfo fileInfo = new FileInfo(location);
                                    PlaylistFileInfo playlistFileInfo = new PlaylistFileInfo();
                                    if (fileInfo.Exists)
                                    {
                                        playlistFileInfo.FileLength = fileInfo.Length;
                                        playlistFileInfo.FileLocation = fileInfo.FullName;
                                        playlistFileInfo.Extension =
                                            ValriDexServerUtils.RemoveQuestionFromExtension(fileInfo.Extension);
                                    }
                                    else
                                    {
                                        playlistFileInfo.FileLength = 0;
                                        playlistFileInfo.FileLocation = location;
                                        playlistFileInfo.Extension =
                                            ValriDexServerUtils.RemoveQuestionFromExtension(
                                                location.Substring(location.LastIndexOf(".")));
                                    }

                                    object hiTrack = track;
                                    int hi = iTunes.get_ITObjectPersistentIDHigh(ref hiTrack);
                                    object loTrack = track;
                                    int lo = iTunes.get_ITObjectPersistentIDLow(ref loTrack);
                                    playlistFileInfo.Persistentid = getPersistentIdFromHiLo(hi, lo);
                                    playlistFileInfo.SongDurationMs = track.Duration * (long)1000;
                                    playlistFileInfo.Artist = track.Artist;
                                    playlistFileInfo.Albumn = track.Album;
                                    playlistFileInfo.Albumartist = ((iTunesLib.IITFileOrCDTrack)track).AlbumArtist;
                                    playlistFileInfo.SongName = track.Name;
                                    playlistFileInfo.Trackorder = ((iTunesLib.IITFileOrCDTrack)track).TrackNumber;
                                    playlistFileInfo.Rating = track.Rating;
                                    playlistFileInfo.Enabled = track.Enabled;
                                    playlistFileInfo.Databaseid = track.TrackDatabaseID;
                                    playlistFileInfo.Trackid = track.trackID;
                                    playlistFileInfo.Skipcount = ((iTunesLib.IITFileOrCDTrack)track).SkippedCount;
                                    playlistFileInfo.Playcount = track.PlayedCount;
                                    playlistFileInfo.Lastplaydate = track.PlayedDate.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                                    playlistFileInfo.Genre = track.Genre;

                                    genreFiles.Add(playlistFileInfo);
                                    Log.Info("Adding file track database ID:" + playlistFileInfo.Databaseid + " TrackID:" + playlistFileInfo.Trackid + " ARtist:" + playlistFileInfo.Artist + " Song:" + playlistFileInfo.SongName);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error("Error getting track info", e);
                                // Just don't send thi song if there is a problem
                            }
                        }
                    }
                    UpdatePlaylistFilesWithCachedCounts(genreFiles, syncTempPlayCounts, syncPersistentIdPlayCounts);
                }
                catch (Exception e)
                {
                    ex = e;
                    Log.Error("Error getting playlist files", e);
                }
                finally
                {
                    if (iTunes != null)
                        ReleaseItunes(iTunes);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            bool finished = thread.Join(ITUNES_COMMAND_TIMEOUT);
            if (!finished)
            {
                Log.Error("Timeout getting playlist files for genre " + genre);
                throw new ITunesTimeoutException() { Why = "Timeout getting playlist files for genre " + genre };
            }
            if (ex != null)
            {
                ValriDexException e = new ValriDexException();
                e.Why = ex.ToString();
                Log.Info("Rethrowing exception", ex);
                throw e;
            }
            return genreFiles;
        }

        /// <summary>
        /// Returns the names of user and library-kind playlists in the library source, in
        /// collection order. Names are not deduplicated. If two playlists share a name, both names
        /// appear, but GetPlaylistFiles only returns the first of them.
        /// </summary>
        public List<string> GetPlaylists()
        {
            Log.Info("Getting playlists");
            List<string> playlists = new List<string>();
            Exception ex = null;
            Thread thread = new Thread(() =>
            {
                iTunesLib.iTunesApp iTunes = null;
                Log.Info("In getting playlists thread -- " + DateTime.Now.ToString());
                try
                {
                    iTunes = getItunesApp();
                    iTunesLib.IITPlaylistCollection itPlaylists = iTunes.LibrarySource.Playlists;
                    foreach (iTunesLib.IITPlaylist playlist in itPlaylists)
                    {
                        // Only user and library playlists can be synced to the device
                        if (playlist.Kind == iTunesLib.ITPlaylistKind.ITPlaylistKindUser || playlist.Kind == iTunesLib.ITPlaylistKind.ITPlaylistKindLibrary)
                            playlists.Add(playlist.Name);
                    }
                    Log.Info("DOne -- " + DateTime.Now.ToString());
                }
                catch (Exception e)
                {
                    Log.Error("Error getting playlists", e);
                    ex = e;
                }
                finally
                {
                    if (iTunes != null)
                        ReleaseItunes(iTunes);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            bool finished = thread.Join(ITUNES_COMMAND_TIMEOUT);
            if (!finished)
            {
                Log.Error("Timeout waiting for playlists");
                throw new ITunesTimeoutException() { Why = "Timeout waiting for playlists" };
            }
            if (ex != null)
            {
                ValriDexException e = new ValriDexException();
                e.Why = ex.ToString();
                Log.Info("Rethrowing exception", ex);
                throw e;
            }
            return playlists;
        }

        /// <summary>
        /// Overlays play data the device reported on top of what the library returned, so a listing
        /// made before the write-back has finished still shows the device's counts. The persistent
        /// ID is tried first. The database ID is the fallback only when no persistent entry
        /// matched. Play count keeps the larger value, and a rating is applied only when it is 0 or
        /// more, so a negative rating means "no change". The play date is replaced only when the
        /// cached date is later, and an empty cached date leaves it as it is.
        /// </summary>
        private void UpdatePlaylistFilesWithCachedCounts(List<PlaylistFileInfo> playlistFile, Dictionary<int, UpdatePlayCount> countCache, Dictionary<string, UpdatePlayCount> persistentCountCache)
        {
            // The persistent ID is looked up first. A listing always fills Persistentid with 16
            // hex digits, so the database-ID map is used only for cache entries sent without a
            // persistent ID.
            foreach (PlaylistFileInfo pfi in playlistFile)
            {
                UpdatePlayCount cache = null;
                if (pfi.Persistentid != null && pfi.Persistentid.Length > 0)
                {
                    persistentCountCache.TryGetValue(pfi.Persistentid, out cache);
                }
                if (cache == null)
                {
                    // countCache holds only entries that had no persistent ID, so a track is never
                    // updated from both maps.
                    countCache.TryGetValue(pfi.Databaseid, out cache);
                }
                if (cache == null)
                    continue;
                // The larger count wins. A library count of 3 with a cached 5 gives 5, and a
                // library count of 7 with a cached 5 keeps 7. Skip counts are not overlaid here.
                pfi.Playcount = pfi.Playcount < cache.Newplaycount ? cache.Newplaycount : pfi.Playcount;
                pfi.Rating = cache.Newrating >= 0 ? cache.Newrating : pfi.Rating;
                // An empty date leaves the play date as it is, as the write-back does.
                if (String.IsNullOrEmpty(cache.Newplaydate))
                    continue;
                // Both strings are parsed with the current culture. The listing's own value ends
                // in Z, so it parses as UTC, becomes local time, and goes back to UTC. A cached
                // date that fails to parse throws out of the loop and fails the whole listing.
                DateTime cachePlayDate = DateTime.Parse(cache.Newplaydate).ToUniversalTime();
                DateTime pfiPlayDate = DateTime.Parse(pfi.Lastplaydate).ToUniversalTime();
                if (pfiPlayDate < cachePlayDate)
                {
                    // The cached string is copied unchanged, so this field may no longer be in the
                    // Z format the listing wrote.
                    pfi.Lastplaydate = cache.Newplaydate;
                }
            }
        }

        /// <summary>
        /// Returns the named playlist's file tracks in play order. The first playlist of an allowed
        /// kind whose name matches exactly is used. An unknown name throws "Playlist not found",
        /// which reaches the caller wrapped in ValriDexException.
        /// </summary>
        public List<PlaylistFileInfo> GetPlaylistFiles(string playlistName)
        {
            Log.Debug("Getting playlist files for " + playlistName);
            List<PlaylistFileInfo> playlistFiles = new List<PlaylistFileInfo>();
            Exception ex = null;
            Thread thread = new Thread(() =>
            {
                iTunesLib.iTunesApp iTunes = null;
                Dictionary<int, UpdatePlayCount> syncTempPlayCounts;
                Dictionary<string, UpdatePlayCount> syncPersistentIdPlayCounts;
                lock (tempPlayCounts)
                {
                    syncTempPlayCounts = new Dictionary<int, UpdatePlayCount>(tempPlayCounts);
                    syncPersistentIdPlayCounts = new Dictionary<string, UpdatePlayCount>(persistentIdPlayCounts);
                }
                try
                {
                    iTunes = getItunesApp();

                    iTunesLib.IITPlaylist playlist = null;

                    // This uses the same kind filter as GetPlaylists, and the loop stops at the
                    // first exact, case-sensitive name match.
                    foreach (iTunesLib.IITPlaylist pl in iTunes.LibrarySource.Playlists)
                    {
                        // Only user and library playlists can be synced to the device
                        if (pl.Kind == iTunesLib.ITPlaylistKind.ITPlaylistKindUser || pl.Kind == iTunesLib.ITPlaylistKind.ITPlaylistKindLibrary)
                        {
                            if (pl.Name == playlistName)
                            {
                                playlist = pl;
                                break;
                            }
                        }
                    }
                    if (playlist == null)
                        throw new ValriDexException { Why = "Playlist not found" };
                    Log.Debug("Found playlist");
                    // Play-order indexes run from 1 to Count inclusive. Reading each track by play
                    // order makes the result follow the playlist's current play order, not the
                    // library order. Count is read from COM on every pass.
                    for (int i = 1; i <= playlist.Tracks.Count; i++)
                    {
                        iTunesLib.IITTrack track = playlist.Tracks.get_ItemByPlayOrder(i);
                        // Non-file tracks are skipped here just as in the other listings, and so
                        // are protected or location-less tracks below.
                        if (track.Kind == iTunesLib.ITTrackKind.ITTrackKindFile)
                        {
                            try
                            {
                                if (((iTunesLib.IITFileOrCDTrack)track).KindAsString.ToLower().Contains("protected"))
                                    continue;
                                string location = ((iTunesLib.IITFileOrCDTrack)track).Location;
                                if (location != null && location != "")
                                {
                                    PlaylistFileInfo playlistFileInfo = new PlaylistFileInfo();

                                    FileInfo fileInfo = new FileInfo(location);

                                    // Missing-file handling is the same as in the artist and genre
                                    // listings, with length 0 and the extension taken from the raw
                                    // location.
                                    if (!fileInfo.Exists)
                                    {
                                        playlistFileInfo.FileLength = 0;
                                        playlistFileInfo.FileLocation = location;
                                        playlistFileInfo.Extension =
                                            ValriDexServerUtils.RemoveQuestionFromExtension(
                                                location.Substring(location.LastIndexOf(".")));
                                    }
                                    else
                                    {
                                        playlistFileInfo.FileLength = fileInfo.Length;
                                        playlistFileInfo.FileLocation = fileInfo.FullName;
                                        playlistFileInfo.Extension =
                                            ValriDexServerUtils.RemoveQuestionFromExtension(fileInfo.Extension);
                                    }

                                    object hiTrack = track;
                                    int hi = iTunes.get_ITObjectPersistentIDHigh(ref hiTrack);
                                    object loTrack = track;
                                    int lo = iTunes.get_ITObjectPersistentIDLow(ref loTrack);
                                    playlistFileInfo.Persistentid = getPersistentIdFromHiLo(hi, lo);
                                    playlistFileInfo.SongDurationMs = track.Duration * (long)1000;
                                    playlistFileInfo.Artist = track.Artist;
                                    playlistFileInfo.Albumn = track.Album;
                                    playlistFileInfo.Albumartist = ((iTunesLib.IITFileOrCDTrack)track).AlbumArtist;
                                    playlistFileInfo.SongName = track.Name;
                                    playlistFileInfo.Trackorder = ((iTunesLib.IITFileOrCDTrack)track).TrackNumber;
                                    playlistFileInfo.Rating = track.Rating;
                                    playlistFileInfo.Enabled = track.Enabled;
                                    playlistFileInfo.Databaseid = track.TrackDatabaseID;
                                    playlistFileInfo.Trackid = track.trackID;
                                    playlistFileInfo.Skipcount = ((iTunesLib.IITFileOrCDTrack)track).SkippedCount;
                                    playlistFileInfo.Playcount = track.PlayedCount;
                                    playlistFileInfo.Lastplaydate = track.PlayedDate.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                                    playlistFileInfo.Genre = track.Genre;

                                    playlistFiles.Add(playlistFileInfo);
                                    Log.Info("Adding file track database ID:" + playlistFileInfo.Databaseid + " TrackID:" + playlistFileInfo.Trackid + " Artist:" + playlistFileInfo.Artist + " Song:" + playlistFileInfo.SongName);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error("Error getting track info", e);
                                // Just don't send thi song if there is a problem
                            }
                        }
                    }
                    // Now update the plays that we remembered because they didn't get recorded in iTunes
                    UpdatePlaylistFilesWithCachedCounts(playlistFiles, syncTempPlayCounts, syncPersistentIdPlayCounts);
                }
                catch (Exception e)
                {
                    ex = e;
                    Log.Error("Error getting playlist files", e);
                }
                finally
                {
                    if (iTunes != null)
                        ReleaseItunes(iTunes);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            bool finished = thread.Join(ITUNES_COMMAND_TIMEOUT);
            if (!finished)
            {
                Log.Error("Timeout getting playlist files for playlist " + playlistName);
                throw new ITunesTimeoutException() { Why = "Timeout getting playlist files for playlist " + playlistName };
            }
            if (ex != null)
            {
                ValriDexException e = new ValriDexException();
                e.Why = ex.ToString();
                Log.Info("Rethrowing exception", ex);
                throw e;
            }
            return playlistFiles;
        }

        /// <summary>
        /// Adds the file to the library, then adds the first resulting track to every user playlist
        /// whose name is in the list. Name matching is exact. The method returns once the add
        /// finishes or 8 minutes pass. A timeout or an error is thrown to the caller.
        /// </summary>
        public void AddSongToLibrary(String fileLocation, List<String> playlists)
        {
            Exception ex = null;
            Thread thread = new Thread(() =>
            {
                iTunesLib.iTunesApp iTunes = null;
                try
                {
                    iTunes = getItunesApp();

                    // AddFile returns an operation status that is polled once a second until
                    // InProgress clears. The polling counts against the caller's 8-minute wait.
                    iTunesLib.IITOperationStatus result = iTunes.LibraryPlaylist.AddFile(fileLocation);
                    while (result.InProgress)
                    {
                        Thread.Sleep(1000);
                    }
                    // If the add produced no track, no playlist is touched and no error is raised.
                    if (result.Tracks.Count >= 1)
                    {
                        foreach (iTunesLib.IITPlaylist playlist in iTunes.LibrarySource.Playlists)
                        {
                            // Only user playlists are cast to IITUserPlaylist and given the track.
                            // Library-kind names in the list are ignored here, even though
                            // GetPlaylists returns them. A null playlists list makes Contains
                            // throw, and that error reaches the caller.
                            if (playlist.Kind == iTunesLib.ITPlaylistKind.ITPlaylistKindUser && playlists.Contains(playlist.Name))
                            {
                                // DispatchWrapper makes the track marshal to AddTrack as an
                                // IDispatch variant. The same first result track is added to each
                                // matching playlist.
                                object addedTrack = new DispatchWrapper(result.Tracks.get_Item(1));
                                ((iTunesLib.IITUserPlaylist)playlist).AddTrack(ref addedTrack);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The error is not logged here. It is logged when the caller rethrows it
                    // below.
                    ex = e;
                }
                finally
                {
                    if (iTunes != null)
                        ReleaseItunes(iTunes);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            bool finished = thread.Join(ITUNES_COMMAND_TIMEOUT);
            if (!finished)
            {
                Log.Error("Timeout adding song to library");
                throw new ITunesTimeoutException() { Why = "Timeout adding song to library " + fileLocation };
            }
            if (ex != null)
            {
                ValriDexException e = new ValriDexException();
                e.Why = ex.ToString();
                Log.Info("Rethrowing exception", ex);
                throw e;
            }
        }

        /// <summary>
        /// Takes one batch of device-reported data and makes it visible to listings at once through
        /// the caches. It then writes the batch into the library on an STA thread and waits up to 8
        /// minutes. Library errors are only logged, never thrown. If the wait runs out, the method
        /// returns while the write goes on in the background.
        /// </summary>
        public void UpdatePlayedSkippedCounts(List<UpdatePlayCount> newplaycounts)
        {
            lock (tempPlayCounts)
            {
                // Each batch replaces all earlier cache contents. Entries from a previous batch
                // that is still being written stop being overlaid as soon as this call runs.
                tempPlayCounts.Clear();
                persistentIdPlayCounts.Clear();
                // Keeping the list reference lets the worker's cleanup check whether its own batch
                // is still the cached one.
                cachedPlayCounts = newplaycounts;
                foreach (UpdatePlayCount count in newplaycounts)
                {
                    if (count.Persistentid != null && count.Persistentid.Length > 0)
                    {
                        // Within one batch, a repeated key keeps the last entry. A null entry in
                        // the list throws here, before any thread starts.
                        persistentIdPlayCounts[count.Persistentid] = count;
                    }
                    else
                    {
                        tempPlayCounts[count.Databaseid] = count;
                    }
                }
            }
            Thread thread = new Thread(() =>
            {
                iTunesLib.iTunesApp iTunes = null;
                try
                {
                    iTunes = getItunesApp();

                    // The worker builds its own maps from the same list instead of reading the
                    // shared caches. A later batch clearing those caches therefore does not change
                    // what this write applies.
                    Dictionary<string, UpdatePlayCount> persistentCounts = new Dictionary<string, UpdatePlayCount>();
                    Dictionary<int, UpdatePlayCount> counts = new Dictionary<int, UpdatePlayCount>();
                    foreach (UpdatePlayCount count in newplaycounts)
                    {
                        if (count.Persistentid != null && count.Persistentid.Length > 0)
                        {
                            persistentCounts[count.Persistentid] = count;
                        }
                        else
                        {
                            counts[count.Databaseid] = count;
                        }
                    }

                    // Every library track is visited and costs two COM calls for its ID halves,
                    // however small the batch is.
                    foreach (iTunesLib.IITObject file in iTunes.LibraryPlaylist.Tracks)
                    {
                        UpdatePlayCount count = null;
                        object hiFile = file;
                        int hi = iTunes.get_ITObjectPersistentIDHigh(ref hiFile);
                        object loFile = file;
                        int lo = iTunes.get_ITObjectPersistentIDLow(ref loFile);
                        string persistentId = getPersistentIdFromHiLo(hi, lo);
                        // The persistent ID is tried first, and the database-ID map is checked
                        // only if that lookup misses. A track matching neither is skipped.
                        if (!persistentCounts.TryGetValue(persistentId, out count) && !counts.TryGetValue(file.TrackDatabaseID, out count))
                            continue;
                        if (count == null)
                            continue;
                        // Only file or CD tracks expose writable play and skip counts. Other
                        // matched objects are skipped.
                        iTunesLib.IITFileOrCDTrack track = file as iTunesLib.IITFileOrCDTrack;
                        if (track == null)
                            continue;
                        // Counts only ever go up. A device count of 4 against a library count of 6
                        // leaves 6, while 9 sets 9. Skip counts follow the same rule just below.
                        if (track.PlayedCount < count.Newplaycount)
                        {
                            track.PlayedCount = count.Newplaycount;
                        }
                        if (track.SkippedCount < count.Newskipcount)
                        {
                            track.SkippedCount = count.Newskipcount;
                        }
                        if (count.Newplaydate != null && count.Newplaydate.Length > 0)
                        {
                            // PlayedDate is local time, as the library keeps it.
                            DateTime date = DateTime.Parse(count.Newplaydate);
                            // The play date also only moves later. An empty Newplaydate leaves it
                            // unchanged, which matches the overlay's rule.
                            if (track.PlayedDate < date)
                            {
                                track.PlayedDate = date;
                            }
                        }
                        // The rating is written when Newrating is 0 or more and differs from the
                        // current value. A negative value leaves the library rating as it is.
                        if (count.Newrating >= 0 && track.Rating != count.Newrating)
                        {
                            track.Rating = count.Newrating;
                        }
                        Log.Debug("updated: " + count);

                    }
                }
                catch (Exception e)
                {
                    // A failure stops the loop. Tracks already visited keep their updates, and the
                    // rest of the batch is not written.
                    Log.Error("Error updating play counts", e);
                }
                finally
                {
                    if (iTunes != null)
                        ReleaseItunes(iTunes);
                    // Clear even if there is an error, unless a later batch has replaced this one
                    lock (tempPlayCounts)
                    {
                        // This is a reference comparison. If a newer call has replaced
                        // cachedPlayCounts with its own list, the newer caches are left for that
                        // call's worker to clear.
                        if (cachedPlayCounts == newplaycounts)
                        {
                            tempPlayCounts.Clear();
                            persistentIdPlayCounts.Clear();
                        }
                    }
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The Join result is ignored, so the method returns after at most 8 minutes either
            // way.
            thread.Join(ITUNES_COMMAND_TIMEOUT);
        }

        /// <summary>
        /// Returns the first BMP, JPEG or PNG artwork of one track as a 400×400 JPEG. The result is
        /// an empty array if the track is not found, is not a file or CD track, or has no supported
        /// artwork. A non-empty persistentId selects the track and trackID is then ignored.
        /// Otherwise the track's database ID must equal trackID.
        /// </summary>
        public byte[] GetArtwork(int trackID, string persistentId)
        {
            byte[] data = new byte[0];
            Exception ex = null;
            Thread thread = new Thread(() =>
            {
                iTunesLib.iTunesApp iTunes = null;
                try
                {
                    Log.Debug("Looking for artwork for  " + trackID);
                    iTunes = getItunesApp();
                    // Matching by persistent ID costs two COM calls per track, and the scan walks
                    // the library in order until it finds a match, all within the 30-second limit.
                    foreach (iTunesLib.IITObject track in iTunes.LibraryPlaylist.Tracks)
                    {
                        if (persistentId != null && persistentId.Length > 0)
                        {
                            object hiTrack = track;
                            int hi = iTunes.get_ITObjectPersistentIDHigh(ref hiTrack);
                            object loTrack = track;
                            int lo = iTunes.get_ITObjectPersistentIDLow(ref loTrack);
                            string trackPersistentId = getPersistentIdFromHiLo(hi, lo);
                            if (trackPersistentId != persistentId)
                                continue;
                            Log.Debug("Looking for artwork for  " + persistentId);
                        }
                        else
                        {
                            if (track.TrackDatabaseID != trackID)
                                continue;
                            Log.Debug("Looking for artwork for  " + trackID);
                        }
                        iTunesLib.IITFileOrCDTrack file = track as iTunesLib.IITFileOrCDTrack;
                        // The first matching track ends the search either way. A track that is not
                        // a file or CD track gives the empty array.
                        if (file == null)
                            break;
                        iTunesLib.IITArtworkCollection artCol = file.Artwork;
                        if (artCol.Count == 0)
                            Log.Debug("No artwork found for this file");
                        foreach (iTunesLib.IITArtwork art in artCol)
                        {
                            // GetTempFileName creates an empty file. Because the extension is
                            // appended, the image is saved to a second path; both are deleted
                            // afterwards.
                            string tempFileName = System.IO.Path.GetTempFileName();
                            string tempArtFile = tempFileName;
                            // Only BMP, JPEG and PNG are handled. For any other format the empty
                            // temp file is deleted and the next artwork is tried.
                            switch (art.Format)
                            {
                                case iTunesLib.ITArtworkFormat.ITArtworkFormatBMP:
                                    tempArtFile = tempArtFile + ".bmp";
                                    break;
                                case iTunesLib.ITArtworkFormat.ITArtworkFormatJPEG:
                                    tempArtFile = tempArtFile + ".jpg";
                                    break;
                                case iTunesLib.ITArtworkFormat.ITArtworkFormatPNG:
                                    tempArtFile = tempArtFile + ".png";
                                    break;
                                default:
                                    File.Delete(tempFileName);
                                    continue;
                            }

                            System.Drawing.Bitmap bmp = null;
                            try
                            {
                                Log.Debug("Getting artwork from itunes to file " + tempArtFile);
                                // The artwork is saved to the path that carries the format's
                                // extension, not to the empty file GetTempFileName created.
                                art.SaveArtworkToFile(tempArtFile);
                                Log.Debug("Done getting artwork from itunes to file " + tempArtFile);
                                Log.Debug("Converting artwork from itunes to jpg memory stream " + tempArtFile);
                                bmp = new System.Drawing.Bitmap(tempArtFile);
                                Log.Debug("Reading");
                                Log.Debug("resizing");
                                // GetThumbnailImage scales to exactly 400 by 400 whatever the
                                // source shape, so for example a 600×300 image is stretched to
                                // 400×400.
                                System.Drawing.Image artResized = bmp.GetThumbnailImage(400, 400, null, IntPtr.Zero);
                                // bmp is disposed here and again in the finally block. A second
                                // Dispose on a Bitmap does nothing.
                                bmp.Dispose();
                                MemoryStream artMs = new MemoryStream();
                                Log.Debug("making jpg");
                                artResized.Save(artMs, System.Drawing.Imaging.ImageFormat.Jpeg);
                                artResized.Dispose();
                                Log.Debug("saving to data array");
                                // data is replaced only after the JPEG is fully written. An error
                                // before this point leaves the empty array, and the caller then
                                // throws.
                                data = artMs.ToArray();
                                Log.Debug("Data len: " + data.Length);
                                artMs.Close();
                            }
                            finally
                            {
                                if (bmp != null)
                                    bmp.Dispose();
                                // Both temp paths are removed even when saving or decoding fails.
                                // File.Delete does nothing for a path that does not exist.
                                File.Delete(tempArtFile);
                                File.Delete(tempFileName);
                            }
                            // Only the first supported artwork is converted, and the outer break
                            // then ends the track search.
                            break;
                        }
                        break;
                    }
                }
                catch (Exception e)
                {
                    ex = e;
                }
                finally
                {
                    if (iTunes != null)
                        ReleaseItunes(iTunes);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // If the 30-second wait runs out, the worker keeps running and may still create and
            // delete its temp files after the caller has thrown.
            bool finished = thread.Join(ITUNES_GET_ARTWORK_COMMAND_TIMEOUT);
            if (!finished)
            {
                Log.Error("Timeout getting artwork");
                throw new ITunesTimeoutException() { Why = "Timeout getting artwork " };
            }
            if (ex != null)
            {
                ValriDexException e = new ValriDexException();
                e.Why = ex.ToString();
                Log.Info("Rethrowing exception", ex);
                throw e;
            }
            return data;
        }

        /// <summary>
        /// Builds a 16-digit uppercase hex ID from hi's four bytes followed by low's, each written
        /// most significant byte first. On a little-endian machine GetBytes gives the low byte
        /// first, so each array is reversed. For example, hi 1 and low 255 give 00000001000000FF,
        /// and hi -1 gives FFFFFFFF in the first eight digits.
        /// </summary>
        private static string getPersistentIdFromHiLo(int hi, int low)
        {
            byte[] idbytes = new byte[8];
            byte[] hibytes = BitConverter.GetBytes(hi);
            Array.Reverse(hibytes, 0, hibytes.Length);
            byte[] lobytes = BitConverter.GetBytes(low);
            Array.Reverse(lobytes, 0, lobytes.Length);
            Buffer.BlockCopy(hibytes, 0, idbytes, 0, 4);
            Buffer.BlockCopy(lobytes, 0, idbytes, 4, 4);
            return BitConverter.ToString(idbytes).Replace("-", string.Empty);
        }
    }
}
