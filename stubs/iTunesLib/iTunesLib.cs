// Stand-in for the iTunes application's COM library (iTunesLib), written for this project (see
// README). iTunes itself cannot run here: this keeps one in-memory library, filled by
// LibraryPlaylist.AddFile (tags read with TagLibSharp), so that src/iTunesHelper.cs can run.
// Only the members the project uses are here, in the shape the COM interop gives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace iTunesLib
{
    public enum ITTrackKind
    {
        ITTrackKindUnknown = 0,
        ITTrackKindFile = 1,
        ITTrackKindCD = 2,
        ITTrackKindURL = 3,
        ITTrackKindDevice = 4,
        ITTrackKindSharedLibrary = 5
    }

    public enum ITPlaylistKind
    {
        ITPlaylistKindUnknown = 0,
        ITPlaylistKindLibrary = 1,
        ITPlaylistKindUser = 2,
        ITPlaylistKindCD = 3,
        ITPlaylistKindDevice = 4,
        ITPlaylistKindRadioTuner = 5
    }

    public enum ITArtworkFormat
    {
        ITArtworkFormatUnknown = 0,
        ITArtworkFormatJPEG = 1,
        ITArtworkFormatPNG = 2,
        ITArtworkFormatBMP = 3
    }

    [ComVisible(true)]
    public interface IITObject
    {
        string Name { get; }
        int TrackDatabaseID { get; }
        int trackID { get; }
    }

    [ComVisible(true)]
    public interface IITTrack : IITObject
    {
        string Artist { get; }
        string Album { get; }
        string Genre { get; }
        ITTrackKind Kind { get; }
        /// <summary>Length in whole seconds.</summary>
        int Duration { get; }
        /// <summary>0 to 100 (20 per star).</summary>
        int Rating { get; set; }
        bool Enabled { get; }
        int PlayedCount { get; set; }
        DateTime PlayedDate { get; set; }
    }

    [ComVisible(true)]
    public interface IITFileOrCDTrack : IITTrack
    {
        string KindAsString { get; }
        string Location { get; }
        string AlbumArtist { get; }
        int TrackNumber { get; }
        int SkippedCount { get; set; }
        IITArtworkCollection Artwork { get; }
    }

    /// <summary>Indexes are 1-based, as in COM.</summary>
    [ComVisible(true)]
    public interface IITTrackCollection : IEnumerable
    {
        int Count { get; }
        IITTrack get_Item(int index);
        IITTrack get_ItemByPlayOrder(int index);
    }

    [ComVisible(true)]
    public interface IITPlaylist
    {
        string Name { get; }
        ITPlaylistKind Kind { get; }
        IITTrackCollection Tracks { get; }
    }

    [ComVisible(true)]
    public interface IITLibraryPlaylist : IITPlaylist
    {
        IITOperationStatus AddFile(string filePath);
    }

    [ComVisible(true)]
    public interface IITUserPlaylist : IITPlaylist
    {
        /// <summary>Takes the track itself or a DispatchWrapper around it; returns the track.</summary>
        IITTrack AddTrack(ref object iTrackToAdd);
    }

    [ComVisible(true)]
    public interface IITPlaylistCollection : IEnumerable
    {
    }

    [ComVisible(true)]
    public interface IITSource
    {
        IITPlaylistCollection Playlists { get; }
    }

    [ComVisible(true)]
    public interface IITOperationStatus
    {
        bool InProgress { get; }
        IITTrackCollection Tracks { get; }
    }

    [ComVisible(true)]
    public interface IITArtworkCollection : IEnumerable
    {
        int Count { get; }
    }

    [ComVisible(true)]
    public interface IITArtwork
    {
        ITArtworkFormat Format { get; }
        void SaveArtworkToFile(string filePath);
    }

    [ComVisible(true)]
    public interface iTunesApp
    {
        string Version { get; }
        IITLibraryPlaylist LibraryPlaylist { get; }
        IITSource LibrarySource { get; }
        int get_ITObjectPersistentIDHigh(ref object iObject);
        int get_ITObjectPersistentIDLow(ref object iObject);
    }

    /// <summary>
    /// A handle on the one library of this process, as every new iTunesAppClass of the real
    /// program reaches the one running application. Safe to use from any thread.
    /// </summary>
    [ComVisible(true)]
    public class iTunesAppClass : iTunesApp
    {
        public string Version
        {
            get { return Library.Version; }
        }

        public IITLibraryPlaylist LibraryPlaylist
        {
            get { return Library.Instance.LibraryPlaylist; }
        }

        public IITSource LibrarySource
        {
            get { return Library.Instance.Source; }
        }

        public int get_ITObjectPersistentIDHigh(ref object iObject)
        {
            // Only tracks added through AddFile are accepted here, and any other object throws
            // ArgumentException; iTunes also gives persistent IDs for playlists and its other
            // objects. The ID here is built from this process's database-id counter, and the
            // library lives only in memory, so unlike in iTunes a track's ID does not survive a
            // restart.
            return unchecked((int)(PersistentIdOf(iObject) >> 32));
        }

        public int get_ITObjectPersistentIDLow(ref object iObject)
        {
            return unchecked((int)(PersistentIdOf(iObject) & 0xFFFFFFFFL));
        }

        /// <summary>Makes a new, empty user playlist in the library source.</summary>
        public IITPlaylist CreatePlaylist(string playlistName)
        {
            return Library.Instance.CreateUserPlaylist(playlistName);
        }

        private static long PersistentIdOf(object iObject)
        {
            FileTrack track = Library.Unwrap(iObject) as FileTrack;
            if (track == null)
                throw new ArgumentException("Not a track of this library", "iObject");
            return track.PersistentId;
        }
    }

    /// <summary>The shared in-memory library. Every member locks on Sync.</summary>
    internal sealed class Library
    {
        internal const string Version = "12.13.0.9 (ValriDex stand-in)";
        internal static readonly Library Instance = new Library();
        internal static readonly object Sync = new object();
        internal static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(Library));

        private static readonly StringComparer PathComparer =
            Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

        internal readonly LibraryPlaylistImpl LibraryPlaylist;
        internal readonly SourceImpl Source;
        private readonly List<PlaylistBase> playlists = new List<PlaylistBase>();
        private readonly Dictionary<string, FileTrack> tracksByPath = new Dictionary<string, FileTrack>(PathComparer);
        private int nextTrackId = 1;
        private int nextDatabaseId = 1001;

        private Library()
        {
            LibraryPlaylist = new LibraryPlaylistImpl(this);
            Source = new SourceImpl(this);
            playlists.Add(LibraryPlaylist);
        }

        internal static object Unwrap(object o)
        {
            DispatchWrapper wrapper = o as DispatchWrapper;
            return wrapper != null ? wrapper.WrappedObject : o;
        }

        internal List<PlaylistBase> PlaylistsSnapshot()
        {
            lock (Sync)
            {
                return new List<PlaylistBase>(playlists);
            }
        }

        internal UserPlaylistImpl CreateUserPlaylist(string name)
        {
            lock (Sync)
            {
                UserPlaylistImpl playlist = new UserPlaylistImpl(name);
                playlists.Add(playlist);
                return playlist;
            }
        }

        internal OperationStatus AddFile(string filePath)
        {
            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(filePath);
            }
            catch (Exception e)
            {
                Log.Warn("AddFile: bad path " + filePath + ": " + e.Message);
                return new OperationStatus(null);
            }

            lock (Sync)
            {
                FileTrack existing;
                if (tracksByPath.TryGetValue(fullPath, out existing))
                    return new OperationStatus(existing);
            }

            // Tags are read outside the lock; other threads keep using the library meanwhile.
            FileTrack track;
            try
            {
                track = FileTrack.Read(fullPath);
            }
            catch (Exception e)
            {
                Log.Warn("AddFile: cannot read " + fullPath + ": " + e.Message);
                return new OperationStatus(null);
            }
            if (track == null)
            {
                Log.Warn("AddFile: not an audio or video file: " + fullPath);
                return new OperationStatus(null);
            }

            lock (Sync)
            {
                FileTrack existing;
                if (tracksByPath.TryGetValue(fullPath, out existing))
                    return new OperationStatus(existing);
                track.TrackId = nextTrackId++;
                track.DatabaseId = nextDatabaseId++;
                // a 64-bit id of its own, made from the database id so that it is unique too
                track.PersistentId = (0x56444558L << 32) | (uint)track.DatabaseId;
                tracksByPath.Add(fullPath, track);
                LibraryPlaylist.Append(track);
                Log.Info("AddFile: added " + fullPath + " as track " + track.TrackId);
                return new OperationStatus(track);
            }
        }
    }

    [ComVisible(true)]
    public class SourceImpl : IITSource
    {
        private readonly PlaylistCollection playlists;

        internal SourceImpl(Library library)
        {
            playlists = new PlaylistCollection(library);
        }

        public IITPlaylistCollection Playlists
        {
            get { return playlists; }
        }
    }

    [ComVisible(true)]
    public class PlaylistCollection : IITPlaylistCollection
    {
        private readonly Library library;

        internal PlaylistCollection(Library library)
        {
            this.library = library;
        }

        public IEnumerator GetEnumerator()
        {
            return library.PlaylistsSnapshot().GetEnumerator();
        }
    }

    [ComVisible(true)]
    public abstract class PlaylistBase : IITPlaylist
    {
        private readonly string name;
        private readonly List<IITTrack> tracks = new List<IITTrack>();
        private readonly TrackCollection trackCollection;

        internal PlaylistBase(string name)
        {
            this.name = name;
            trackCollection = new TrackCollection(tracks);
        }

        public string Name
        {
            get { return name; }
        }

        public abstract ITPlaylistKind Kind { get; }

        public IITTrackCollection Tracks
        {
            get { return trackCollection; }
        }

        internal void Append(IITTrack track)
        {
            lock (Library.Sync)
            {
                tracks.Add(track);
            }
        }
    }

    [ComVisible(true)]
    public class LibraryPlaylistImpl : PlaylistBase, IITLibraryPlaylist
    {
        private readonly Library library;

        internal LibraryPlaylistImpl(Library library)
            : base("Library")
        {
            this.library = library;
        }

        public override ITPlaylistKind Kind
        {
            get { return ITPlaylistKind.ITPlaylistKindLibrary; }
        }

        public IITOperationStatus AddFile(string filePath)
        {
            return library.AddFile(filePath);
        }
    }

    [ComVisible(true)]
    public class UserPlaylistImpl : PlaylistBase, IITUserPlaylist
    {
        internal UserPlaylistImpl(string name)
            : base(name)
        {
        }

        public override ITPlaylistKind Kind
        {
            get { return ITPlaylistKind.ITPlaylistKindUser; }
        }

        public IITTrack AddTrack(ref object iTrackToAdd)
        {
            IITTrack track = Library.Unwrap(iTrackToAdd) as IITTrack;
            if (track == null)
                throw new ArgumentException("Not a track", "iTrackToAdd");
            Append(track);
            return track;
        }
    }

    /// <summary>A live view of a track list; enumeration walks a copy taken under the lock.</summary>
    [ComVisible(true)]
    public class TrackCollection : IITTrackCollection
    {
        private readonly List<IITTrack> tracks;

        internal TrackCollection(List<IITTrack> tracks)
        {
            this.tracks = tracks;
        }

        public int Count
        {
            get
            {
                lock (Library.Sync)
                {
                    return tracks.Count;
                }
            }
        }

        public IITTrack get_Item(int index)
        {
            lock (Library.Sync)
            {
                if (index < 1 || index > tracks.Count)
                    throw new ArgumentOutOfRangeException("index", index, "1-based index out of range");
                return tracks[index - 1];
            }
        }

        /// <summary>Tracks play in the order they were added.</summary>
        public IITTrack get_ItemByPlayOrder(int index)
        {
            // This ignores shuffle and gives the same track as get_Item. In iTunes, play order can
            // differ from index order when the playlist is shuffled.
            return get_Item(index);
        }

        public IEnumerator GetEnumerator()
        {
            lock (Library.Sync)
            {
                return new List<IITTrack>(tracks).GetEnumerator();
            }
        }
    }

    [ComVisible(true)]
    public class OperationStatus : IITOperationStatus
    {
        private readonly TrackCollection tracks;

        internal OperationStatus(IITTrack track)
        {
            List<IITTrack> list = new List<IITTrack>();
            if (track != null)
                list.Add(track);
            tracks = new TrackCollection(list);
        }

        /// <summary>The add is done before AddFile returns.</summary>
        public bool InProgress
        {
            // Always false here, because the add finishes inside AddFile. In iTunes, an add may
            // still be running when AddFile returns, and its status must be polled.
            get { return false; }
        }

        public IITTrackCollection Tracks
        {
            get { return tracks; }
        }
    }

    [ComVisible(true)]
    public class FileTrack : IITFileOrCDTrack
    {
        // Never played reads as COM's zero date, 30 December 1899.
        private static readonly DateTime NeverPlayed = new DateTime(1899, 12, 30);

        private string name;
        private string artist;
        private string album;
        private string albumArtist;
        private string genre;
        private string location;
        private string kindAsString;
        private int trackNumber;
        private int duration;
        private int rating;
        private int playedCount;
        private int skippedCount;
        private DateTime playedDate = NeverPlayed;
        private ArtworkCollection artwork;

        internal int TrackId;
        internal int DatabaseId;
        internal long PersistentId;

        private FileTrack()
        {
        }

        /// <summary>Reads the file's tags; null when TagLib reads it but it holds no audio or video.</summary>
        internal static FileTrack Read(string fullPath)
        {
            using (TagLib.File file = TagLib.File.Create(fullPath))
            {
                TagLib.Properties properties = file.Properties;
                if (properties == null
                    || (properties.MediaTypes & (TagLib.MediaTypes.Audio | TagLib.MediaTypes.Video)) == 0)
                    return null;
                TagLib.Tag tag = file.Tag;
                FileTrack track = new FileTrack();
                track.name = String.IsNullOrEmpty(tag.Title) ? Path.GetFileNameWithoutExtension(fullPath) : tag.Title;
                track.artist = tag.FirstPerformer;
                track.album = tag.Album;
                track.albumArtist = tag.FirstAlbumArtist;
                track.genre = tag.FirstGenre;
                track.trackNumber = (int)tag.Track;
                track.duration = (int)Math.Round(properties.Duration.TotalSeconds);
                track.location = fullPath;
                track.kindAsString = KindText(Path.GetExtension(fullPath));
                List<Artwork> pictures = new List<Artwork>();
                foreach (TagLib.IPicture picture in tag.Pictures)
                {
                    if (picture != null && picture.Data != null && picture.Data.Count > 0)
                        pictures.Add(new Artwork(picture.Data.Data, picture.MimeType));
                }
                track.artwork = new ArtworkCollection(pictures);
                return track;
            }
        }

        private static string KindText(string extension)
        {
            switch ((extension ?? "").ToLowerInvariant())
            {
                case ".mp3":
                    return "MPEG audio file";
                case ".m4a":
                case ".aac":
                    return "AAC audio file";
                case ".m4b":
                    return "AAC audio book file";
                case ".aif":
                case ".aiff":
                    return "AIFF audio file";
                case ".wav":
                    return "WAV audio file";
                case ".mp4":
                case ".m4v":
                    return "MPEG-4 video file";
                case ".mov":
                    return "QuickTime movie file";
                default:
                    return "Audio file";
            }
        }

        public string Name
        {
            get { return name; }
        }

        public int TrackDatabaseID
        {
            get { return DatabaseId; }
        }

        public int trackID
        {
            get { return TrackId; }
        }

        public string Artist
        {
            get { return artist; }
        }

        public string Album
        {
            get { return album; }
        }

        public string Genre
        {
            get { return genre; }
        }

        public ITTrackKind Kind
        {
            get { return ITTrackKind.ITTrackKindFile; }
        }

        public int Duration
        {
            get { return duration; }
        }

        public int Rating
        {
            get
            {
                lock (Library.Sync)
                {
                    return rating;
                }
            }
            set
            {
                if (value < 0 || value > 100)
                    throw new ArgumentOutOfRangeException("value", value, "Rating is 0 to 100");
                lock (Library.Sync)
                {
                    rating = value;
                }
            }
        }

        public bool Enabled
        {
            // Always true here, so every track counts as checked. In iTunes this value follows the
            // track's check box and can be false.
            get { return true; }
        }

        public int PlayedCount
        {
            get
            {
                lock (Library.Sync)
                {
                    return playedCount;
                }
            }
            set
            {
                lock (Library.Sync)
                {
                    playedCount = value;
                }
            }
        }

        public DateTime PlayedDate
        {
            get
            {
                lock (Library.Sync)
                {
                    return playedDate;
                }
            }
            set
            {
                // a COM DATE carries no kind: the library keeps local time
                lock (Library.Sync)
                {
                    playedDate = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
                }
            }
        }

        public string KindAsString
        {
            get { return kindAsString; }
        }

        public string Location
        {
            get { return location; }
        }

        public string AlbumArtist
        {
            get { return albumArtist; }
        }

        public int TrackNumber
        {
            get { return trackNumber; }
        }

        public int SkippedCount
        {
            get
            {
                lock (Library.Sync)
                {
                    return skippedCount;
                }
            }
            set
            {
                lock (Library.Sync)
                {
                    skippedCount = value;
                }
            }
        }

        public IITArtworkCollection Artwork
        {
            get { return artwork; }
        }
    }

    [ComVisible(true)]
    public class ArtworkCollection : IITArtworkCollection
    {
        private readonly List<Artwork> pictures;

        internal ArtworkCollection(List<Artwork> pictures)
        {
            this.pictures = pictures;
        }

        public int Count
        {
            get { return pictures.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return pictures.GetEnumerator();
        }
    }

    [ComVisible(true)]
    public class Artwork : IITArtwork
    {
        private readonly byte[] data;
        private readonly ITArtworkFormat format;

        internal Artwork(byte[] data, string mimeType)
        {
            this.data = data;
            format = FormatOf(mimeType, data);
        }

        public ITArtworkFormat Format
        {
            get { return format; }
        }

        public void SaveArtworkToFile(string filePath)
        {
            File.WriteAllBytes(filePath, data);
        }

        /// <summary>From the MIME type; the first bytes decide only when the tag gives no type.</summary>
        private static ITArtworkFormat FormatOf(string mimeType, byte[] data)
        {
            switch ((mimeType ?? "").Trim().ToLowerInvariant())
            {
                case "image/jpeg":
                case "image/jpg":
                case "image/pjpeg":
                    return ITArtworkFormat.ITArtworkFormatJPEG;
                case "image/png":
                    return ITArtworkFormat.ITArtworkFormatPNG;
                case "image/bmp":
                case "image/x-bmp":
                case "image/x-ms-bmp":
                    return ITArtworkFormat.ITArtworkFormatBMP;
                case "":
                    break;
                default:
                    return ITArtworkFormat.ITArtworkFormatUnknown;
            }
            if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
                return ITArtworkFormat.ITArtworkFormatJPEG;
            if (data.Length >= 4 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
                return ITArtworkFormat.ITArtworkFormatPNG;
            if (data.Length >= 2 && data[0] == 0x42 && data[1] == 0x4D)
                return ITArtworkFormat.ITArtworkFormatBMP;
            return ITArtworkFormat.ITArtworkFormatUnknown;
        }
    }
}
