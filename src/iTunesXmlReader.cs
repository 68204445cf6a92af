/*
 * Loads the iTunes library plist XML into an in-memory XPathDocument and answers library queries
 * from it: distinct artist, genre and playlist names, the tracks under each, the iTunes version
 * and per-track artwork. The library path comes from the iTunes preferences file when that file
 * holds one, and otherwise from a default under My Music. The constructor parses the file once,
 * then starts a low-priority background thread that reparses whenever the file's last-write time
 * changes. Track records are built from the key/value pairs of each track dict and then overlaid
 * with play counts, ratings and play dates still held in a local cache. UpdatePlayedSkippedCounts
 * fills that cache, and a separate thread clears it once the delegated iTunesHelper has applied
 * the batch; tempPlayCounts guards all the shared cache fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using log4net;
using ValriDex;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using Id3Lib;
using Mp3Lib;
using System.Text.RegularExpressions;
using System.Threading;

namespace ValriDex
{

    /// <summary>
    /// Reached through INSTANCE as one shared object. Adding songs, writing play counts and one
    /// artwork source are handed to a separate iTunesHelper, while every read is answered from the
    /// parsed XML.
    /// </summary>
    class iTunesXmlReader : IiTunesHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(iTunesXmlReader));
        /// <summary>
        /// Used when the preferences file is absent, cannot be read, or holds no non-empty
        /// location; the constructor then parses this path.
        /// </summary>
        private static readonly String DEFAULT_ITUNES_XML_FILE = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic), "iTunes\\iTunes Music Library.xml");
        // Xpath queries
        private const String ITUNES_PREF_XML_LIB_LOC = "/plist/dict/key[text()='User Preferences']/following-sibling::*[1]/key[text()='iTunes Library XML Location:1']/following-sibling::*[1]/text()";
        /// <summary>
        /// Each plist dict stores a key element followed by its value element. These queries
        /// therefore find a key by its text and step to following-sibling::*[1] to reach its value.
        /// </summary>
        private const String PLAYLIST_XPATH = "/plist/dict/key[text()='Playlists']/following-sibling::*[1]/dict/key[text()='Name']/following-sibling::*[1]/text()";
        private const String ITUNES_VERSION_XPATH = "/plist/dict/key[text()='Application Version']/following-sibling::*[1]/text()";
        /// <summary>
        /// Matches every playlist whose Name equals {0}, so two playlists with the same name yield
        /// the track IDs of both, in document order.
        /// </summary>
        private const String PLAYLIST_ITEMS_XPATH = "/plist/dict/key[text()='Playlists']/following-sibling::*[1]/dict/key[text()='Name']/following-sibling::*[1][text()={0}]/../key[text()='Playlist Items']/following-sibling::*[1]/dict/key[text()='Track ID']/following-sibling::*[1]/text()";
        private const String ARTIST_XPATH = "/plist/dict/key[text()='Tracks']/following-sibling::*[1]/dict/key[text()='Artist']/following-sibling::*[1]/text()";
        /// <summary>
        /// The trailing /.. climbs from the matched Artist value back to the whole track dict,
        /// which GetPlaylistFileInfoFromXPathNavigator then reads. The match is exact and
        /// case-sensitive, and Album Artist is not consulted.
        /// </summary>
        private const String ARTIST_ITEMS_XPATH = "/plist/dict/key[text()='Tracks']/following-sibling::*[1]/dict/key[text()='Artist']/following-sibling::*[1][text()={0}]/..";
        private const String GENRE_XPATH = "/plist/dict/key[text()='Tracks']/following-sibling::*[1]/dict/key[text()='Genre']/following-sibling::*[1]/text()";
        private const String GENRE_ITEMS_XPATH = "/plist/dict/key[text()='Tracks']/following-sibling::*[1]/dict/key[text()='Genre']/following-sibling::*[1][text()={0}]/..";
        /// <summary>
        /// The Tracks dict is keyed by the track ID as text, so this takes the value dict right
        /// after the matching key. {0} is inserted unquoted, so the comparison is numeric: with {0}
        /// = 123, a key whose text is "123" matches.
        /// </summary>
        private const String TRACK_ITEM_XPATH = "/plist/dict/key[text()='Tracks']/following-sibling::*[1]/key[text()={0}]/following-sibling::*[1]";
        /// <summary>
        /// Used for artwork lookups when the caller passes a non-empty persistent ID.
        /// </summary>
        private const String PERSISTENT_ID_ITEM_XPATH = "/plist/dict/key[text()='Tracks']/following-sibling::*[1]/dict/key[text()='Persistent ID']/following-sibling::*[1][text()={0}]/..";
        // elements
        private const String TRACKID_ELEMENT = "Track ID";
        /// <summary>
        /// Key names read from each track dict through GetTrackElements; they must match the plist
        /// key text exactly.
        /// </summary>
        private const String LOCATION_ELEMENT = "Location";
        private const String ARTIST_ELEMENT = "Artist";
        private const String ALBUM_ELEMENT = "Album";
        private const String ALBUM_ARTIST_ELEMENT = "Album Artist";
        private const String NAME_ELEMENT = "Name";
        private const String GENRE_ELEMENT = "Genre";
        private const String TRACK_NUMBER_ELEMENT = "Track Number";
        private const String TRACK_TYPE = "Track Type";
        private const String KIND_ELEMENT = "Kind";
        private const String SIZE_ELEMENT = "Size";
        private const String DURATION_ELEMENT = "Total Time";
        private const String SKIP_COUNT_ELEMENT = "Skip Count";
        private const String PLAY_COUNT_ELEMENT = "Play Count";
        private const String LAST_PLAY_DATE_ELEMENT = "Play Date UTC";
        private const String RATING_ELEMENT = "Rating";
        private const String FOLDER_FILE_NAME = "Folder.jpg";
        private const String PERSISTENT_ID_ELEMENT = "Persistent ID";
        const string ALBUM_ART_SMALL_NAME = "AlbumSrtSmall.jpg";
        /// <summary>
        /// Relative path evaluated from a track dict; only the presence of the key is tested, see
        /// GetTrackDisabled.
        /// </summary>
        const String DISABLED_ELEMENT_XPATH = "key[text()='Disabled']";
        const int FILE_MONITOR_INTERVAL = 1000; // 1 sec
        // variables
        private readonly String itunesXmlFileLocation;
        /// <summary>
        /// Started only after the first parse succeeds; if that parse throws, this stays null and
        /// the file is never re-read.
        /// </summary>
        private readonly Thread xmlFileWatcher;
        // cached
        private XPathDocument lastReadDoc;
        /// <summary>
        /// Separate helper that performs the writes and is the second artwork source; calling it
        /// does not update this class's parsed XML.
        /// </summary>
        private IiTunesHelper realiTuneshelper = new iTunesHelper();
        // Cache playcounts so they dont have to download files
        private Dictionary<int,UpdatePlayCount> tempPlayCounts = new Dictionary<int,UpdatePlayCount>();
        /// <summary>
        /// Same cache keyed by persistent ID. An entry lives in exactly one of the two maps, chosen
        /// in UpdatePlayedSkippedCounts, and tempPlayCounts is the lock object for both maps and
        /// for cachedPlayCounts.
        /// </summary>
        private Dictionary<String, UpdatePlayCount> tempPersistentIdPlayCounts = new Dictionary<String, UpdatePlayCount>();
        // The batch the cache holds, so that an updater thread clears only its own
        private List<UpdatePlayCount> cachedPlayCounts;

        #region constructors
        /// <summary>
        /// The instance is created by the static field initializer in the singleton region. C# runs
        /// static initializers in textual order, so Log and DEFAULT_ITUNES_XML_FILE are already set
        /// when the constructor runs, and that field must stay below them.
        /// </summary>
        public static iTunesXmlReader INSTANCE { get { return instance; } }

        /// <summary>
        /// Resolves the library location, then parses it and starts the watcher. No failure
        /// escapes: errors are only logged, so the singleton can exist with lastReadDoc null, which
        /// ItunesXmlExists reports as false.
        /// </summary>
        private iTunesXmlReader()
            : base()
        {
            String iTunesXmlFile = DEFAULT_ITUNES_XML_FILE;
            // get user pref file location
            String iTunesPrefs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Apple Computer\\iTunes\\iTunesPrefs.xml");
            try
            {
                // The preferences file is itself a plist; a missing file or a missing key leaves
                // the default path in place.
                if (File.Exists(iTunesPrefs))
                {
                    XPathDocument loc;
                    // locks on file not needed
                    using (StreamReader streamReader = new StreamReader(new FileStream(iTunesPrefs, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        // With XmlResolver set to null, no external DTD or entity is fetched while
                        // the document loads.
                        var cleanDocument = new XmlTextReader(streamReader) { XmlResolver = null };
                        loc = new XPathDocument(cleanDocument);
                    }
                    XPathNodeIterator iterator = GetIterator(loc, ITUNES_PREF_XML_LIB_LOC);
                    String encodedLocation = null;
                    if (iterator.MoveNext())
                    {
                        // The base64 value may be wrapped across lines inside the data element, so
                        // tabs and line breaks are removed before decoding.
                        encodedLocation = NotNull(iterator.Current.Value).Replace("\t", "").Replace("\r", "").Replace("\n", "").Trim();
                        // got vlaue
                        if (encodedLocation.Length > 0)
                        {
                            // The decoded bytes are read as UTF-16 little-endian
                            // (Encoding.Unicode). A malformed value throws FormatException, which
                            // is caught below, and the default path is kept.
                            iTunesXmlFile = Encoding.Unicode.GetString(Convert.FromBase64String(encodedLocation));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error reading itunesPreferences", e);
            }
            // Assigned outside the try so the readonly field always gets a value, which is the
            // default whenever anything above failed.
            itunesXmlFileLocation = iTunesXmlFile;

            // do intial parsing
            try
            {
                // Thread creation sits after the parse in the same try, so a failed first parse
                // leaves no watcher running.
                parseDocument();
                // Setup file read timer
                xmlFileWatcher = new Thread(xmlFileMonitor);
                xmlFileWatcher.Name = "XmlFileWatcher";
                // A background thread does not keep the process alive, and its loop never ends on
                // its own.
                xmlFileWatcher.IsBackground = true;
                xmlFileWatcher.Priority = ThreadPriority.Lowest;
                xmlFileWatcher.Start();
            }
            catch (Exception e)
            {
                Log.Error("Error parsing document", e);
            }
        }

        #endregion

        #region implementing IiTunesHelper

        public String ReadiTunesLibraryLocation()
        {
            return itunesXmlFileLocation;
        }

        public bool ItunesXmlExists()
        {
            // Only reports that some parse has succeeded. After a later failed reparse, the older
            // document is still held and this stays true.
            return lastReadDoc != null;    // check if last parse succeeded
        }

        public String GetItunesVersion()
        {
            String retval = "";
            try
            {
                // Returns an empty string when the version key is absent. With no parsed document,
                // GetIterator throws, and that is rethrown as ValriDexException.
                XPathDocument doc = GetDocument();
                XPathNodeIterator iterator = GetIterator(doc, ITUNES_VERSION_XPATH);
                if (iterator.MoveNext())
                {
                    retval = iterator.Current.Value;
                }
            }
            catch (Exception e)
            {
                ValriDexException te = new ValriDexException();
                te.Why = e.ToString();
                Log.Info("Rethrowing exception", e);
                throw te;
            }
            return retval;
        }

        /// <summary>
        /// Distinct artist names taken from every track's Artist key, in first-seen order.
        /// </summary>
        public List<String> GetArtists()
        {
            Log.Debug("GetArtists");
            return GetPlaylistArtistsGenres(ARTIST_XPATH);
        }

        /// <summary>
        /// Returns one entry per track dict whose Artist value equals artistName exactly. Tracks
        /// that GetPlaylistFileInfoFromXPathNavigator rejects (protected, remote, no location, or
        /// failing to parse) are left out.
        /// </summary>
        public List<PlaylistFileInfo> GetArtistFiles(String artistName)
        {
            Log.Debug("GetGenreFiles");
            List<PlaylistFileInfo> retval = new List<PlaylistFileInfo>();
            Dictionary<int,UpdatePlayCount> cachePlayCounts;
            Dictionary<String, UpdatePlayCount> cachePersistentIdPlayCounts;
            // The caches are copied under the lock, so parsing works on a stable snapshot without
            // holding the lock. The same is done in GetGenreFiles and GetPlaylistFiles.
            lock (tempPlayCounts)
            {
                // Because of the copy, an UpdatePlayedSkippedCounts call that lands during parsing
                // does not change the values applied to this result.
                cachePlayCounts = new Dictionary<int,UpdatePlayCount>(tempPlayCounts);
                cachePersistentIdPlayCounts = new Dictionary<String, UpdatePlayCount>(tempPersistentIdPlayCounts);
            }
            try
            {
                XPathDocument doc = GetDocument();
                // ParseXpathString makes the name a valid XPath literal even when it holds both
                // kinds of quote.
                XPathNodeIterator iterator = GetIterator(doc, String.Format(ARTIST_ITEMS_XPATH, ParseXpathString(artistName)));
                // Need to go teo step proccess because parsing doesnt work otherwsie
                List<String> trackIDs = new List<String>();
                while(iterator.MoveNext()) {
                    PlaylistFileInfo info = GetPlaylistFileInfoFromXPathNavigator(iterator.Current,cachePlayCounts,cachePersistentIdPlayCounts);
                    if (info != null)
                    {
                        retval.Add(info);
                    }
                }
                Log.Info("Parsed " + trackIDs.Count + " for artist " + artistName);
            }
            catch (Exception e)
            {
                ValriDexException te = new ValriDexException();
                te.Why = e.ToString();
                Log.Info("Rethrowing exception", e);
                throw te;
            }
            return retval;
        }

        public List<String> GetGenres()
        {
            Log.Debug("GetGenres");
            return GetPlaylistArtistsGenres(GENRE_XPATH);
        }

        /// <summary>
        /// Same flow as GetArtistFiles, but matching on the Genre value instead.
        /// </summary>
        public List<PlaylistFileInfo> GetGenreFiles(String genre)
        {
            Log.Debug("GetGenreFiles");
            List<PlaylistFileInfo> retval = new List<PlaylistFileInfo>();
            Dictionary<int,UpdatePlayCount> cachePlayCounts;
            Dictionary<String, UpdatePlayCount> cachePersistentIdPlayCounts;
            lock (tempPlayCounts)
            {
                cachePlayCounts = new Dictionary<int,UpdatePlayCount>(tempPlayCounts);
                cachePersistentIdPlayCounts = new Dictionary<String, UpdatePlayCount>(tempPersistentIdPlayCounts);
            }
            try
            {
                XPathDocument doc = GetDocument();
                XPathNodeIterator iterator = GetIterator(doc, String.Format(GENRE_ITEMS_XPATH, ParseXpathString(genre)));
                // Need to go teo step proccess because parsing doesnt work otherwsie
                List<String> trackIDs = new List<String>();
                while (iterator.MoveNext())
                {
                    PlaylistFileInfo info = GetPlaylistFileInfoFromXPathNavigator(iterator.Current, cachePlayCounts, cachePersistentIdPlayCounts);
                    if (info != null)
                    {
                        retval.Add(info);
                    }
                }
                Log.Info("Parsed " + trackIDs.Count + " for genre " + genre);
            }
            catch (Exception e)
            {
                ValriDexException te = new ValriDexException();
                te.Why = e.ToString();
                Log.Info("Rethrowing exception", e);
                throw te;
            }
            return retval;
        }

        /// <summary>
        /// Distinct playlist names. Playlists sharing a name collapse into one entry, and
        /// GetPlaylistFiles then returns the tracks of all of them together.
        /// </summary>
        public List<String> GetPlaylists()
        {
            Log.Debug("GetPlaylists");
            return GetPlaylistArtistsGenres(PLAYLIST_XPATH);
        }

        /// <summary>
        /// Runs in two passes: the first collects the playlist's track IDs in order, and the second
        /// looks each one up in the Tracks dict. A track listed twice appears twice in the result,
        /// and IDs with no matching track are dropped.
        /// </summary>
        public List<PlaylistFileInfo> GetPlaylistFiles(String playlistName)
        {
            Log.Debug("GetPlaylistFiles");
            List<PlaylistFileInfo> retval = new List<PlaylistFileInfo>();
            Dictionary<int,UpdatePlayCount> cachePlayCounts;
            Dictionary<String, UpdatePlayCount> cachePersistentIdPlayCounts;
            lock (tempPlayCounts)
            {
                cachePlayCounts = new Dictionary<int,UpdatePlayCount>(tempPlayCounts);
                cachePersistentIdPlayCounts = new Dictionary<String, UpdatePlayCount>(tempPersistentIdPlayCounts);
            }
            try
            {
                XPathDocument doc = GetDocument();
                XPathNodeIterator iterator = GetIterator(doc, String.Format(PLAYLIST_ITEMS_XPATH, ParseXpathString(playlistName)));
                // Need to go teo step proccess because parsing doesnt work otherwsie
                List<String> trackIDs = new List<String>();
                while(iterator.MoveNext()) {
                    var item = iterator.Current.Value;
                    if(!String.IsNullOrEmpty(item)) {
                        trackIDs.Add(item);
                    }
                }
                iterator = null; // let gc clean up
                foreach(String trackID in trackIDs) {
                    // Get the track element with that id
                    PlaylistFileInfo info = GetTrackInfo(doc,trackID,cachePlayCounts, cachePersistentIdPlayCounts);
                    if(info != null) {
                        retval.Add(info);
                    }
                }
                Log.Info("Parsed " + trackIDs.Count + " for playlist " + playlistName);
            }
            catch (Exception e)
            {
                ValriDexException te = new ValriDexException();
                te.Why = e.ToString();
                Log.Info("Rethrowing exception", e);
                throw te;
            }
            return retval;
        }


        // add a song to the library, would also have to create folders for artists
        public void AddSongToLibrary(String fileLocation, List<String> playlists)
        {
            Log.Debug("AddSongToLibrary");
            // The parsed XML is not reloaded here; a new song shows up only after the watcher sees
            // the library file change.
            realiTuneshelper.AddSongToLibrary(fileLocation, playlists);
        }

        /// <summary>
        /// Replaces the pending cache rather than merging into it, so entries from an earlier batch
        /// vanish even if their update has not finished. Each entry is keyed by persistent ID when
        /// it has a non-empty one, and by database ID otherwise; a later entry with the same key
        /// overwrites an earlier one. The write runs on a new thread, so this returns before the
        /// helper has applied the counts.
        /// </summary>
        public void UpdatePlayedSkippedCounts(List<UpdatePlayCount> newplaycounts)
        {
            Log.Debug("UpdatePlayedSkippedCounts");
            lock (tempPlayCounts)
            {
                tempPlayCounts.Clear();
                tempPersistentIdPlayCounts.Clear();
                // Remembers this batch so that only its own updater thread may clear the cache.
                cachedPlayCounts = newplaycounts;
                // Cache play counts
                foreach (var pi in newplaycounts)
                {
                    if(pi.Persistentid != null && pi.Persistentid.Length > 0) {
                        tempPersistentIdPlayCounts[pi.Persistentid] = pi;
                    } else {
                        tempPlayCounts[pi.Databaseid] = pi;
                    }
                }
            }
            // IsBackground keeps its default of false, so a pending update keeps the process
            // running until it finishes.
            Thread updater = new Thread(UpdateSongs);
            updater.Priority = ThreadPriority.Lowest;
            updater.Start(newplaycounts);
        }

        /// <summary>
        /// Runs on the updater thread. The cache is cleared only after the player update returns,
        /// and only while it still holds this batch. If the update throws, the error is logged, the
        /// cache is left as it is and this thread ends.
        /// </summary>
        void UpdateSongs(Object o)
        {
            // Update the real itunes file
            List<UpdatePlayCount> playCounts = (List<UpdatePlayCount>)o;
            try
            {
                realiTuneshelper.UpdatePlayedSkippedCounts(playCounts);
            }
            catch (Exception e)
            {
                Log.Error("Error updating play counts", e);
                return;
            }
            // clear the cache
            lock (tempPlayCounts)
            {
                // This is a reference comparison. If another batch arrived while this one was
                // being written, cachedPlayCounts points to the newer list and its entries stay
                // cached. For example: batch A starts, batch B replaces the cache, then A
                // finishes; A sees B here and clears nothing.
                if (cachedPlayCounts == playCounts)
                {
                    tempPersistentIdPlayCounts.Clear();
                    tempPlayCounts.Clear();
                }
            }
        }

        /// <summary>
        /// Never returns null; an empty array means no artwork was found. databaseID is matched
        /// against the XML Track ID, because GetPlaylistFileInfoFromXPathNavigator sets Databaseid
        /// to Trackid.
        /// </summary>
        public byte[] GetArtwork(int databaseID, String persistentId)
        {
            Log.Debug("GetArtwork");
            return GetArtworkForFile(databaseID, persistentId);
        }
        #endregion

        #region privates
        /// <summary>
        /// The new document is assigned only after XPathDocument has loaded the whole file, so a
        /// failed parse keeps the previous document in lastReadDoc. FileShare.ReadWrite lets the
        /// file open while another process has it open for writing.
        /// </summary>
        private void parseDocument()
        {
            String location = ReadiTunesLibraryLocation();
            Log.Info("Parsing library at " + location);
            using (StreamReader streamReader = new StreamReader(new FileStream(location, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                var cleanDocument = new XmlTextReader(streamReader) { XmlResolver = null };
                XPathDocument doc = new XPathDocument(cleanDocument);
                lastReadDoc = doc;
            }
        }

        /// <summary>
        /// Callers keep the reference they receive, so a reparse during a query does not change the
        /// document that query reads.
        /// </summary>
        private XPathDocument GetDocument()
        {
            return lastReadDoc;
        }

        /// <summary>
        /// Tries sources in this order: the picture in the track file's ID3 tag (returned as is),
        /// the helper's artwork, Folder.jpg beside the file, then the first AlbumArt*_Large.jpg
        /// there; the last two are resized by ResizeImage. A non-empty persistent ID takes
        /// precedence over trackID for finding the track. Any exception ends the search, is logged,
        /// and yields an empty array.
        /// </summary>
        private byte[] GetArtworkForFile(int trackID, String persistentId)
        {
            byte[] retval = null;
            try
            {
                XPathDocument doc = GetDocument();
                XPathNodeIterator iterator = null;
                if(persistentId != null && persistentId.Length > 0) {
                    iterator = GetIterator(doc, String.Format(PERSISTENT_ID_ITEM_XPATH, ParseXpathString(persistentId)));
                } else {
                    iterator = GetIterator(doc, String.Format(TRACK_ITEM_XPATH, trackID.ToString()));
                }
                // Stays null when the track or its Location is missing, which skips both
                // folder-based fallbacks.
                FileInfo songLoc = null;
                if (iterator.MoveNext())
                {
                    XPathNavigator item = iterator.Current;
                    Dictionary<String, String> props = GetTrackElements(item);
                    String location = "";
                    props.TryGetValue(LOCATION_ELEMENT, out location);
                    if (!String.IsNullOrEmpty(location))
                    {
                        // Location is a file URL; AbsolutePath keeps its percent-escapes, which
                        // GetFileLocationFromItunesUrl then removes.
                        Uri uri = new Uri(location);   // Convert to file info
                        String filePath = GetFileLocationFromItunesUrl(uri.AbsolutePath);
                        songLoc = new FileInfo(filePath);
                        if (songLoc.Exists)
                        {
                            // Try to get ID3 tag from it
                            retval = TryReadId3Tag(songLoc.FullName);
                            if (retval != null)
                            {
                                return retval;
                            }
                        }
                    }
                }
                // try static method
                if (retval == null)
                {
                    // Reached when the ID3 read returned null, or when the file or the track was
                    // not found.
                    retval = realiTuneshelper.GetArtwork(trackID, persistentId);
                }
                //Still not figure out it try folder.jpg
                if ((retval == null || retval.Length == 0) && songLoc != null)
                {
                    // An empty array from the helper also counts as no artwork here.
                    FileInfo folderImage = new FileInfo(Path.Combine(songLoc.Directory.FullName, FOLDER_FILE_NAME));
                    if (folderImage.Exists)
                    {
                        retval = File.ReadAllBytes(folderImage.FullName);
                        retval = ResizeImage(retval);
                    }
                }
                // last attempt is search in folder for album art that starts with AlbumArt and ands with _Large.jpg
                if ((retval == null || retval.Length == 0) && songLoc != null && songLoc.Directory.Exists)
                {
                    // Only the first file GetFiles returns is used, because the loop breaks after
                    // it.
                    FileInfo[] files = songLoc.Directory.GetFiles("AlbumArt*_Large.jpg");
                    foreach (var file in files)
                    {
                        retval = File.ReadAllBytes(file.FullName);
                        retval = ResizeImage(retval);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error getting artwork", e);
            }
            if (retval == null)
            {
                retval = new byte[0];
            }
            return retval;
        }

        /// <summary>
        /// Any failure opening the file or reading its tag, such as with a non-MP3 file, is logged
        /// at debug level and returns null, so the caller moves on to the next source.
        /// </summary>
        private byte[] TryReadId3Tag(String sourceFile)
        {
            Mp3Lib.Mp3File mp3file = null;
                        Id3Lib.TagHandler th = null;
            try
            {
                mp3file = new Mp3Lib.Mp3File(sourceFile);
                th = new Id3Lib.TagHandler(mp3file.TagModel);
                return th.PictureData;
            }
            catch (Exception e)
            {
                // well thats not there
                Log.Debug("Error reading tag from mp3 file", e);
            }
            return null;
        }

        /// <summary>
        /// GetThumbnailImage scales to exactly 400 by 400, so non-square art is stretched, and the
        /// result is re-encoded as JPEG whatever the input format was. Data that Bitmap cannot
        /// decode throws, and GetArtworkForFile catches that.
        /// </summary>
        private byte[] ResizeImage(byte[] data)
        {
            var imgStrm = new MemoryStream(data);
            Log.Debug("Reading");
            var sourceImage = new Bitmap(imgStrm);
            MemoryStream ms = new MemoryStream();
            var resizedImage = sourceImage.GetThumbnailImage(400, 400, null, new System.IntPtr(0));
            sourceImage.Dispose();
            resizedImage.Save(ms, ImageFormat.Jpeg);
            resizedImage.Dispose();
            return ms.ToArray();
        }

        /// <summary>
        /// Returns null when no track has this ID or when GetPlaylistFileInfoFromXPathNavigator
        /// rejects the track.
        /// </summary>
        private PlaylistFileInfo GetTrackInfo(XPathDocument doc, String trackID, Dictionary<int,UpdatePlayCount> cachePlayCounts, Dictionary<String, UpdatePlayCount> cachePersistentIdPlayCounts)
        {
            PlaylistFileInfo retval = null;
            XPathNodeIterator iterator = GetIterator(doc, String.Format(TRACK_ITEM_XPATH, trackID));
            if (iterator.MoveNext())
            {
                XPathNavigator item = iterator.Current;
                retval = GetPlaylistFileInfoFromXPathNavigator(item, cachePlayCounts, cachePersistentIdPlayCounts);
            }
            return retval;
        }

        /// <summary>
        /// Builds one track record from a track dict. It returns null for protected kinds (any Kind
        /// containing "protected", case-insensitively), Remote track types, a missing Location, or
        /// any exception while parsing. Missing or non-numeric counts, rating, duration and track
        /// number become 0. Pending cached values are then merged in, preferring a persistent-ID
        /// match over a database-ID match.
        /// </summary>
        private PlaylistFileInfo GetPlaylistFileInfoFromXPathNavigator(XPathNavigator item, Dictionary<int,UpdatePlayCount> cachePlayCounts, Dictionary<String, UpdatePlayCount> cachePersistentIdPlayCounts)
        {
            PlaylistFileInfo retval = null;
            try
            {
                Dictionary<String, String> props = GetTrackElements(item);
                String kind = null;
                props.TryGetValue(KIND_ELEMENT, out kind);
                kind = NotNull(kind);
                if (!String.IsNullOrEmpty(kind) && kind.ToLower().Contains("protected"))
                {
                    Log.Debug("Skipping song becuase it is protected");
                    return null;
                }
                String trackType;
                props.TryGetValue(TRACK_TYPE, out trackType);
                if (trackType != null && trackType == "Remote")
                {
                    Log.Debug("Skipping song becuase it is rempte");
                    return null;
                }
                String location = null;
                props.TryGetValue(LOCATION_ELEMENT, out location);
                if (String.IsNullOrEmpty(location))
                {
                    Log.Debug("Skipping song becuase no location was found");
                    return null;
                }
                // An invalid URL throws UriFormatException here, which drops the track through the
                // catch below.
                Uri uri = new Uri(location);
                retval = new PlaylistFileInfo();
                // try get file size, doesnt seem accurate get from file in stead
                String size = null;
                // The plist Size is only a fallback and is replaced by the real file length
                // whenever the file exists; a missing file is logged, but the track is still
                // returned.
                props.TryGetValue(SIZE_ELEMENT, out size);
                long sizeval = 0;
                long.TryParse(size, out sizeval);
                retval.FileLength = sizeval;
                // try get the file name
                retval.FileLocation = GetFileLocationFromItunesUrl(uri.AbsolutePath);
                // Make sure it exists and update if not
                if(!File.Exists(retval.FileLocation)) {
                    Log.Warn("File does not exist: " + retval.FileLocation);
                } else {
                    retval.FileLength = new FileInfo(retval.FileLocation).Length;
                }
                // parse extensions
                if (location.LastIndexOf(".") >= 0) {
                    retval.Extension = ValriDexServerUtils.RemoveQuestionFromExtension(location.Substring(location.LastIndexOf(".")));
                } else {
                    // guess mp3
                    retval.Extension = ".mp3";
                }
                // Get duration
                String duration = null;
                props.TryGetValue(DURATION_ELEMENT, out duration);
                long longDuration = 0;
                long.TryParse(duration, out longDuration);
                retval.SongDurationMs = longDuration;
                // Get artist
                String val = null;
                // TryGetValue sets val to null when a key is absent, so reusing val never carries
                // the previous field's value forward; NotNull turns that null into an empty
                // string.
                props.TryGetValue(ARTIST_ELEMENT, out val);
                retval.Artist = NotNull(val);
                // get album
                props.TryGetValue(ALBUM_ELEMENT, out val);
                retval.Albumn = NotNull(val);
                // get albumartist
                props.TryGetValue(ALBUM_ARTIST_ELEMENT, out val);
                retval.Albumartist = NotNull(val);
                // get songname
                props.TryGetValue(NAME_ELEMENT, out val);
                retval.SongName = NotNull(val);
                // Get track number
                int tracknumber = 0;
                String numberText = null;
                props.TryGetValue(TRACK_NUMBER_ELEMENT, out numberText);
                int.TryParse(numberText, out tracknumber);
                retval.Trackorder = tracknumber;
                // get rating
                int rating = 0;
                props.TryGetValue(RATING_ELEMENT, out numberText);
                int.TryParse(numberText, out rating);
                retval.Rating = rating;
                // is track enbled
                retval.Enabled = !GetTrackDisabled(item);
                // get track id
                String trackID = "0";
                // TryGetValue overwrites the initial "0" with null when Track ID is absent.
                // int.Parse then throws, and the catch returns null for the track.
                props.TryGetValue(TRACKID_ELEMENT, out trackID);
                retval.Trackid = int.Parse(trackID);
                retval.Databaseid = retval.Trackid; // set databse same as track for xml
                // get persistent id if it exists
                String persistentId = "";
                // Persistentid is set only when the key exists.
                if(props.TryGetValue(PERSISTENT_ID_ELEMENT, out persistentId)) {
                    retval.Persistentid = persistentId;
                }
                // get skipcoutn
                int skipcount = 0;
                String skipCountText = "";
                props.TryGetValue(SKIP_COUNT_ELEMENT, out skipCountText);
                int.TryParse(skipCountText, out skipcount);
                retval.Skipcount = skipcount;
                // get playcount
                int playcount = 0;
                String playCountText = "";
                props.TryGetValue(PLAY_COUNT_ELEMENT, out playCountText);
                int.TryParse(playCountText, out playcount);
                retval.Playcount = playcount;
                // get last play date
                String lastPlayDate = "";
                props.TryGetValue(LAST_PLAY_DATE_ELEMENT, out lastPlayDate);
                // A never-played track gets DateTime.MinValue as "0001-01-01T00:00:00Z", so the
                // date comparison below needs no special case.
                retval.Lastplaydate = !String.IsNullOrEmpty(lastPlayDate) ? lastPlayDate : DateTime.MinValue.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                // get genre
                props.TryGetValue(GENRE_ELEMENT, out val);
                retval.Genre = NotNull(val);
                // now do cached values
                UpdatePlayCount up = null;
                // try get persitent id based stuff first since we know its a match then
                if(retval.Persistentid != null && retval.Persistentid.Length > 0) {
                    cachePersistentIdPlayCounts.TryGetValue(retval.Persistentid, out up);
                }
                if(up == null) {
                    cachePlayCounts.TryGetValue(retval.Databaseid, out up);
                }
                // The cached play count wins only when it is higher: XML 5 with cached 7 gives 7,
                // while XML 5 with cached 3 keeps 5. A cached rating of 0 or more replaces the XML
                // rating, so a negative cached rating leaves it unchanged.
                if (up != null)
                {
                    // use cached voe if it is higher than whats there
                    retval.Playcount = retval.Playcount < up.Newplaycount ? up.Newplaycount : retval.Playcount;
                    // Use cached vlaue is greated than 0
                    retval.Rating = up.Newrating >= 0 ? up.Newrating : retval.Rating;
                    // Set last play date; an empty one leaves it as it is
                    DateTime cachedPlayDate = String.IsNullOrEmpty(up.Newplaydate) ? DateTime.MinValue : DateTime.Parse(up.Newplaydate).ToUniversalTime();
                    // read as UTC directly: the never-played MinValue has no local time behind UTC
                    DateTime actualPlayDate = DateTime.Parse(retval.Lastplaydate, null, DateTimeStyles.AdjustToUniversal);
                    // Both dates are compared in UTC, and the cached string, not its parsed form,
                    // is stored when it is later. An empty cached date becomes MinValue and never
                    // wins. A cached date that DateTime.Parse rejects throws and drops the whole
                    // track through the catch.
                    if (actualPlayDate < cachedPlayDate)
                    {
                        retval.Lastplaydate = up.Newplaydate;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error parsing playlist item", e);
                retval = null;
            }
            return retval;
        }

        /// <summary>
        /// Turns the AbsolutePath of a file URL into a local path. It unescapes percent-encoding,
        /// drops the slash before a drive letter and, when the file exists, normalizes the path
        /// through FileInfo.FullName. Example: "/C:/My%20Music/a.mp3" becomes "C:/My Music/a.mp3",
        /// then "C:\My Music\a.mp3" if that file exists; otherwise the forward-slash form is
        /// returned. A '+' is escaped first and restored by UnescapeDataString, so it comes back as
        /// '+'.
        /// </summary>
        private String GetFileLocationFromItunesUrl(String iTunesUrl)
        {
            String retval = Uri.UnescapeDataString(iTunesUrl.Replace("+", Uri.EscapeDataString("+")));
            // Get it to current OS standards
            if (Regex.IsMatch(retval, "^/[a-zA-Z]:/.*$"))
            {
                retval = retval.Substring(1);
            }
            try
            {
                // FileInfo throws on illegal path characters; that is logged and the unnormalized
                // path is returned.
                FileInfo fi = new FileInfo(retval);
                if (fi.Exists)
                {
                    retval = fi.FullName;
                }
            }
            catch (Exception e)
            {
                Log.Error("Unable to get true file location for file " + retval, e);
            }
            return retval;
        }

        /// <summary>
        /// The path is compiled on every call. A null document throws NullReferenceException here,
        /// which the public query methods rethrow as ValriDexException.
        /// </summary>
        private XPathNodeIterator GetIterator(XPathDocument doc, String path)
        {
            XPathNavigator nav = doc.CreateNavigator();
            XPathExpression expr;
            expr = nav.Compile(path);
            return nav.Select(expr);
        }

        private bool GetTrackDisabled(XPathNavigator item)
        {
            // Gets the property list
            XPathExpression expr;
            // check if disabled
            expr = item.Compile(DISABLED_ELEMENT_XPATH);
            // Returns true whenever a Disabled key is present, whatever value element follows it.
            XPathNodeIterator iterator = item.Select(expr);
            return iterator.MoveNext(); // return if there are any results
        }

        /// <summary>
        /// Pairs each key element with the next non-key sibling, so
        /// &lt;key&gt;Artist&lt;/key&gt;&lt;string&gt;X&lt;/string&gt; gives Artist = X. Valueless
        /// elements such as &lt;true/&gt; map to an empty string. A key repeated within one dict
        /// makes Dictionary.Add throw, which the callers' catch blocks handle.
        /// </summary>
        private Dictionary<String, String> GetTrackElements(XPathNavigator item) {
            var iterator = item.SelectChildren(XPathNodeType.All);
            Dictionary<String, String> retval = new Dictionary<String, String>();
            String lastKey = null;
            while (iterator.MoveNext())
            {
                if (iterator.Current.LocalName == "key")
                {
                    lastKey = iterator.Current.Value;
                }
                else
                {
                    if (!String.IsNullOrEmpty(lastKey))
                    {
                        retval.Add(lastKey, NotNull(iterator.Current.Value));
                    }
                }
            }
            return retval;
        }

        private String NotNull(String v)
        {
            if (v == null)
            {
                return String.Empty;
            }
            return v;
        }

        /// <summary>
        /// Any failure, including a null document when no parse has succeeded, is rethrown as a
        /// ValriDexException.
        /// </summary>
        private List<String> GetPlaylistArtistsGenres(String xpath)
        {
            // Keeps the first occurrence of each non-empty value in document order; List.Contains
            // makes this quadratic in the number of distinct names.
            List<String> retval = new List<String>();
            try
            {
                XPathDocument doc = GetDocument();
                XPathNodeIterator iterator = GetIterator(doc, xpath);
                while (iterator.MoveNext())
                {
                    String item = iterator.Current.Value;
                    if (!String.IsNullOrEmpty(item) && !retval.Contains(item))
                    {
                        retval.Add(item);
                    }
                }
            }
            catch (Exception e)
            {
                ValriDexException te = new ValriDexException();
                te.Why = e.ToString();
                Log.Info("Rethrowing exception", e);
                throw te;
            }
            return retval;
        }

        /// <summary>
        /// Builds an XPath string literal for value. Without double quotes, the value is wrapped in
        /// double quotes; without single quotes, in single quotes. With both, it is split on double
        /// quotes and rebuilt as concat() with each double quote given as '"', so a"b'c becomes
        /// concat("a", '"', "b'c"). A null value throws NullReferenceException.
        /// </summary>
        private static string ParseXpathString(string value){
            if (!value.Contains("\"")){
                return "\"" + value + "\"";
            }
            if (!value.Contains("'")){
                return "'" + value + "'";
            }

            var sb = new StringBuilder();
            sb.Append("concat(");
            var substrings = value.Split('"');
            // Empty pieces, which come from leading or repeated double quotes, add no literal.
            // needComma still puts a separator before the quote whenever an argument precedes it,
            // so "x' gives concat('"', "x'").
            for (int i = 0; i < substrings.Length; i++){
                var needComma = (i > 0);
                if (substrings[i] != ""){
                    if (i> 0){
                        sb.Append(", ");
                    }
                    sb.Append("\"");
                    sb.Append(substrings[i]);
                    sb.Append("\"");
                    needComma = true;
                }
                if (i < substrings.Length - 1){
                    if(needComma) {
                        sb.Append(", ");
                    }
                    sb.Append("'\"'");
                }
            }
            sb.Append(")");
            return sb.ToString();
        }

        /// <summary>
        /// Polls once per FILE_MONITOR_INTERVAL and reparses when the last-write time differs from
        /// the one seen before. lastchange is updated before parseDocument runs, so a failed
        /// reparse is logged and not retried until the file is written again; the previous document
        /// stays in use meanwhile.
        /// </summary>
        private void xmlFileMonitor()
        {
            // For a file that does not exist, LastWriteTime returns a fixed default instead of
            // throwing, so creating the file later counts as a change.
            FileInfo lastfileinfo = new FileInfo(itunesXmlFileLocation);
            DateTime lastchange = lastfileinfo.LastWriteTime;
            while (true)
            {
                try
                {
                    Thread.Sleep(FILE_MONITOR_INTERVAL);
                    lastfileinfo.Refresh();
                    if (lastchange != lastfileinfo.LastWriteTime)
                    {
                        // File change, reparse
                        lastchange = lastfileinfo.LastWriteTime;
                        // Readers already holding the old document keep it; only later GetDocument
                        // calls see the new one.
                        Log.Info("Xml file change detected. Reparsing");
                        parseDocument();
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error monitoring xml file", e);
                }
            }
        }
        #endregion
        #region singleton
        // singleton
        private static readonly iTunesXmlReader instance = new iTunesXmlReader();
        #endregion

    }
}
