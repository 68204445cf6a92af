// The structs and exceptions of the ValriDex Thrift service, in the shape of the Thrift C#
// generator's output. Field ids are 1..n in the order the fields are declared here; a field that
// is unknown, or arrives with another type than expected, is skipped when reading. Reference
// fields are written only when they are not null; value fields are always written.

using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace ValriDex
{
    /// <summary>
    /// Carries the password a phone sends as argument field 1 of every call except getRemoteVersion
    /// and getServerInfo.
    /// </summary>
    public class Authentication : TBase
    {
        /// <summary>
        /// Null when the client sends no field 1, or sends it with a non-string type.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Each struct in this file uses the same loop. Fields are matched by id and wire type, in
        /// any order, until the stop marker. A field not matched is skipped whole, so the stream
        /// stays aligned for the fields after it.
        /// </summary>
        public void Read(TProtocol iprot)
        {
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    break;
                }
                switch (field.ID)
                {
                    // The when-guard makes a type mismatch fall to the default branch instead of
                    // decoding a string from bytes of another type.
                    case 1 when field.Type == TType.String:
                        Password = iprot.ReadString();
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
        }

        /// <summary>
        /// Writes the password only when it is set; an Authentication with a null Password goes out
        /// as an empty struct.
        /// </summary>
        public void Write(TProtocol oprot)
        {
            oprot.WriteStructBegin(new TStruct("Authentication"));
            if (Password != null)
            {
                oprot.WriteFieldBegin(new TField("password", TType.String, 1));
                oprot.WriteString(Password);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }

    /// <summary>
    /// A list of playlist names in field 1. ArtistData and GenreData below use the same one-list
    /// layout under other names.
    /// </summary>
    public class PlaylistData : TBase
    {
        public List<string> Playlist { get; set; }

        public void Read(TProtocol iprot)
        {
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    break;
                }
                switch (field.ID)
                {
                    case 1 when field.Type == TType.List:
                        // An empty list on the wire gives an empty List, not null. Playlist is
                        // null only when field 1 is absent or not a list.
                        Playlist = ThriftLists.ReadStrings(iprot);
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
        }

        public void Write(TProtocol oprot)
        {
            oprot.WriteStructBegin(new TStruct("PlaylistData"));
            // Null and empty differ on the wire: null writes no field, while an empty list writes
            // field 1 with zero elements.
            if (Playlist != null)
            {
                oprot.WriteFieldBegin(new TField("playlist", TType.List, 1));
                ThriftLists.WriteStrings(oprot, Playlist);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }

    /// <summary>
    /// Artist names in list field 1, read and written exactly as PlaylistData does.
    /// </summary>
    public class ArtistData : TBase
    {
        public List<string> Artist { get; set; }

        public void Read(TProtocol iprot)
        {
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    break;
                }
                switch (field.ID)
                {
                    case 1 when field.Type == TType.List:
                        // A list whose elements are not strings yields an empty Artist list,
                        // because ReadStrings skips each element.
                        Artist = ThriftLists.ReadStrings(iprot);
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
        }

        public void Write(TProtocol oprot)
        {
            oprot.WriteStructBegin(new TStruct("ArtistData"));
            // Artist is left out when null and written as a string list otherwise.
            if (Artist != null)
            {
                oprot.WriteFieldBegin(new TField("artist", TType.List, 1));
                ThriftLists.WriteStrings(oprot, Artist);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }

    /// <summary>
    /// Genre names in list field 1, with the same read and write rules as PlaylistData.
    /// </summary>
    public class GenreData : TBase
    {
        public List<string> Genre { get; set; }

        public void Read(TProtocol iprot)
        {
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    break;
                }
                switch (field.ID)
                {
                    case 1 when field.Type == TType.List:
                        // As with the other name lists, an absent field leaves Genre null.
                        Genre = ThriftLists.ReadStrings(iprot);
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
        }

        public void Write(TProtocol oprot)
        {
            oprot.WriteStructBegin(new TStruct("GenreData"));
            // Null leaves field 1 out, while an empty list writes it with zero elements.
            if (Genre != null)
            {
                oprot.WriteFieldBegin(new TField("genre", TType.List, 1));
                ThriftLists.WriteStrings(oprot, Genre);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }

    /// <summary>
    /// The metadata of one track sent to a phone. It is also the element type of the IiTunesHelper
    /// file lists and of the sync playlists below.
    /// </summary>
    public class PlaylistFileInfo : TBase
    {
        public string FileLocation { get; set; }
        /// <summary>
        /// An i64 on the wire, like SongDurationMs, while the counts and ids below are i32.
        /// </summary>
        public long FileLength { get; set; }
        public string Extension { get; set; }
        public string SongName { get; set; }
        public string Artist { get; set; }
        /// <summary>
        /// Sent on the wire under the field name "albumn".
        /// </summary>
        public string Albumn { get; set; }
        public string Albumartist { get; set; }
        public string Genre { get; set; }
        public int Trackorder { get; set; }
        public int Rating { get; set; }
        /// <summary>
        /// A missing field 11 reads as false, so a reader cannot tell "not sent" from "disabled".
        /// </summary>
        public bool Enabled { get; set; }
        public int Databaseid { get; set; }
        public int Trackid { get; set; }
        public string Persistentid { get; set; }
        public int Skipcount { get; set; }
        public int Playcount { get; set; }
        public string Lastplaydate { get; set; }
        public long SongDurationMs { get; set; }

        /// <summary>
        /// Matches 18 ids, each guarded by its expected type. For example, fileLength sent as an
        /// i32 instead of an i64 is skipped, and FileLength stays 0.
        /// </summary>
        public void Read(TProtocol iprot)
        {
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    break;
                }
                switch (field.ID)
                {
                    case 1 when field.Type == TType.String:
                        FileLocation = iprot.ReadString();
                        break;
                    // Ids 2 and 18 are the only i64 fields in this struct.
                    case 2 when field.Type == TType.I64:
                        FileLength = iprot.ReadI64();
                        break;
                    case 3 when field.Type == TType.String:
                        Extension = iprot.ReadString();
                        break;
                    case 4 when field.Type == TType.String:
                        SongName = iprot.ReadString();
                        break;
                    case 5 when field.Type == TType.String:
                        Artist = iprot.ReadString();
                        break;
                    case 6 when field.Type == TType.String:
                        Albumn = iprot.ReadString();
                        break;
                    case 7 when field.Type == TType.String:
                        Albumartist = iprot.ReadString();
                        break;
                    case 8 when field.Type == TType.String:
                        Genre = iprot.ReadString();
                        break;
                    case 9 when field.Type == TType.I32:
                        Trackorder = iprot.ReadI32();
                        break;
                    case 10 when field.Type == TType.I32:
                        Rating = iprot.ReadI32();
                        break;
                    // Id 11 is the only bool field and is read only when the wire type is Bool.
                    case 11 when field.Type == TType.Bool:
                        Enabled = iprot.ReadBool();
                        break;
                    case 12 when field.Type == TType.I32:
                        Databaseid = iprot.ReadI32();
                        break;
                    case 13 when field.Type == TType.I32:
                        Trackid = iprot.ReadI32();
                        break;
                    // Persistentid is a string field, unlike the i32 Trackid and Databaseid ids
                    // before it.
                    case 14 when field.Type == TType.String:
                        Persistentid = iprot.ReadString();
                        break;
                    case 15 when field.Type == TType.I32:
                        Skipcount = iprot.ReadI32();
                        break;
                    case 16 when field.Type == TType.I32:
                        Playcount = iprot.ReadI32();
                        break;
                    case 17 when field.Type == TType.String:
                        Lastplaydate = iprot.ReadString();
                        break;
                    case 18 when field.Type == TType.I64:
                        SongDurationMs = iprot.ReadI64();
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
        }

        /// <summary>
        /// The seven string fields are written only when non-null. The eleven value fields are
        /// always written, so an unset count goes out as an explicit 0.
        /// </summary>
        public void Write(TProtocol oprot)
        {
            oprot.WriteStructBegin(new TStruct("PlaylistFileInfo"));
            if (FileLocation != null)
            {
                oprot.WriteFieldBegin(new TField("fileLocation", TType.String, 1));
                oprot.WriteString(FileLocation);
                oprot.WriteFieldEnd();
            }
            // FileLength has no null state and is written even when it was never set.
            oprot.WriteFieldBegin(new TField("fileLength", TType.I64, 2));
            oprot.WriteI64(FileLength);
            oprot.WriteFieldEnd();
            if (Extension != null)
            {
                oprot.WriteFieldBegin(new TField("extension", TType.String, 3));
                oprot.WriteString(Extension);
                oprot.WriteFieldEnd();
            }
            if (SongName != null)
            {
                oprot.WriteFieldBegin(new TField("songName", TType.String, 4));
                oprot.WriteString(SongName);
                oprot.WriteFieldEnd();
            }
            if (Artist != null)
            {
                oprot.WriteFieldBegin(new TField("artist", TType.String, 5));
                oprot.WriteString(Artist);
                oprot.WriteFieldEnd();
            }
            if (Albumn != null)
            {
                oprot.WriteFieldBegin(new TField("albumn", TType.String, 6));
                oprot.WriteString(Albumn);
                oprot.WriteFieldEnd();
            }
            if (Albumartist != null)
            {
                oprot.WriteFieldBegin(new TField("albumartist", TType.String, 7));
                oprot.WriteString(Albumartist);
                oprot.WriteFieldEnd();
            }
            if (Genre != null)
            {
                oprot.WriteFieldBegin(new TField("genre", TType.String, 8));
                oprot.WriteString(Genre);
                oprot.WriteFieldEnd();
            }
            // Trackorder, Rating, Enabled, Databaseid and Trackid follow one another as
            // always-written value fields, ids 9 to 13.
            oprot.WriteFieldBegin(new TField("trackorder", TType.I32, 9));
            oprot.WriteI32(Trackorder);
            oprot.WriteFieldEnd();
            oprot.WriteFieldBegin(new TField("rating", TType.I32, 10));
            oprot.WriteI32(Rating);
            oprot.WriteFieldEnd();
            oprot.WriteFieldBegin(new TField("enabled", TType.Bool, 11));
            oprot.WriteBool(Enabled);
            oprot.WriteFieldEnd();
            oprot.WriteFieldBegin(new TField("databaseid", TType.I32, 12));
            oprot.WriteI32(Databaseid);
            oprot.WriteFieldEnd();
            oprot.WriteFieldBegin(new TField("trackid", TType.I32, 13));
            oprot.WriteI32(Trackid);
            oprot.WriteFieldEnd();
            // Persistentid sits between the always-written ids and counts, and is skipped when
            // null.
            if (Persistentid != null)
            {
                oprot.WriteFieldBegin(new TField("persistentid", TType.String, 14));
                oprot.WriteString(Persistentid);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldBegin(new TField("skipcount", TType.I32, 15));
            oprot.WriteI32(Skipcount);
            oprot.WriteFieldEnd();
            oprot.WriteFieldBegin(new TField("playcount", TType.I32, 16));
            oprot.WriteI32(Playcount);
            oprot.WriteFieldEnd();
            // Lastplaydate is a plain string, passed through without date parsing here.
            if (Lastplaydate != null)
            {
                oprot.WriteFieldBegin(new TField("lastplaydate", TType.String, 17));
                oprot.WriteString(Lastplaydate);
                oprot.WriteFieldEnd();
            }
            // The last field, written last, just before the stop marker.
            oprot.WriteFieldBegin(new TField("songDurationMs", TType.I64, 18));
            oprot.WriteI64(SongDurationMs);
            oprot.WriteFieldEnd();
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }

    /// <summary>
    /// Wraps a list of PlaylistFileInfo in field 1.
    /// </summary>
    public class PlaylistFileInfoData : TBase
    {
        public List<PlaylistFileInfo> PlaylistData { get; set; }

        public void Read(TProtocol iprot)
        {
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    break;
                }
                switch (field.ID)
                {
                    case 1 when field.Type == TType.List:
                        // ReadStructs creates one PlaylistFileInfo per element and runs its Read,
                        // so unknown fields inside an element are skipped there.
                        PlaylistData = ThriftLists.ReadStructs<PlaylistFileInfo>(iprot);
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
        }

        public void Write(TProtocol oprot)
        {
            oprot.WriteStructBegin(new TStruct("PlaylistFileInfoData"));
            // A null PlaylistData sends an empty struct, and an empty list sends field 1 with no
            // elements.
            if (PlaylistData != null)
            {
                oprot.WriteFieldBegin(new TField("playlistData", TType.List, 1));
                ThriftLists.WriteStructs(oprot, PlaylistData);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }

    /// <summary>
    /// One track's new counts, rating and play date sent by a phone, both in the updatesongcounts
    /// call and inside WiredSyncInfo. Persistentid and Databaseid are two separate ways of naming
    /// the track.
    /// </summary>
    public class UpdatePlayCount : TBase
    {
        public string Persistentid { get; set; }
        public int Databaseid { get; set; }
        public int Newplaycount { get; set; }
        public int Newskipcount { get; set; }
        public string Newplaydate { get; set; }
        public int Newrating { get; set; }

        /// <summary>
        /// Matches ids 1 to 6 with the same type guards and skipping as the other structs.
        /// </summary>
        public void Read(TProtocol iprot)
        {
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    break;
                }
                switch (field.ID)
                {
                    case 1 when field.Type == TType.String:
                        Persistentid = iprot.ReadString();
                        break;
                    case 2 when field.Type == TType.I32:
                        Databaseid = iprot.ReadI32();
                        break;
                    case 3 when field.Type == TType.I32:
                        Newplaycount = iprot.ReadI32();
                        break;
                    case 4 when field.Type == TType.I32:
                        Newskipcount = iprot.ReadI32();
                        break;
                    case 5 when field.Type == TType.String:
                        Newplaydate = iprot.ReadString();
                        break;
                    case 6 when field.Type == TType.I32:
                        Newrating = iprot.ReadI32();
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
        }

        /// <summary>
        /// Persistentid and Newplaydate are written only when set. The four i32 fields are always
        /// written, so a Newrating of 0 is sent as 0.
        /// </summary>
        public void Write(TProtocol oprot)
        {
            oprot.WriteStructBegin(new TStruct("UpdatePlayCount"));
            if (Persistentid != null)
            {
                oprot.WriteFieldBegin(new TField("persistentid", TType.String, 1));
                oprot.WriteString(Persistentid);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldBegin(new TField("databaseid", TType.I32, 2));
            oprot.WriteI32(Databaseid);
            oprot.WriteFieldEnd();
            oprot.WriteFieldBegin(new TField("newplaycount", TType.I32, 3));
            oprot.WriteI32(Newplaycount);
            oprot.WriteFieldEnd();
            oprot.WriteFieldBegin(new TField("newskipcount", TType.I32, 4));
            oprot.WriteI32(Newskipcount);
            oprot.WriteFieldEnd();
            if (Newplaydate != null)
            {
                oprot.WriteFieldBegin(new TField("newplaydate", TType.String, 5));
                oprot.WriteString(Newplaydate);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldBegin(new TField("newrating", TType.I32, 6));
            oprot.WriteI32(Newrating);
            oprot.WriteFieldEnd();
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }

        /// <summary>
        /// Builds a one-line text form for logs. A null string shows as nothing, because
        /// StringBuilder.Append of a null string appends nothing. For example, the text is
        /// "UpdatePlayCount(Persistentid: ,Databaseid: 5,Newplaycount: 3,Newskipcount:
        /// 0,Newplaydate: ,Newrating: 0)".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("UpdatePlayCount(");
            sb.Append("Persistentid: ").Append(Persistentid);
            sb.Append(",Databaseid: ").Append(Databaseid);
            sb.Append(",Newplaycount: ").Append(Newplaycount);
            sb.Append(",Newskipcount: ").Append(Newskipcount);
            sb.Append(",Newplaydate: ").Append(Newplaydate);
            sb.Append(",Newrating: ").Append(Newrating);
            sb.Append(")");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Names the track whose artwork getAlbumArt returns. Databaseid is field 1 and Persistentid
    /// field 2, the reverse of their order in UpdatePlayCount.
    /// </summary>
    public class AlbumArtRequest : TBase
    {
        public int Databaseid { get; set; }
        public string Persistentid { get; set; }

        public void Read(TProtocol iprot)
        {
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    break;
                }
                switch (field.ID)
                {
                    // A Databaseid that is not sent stays 0.
                    case 1 when field.Type == TType.I32:
                        Databaseid = iprot.ReadI32();
                        break;
                    case 2 when field.Type == TType.String:
                        Persistentid = iprot.ReadString();
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
        }

        public void Write(TProtocol oprot)
        {
            // Databaseid is always written, and Persistentid only when it is set.
            oprot.WriteStructBegin(new TStruct("AlbumArtRequest"));
            oprot.WriteFieldBegin(new TField("databaseid", TType.I32, 1));
            oprot.WriteI32(Databaseid);
            oprot.WriteFieldEnd();
            if (Persistentid != null)
            {
                oprot.WriteFieldBegin(new TField("persistentid", TType.String, 2));
                oprot.WriteString(Persistentid);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }

        /// <summary>
        /// String concatenation turns a null Persistentid into an empty string, e.g.
        /// "AlbumArtRequest(Databaseid: 7,Persistentid: )".
        /// </summary>
        public override string ToString()
        {
            return "AlbumArtRequest(Databaseid: " + Databaseid + ",Persistentid: " + Persistentid + ")";
        }
    }

    /// <summary>
    /// Image bytes in binary field 1, returned as the success struct of getAlbumArt.
    /// </summary>
    public class AlbumArtData : TBase
    {
        public byte[] Data { get; set; }

        public void Read(TProtocol iprot)
        {
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    break;
                }
                switch (field.ID)
                {
                    case 1 when field.Type == TType.String:
                        // ReadBinary keeps the bytes raw; the field uses the string type tag as
                        // binary does.
                        Data = iprot.ReadBinary();
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
        }

        public void Write(TProtocol oprot)
        {
            oprot.WriteStructBegin(new TStruct("AlbumArtData"));
            // A null Data gives an empty struct, which differs from a zero-length array written as
            // an empty binary.
            if (Data != null)
            {
                oprot.WriteFieldBegin(new TField("data", TType.String, 1));
                oprot.WriteBinary(Data);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }

    /// <summary>
    /// The playlist names sent with setUploadPlaylists and nested as field 12 of WiredSyncInfo.
    /// </summary>
    public class SetUploadPlaylistRequest : TBase
    {
        public List<string> Playlists { get; set; }

        public void Read(TProtocol iprot)
        {
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    break;
                }
                switch (field.ID)
                {
                    case 1 when field.Type == TType.List:
                        // Null only when field 1 is absent or not a list; an empty wire list gives
                        // an empty List.
                        Playlists = ThriftLists.ReadStrings(iprot);
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
        }

        public void Write(TProtocol oprot)
        {
            oprot.WriteStructBegin(new TStruct("SetUploadPlaylistRequest"));
            if (Playlists != null)
            {
                oprot.WriteFieldBegin(new TField("playlists", TType.List, 1));
                ThriftLists.WriteStrings(oprot, Playlists);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }

    /// <summary>
    /// Three strings describing the server, returned by getServerInfo.
    /// </summary>
    public class ServerInfo : TBase
    {
        public string Os { get; set; }
        public string Version { get; set; }
        public string Libraryname { get; set; }

        public void Read(TProtocol iprot)
        {
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    break;
                }
                switch (field.ID)
                {
                    // Ids 1 to 3 are all strings, and a field sent with another type is skipped
                    // and left null.
                    case 1 when field.Type == TType.String:
                        Os = iprot.ReadString();
                        break;
                    case 2 when field.Type == TType.String:
                        Version = iprot.ReadString();
                        break;
                    case 3 when field.Type == TType.String:
                        Libraryname = iprot.ReadString();
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
        }

        public void Write(TProtocol oprot)
        {
            // Each of the three strings is written only when set, so a fresh ServerInfo goes out
            // as an empty struct.
            oprot.WriteStructBegin(new TStruct("ServerInfo"));
            if (Os != null)
            {
                oprot.WriteFieldBegin(new TField("os", TType.String, 1));
                oprot.WriteString(Os);
                oprot.WriteFieldEnd();
            }
            if (Version != null)
            {
                oprot.WriteFieldBegin(new TField("version", TType.String, 2));
                oprot.WriteString(Version);
                oprot.WriteFieldEnd();
            }
            if (Libraryname != null)
            {
                oprot.WriteFieldBegin(new TField("libraryname", TType.String, 3));
                oprot.WriteString(Libraryname);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }

    /// <summary>
    /// The settings of one sync: which playlists, artists and genres to include, a set of flags, a
    /// hash, play-count updates and an upload-playlist request.
    /// </summary>
    public class WiredSyncInfo : TBase
    {
        public List<string> Syncplaylists { get; set; }
        public List<string> Syncartists { get; set; }
        public List<string> Syncgenres { get; set; }
        /// <summary>
        /// IsLite and the other bools read as false when absent, and are always written.
        /// </summary>
        public bool IsLite { get; set; }
        public byte[] Hash { get; set; }
        public bool UpdatePlayCounts { get; set; }
        /// <summary>
        /// The same UpdatePlayCount elements the updatesongcounts call carries, here inside one
        /// struct.
        /// </summary>
        public List<UpdatePlayCount> Playcountinfo { get; set; }
        public bool DontDeleteOldFiles { get; set; }
        public bool CheckedFilesOnly { get; set; }
        public bool SyncAmazonMp3 { get; set; }
        public bool DeleteAmazonAfterTransfer { get; set; }
        public SetUploadPlaylistRequest Uploadplaylists { get; set; }

        /// <summary>
        /// Twelve fields with the same matching and skipping rules; ids 1 to 3 and 7 are lists, 5
        /// is binary and 12 is a nested struct.
        /// </summary>
        public void Read(TProtocol iprot)
        {
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    break;
                }
                switch (field.ID)
                {
                    case 1 when field.Type == TType.List:
                        Syncplaylists = ThriftLists.ReadStrings(iprot);
                        break;
                    case 2 when field.Type == TType.List:
                        Syncartists = ThriftLists.ReadStrings(iprot);
                        break;
                    case 3 when field.Type == TType.List:
                        Syncgenres = ThriftLists.ReadStrings(iprot);
                        break;
                    case 4 when field.Type == TType.Bool:
                        IsLite = iprot.ReadBool();
                        break;
                    case 5 when field.Type == TType.String:
                        // Hash is read as raw bytes, with no check of its length here.
                        Hash = iprot.ReadBinary();
                        break;
                    case 6 when field.Type == TType.Bool:
                        UpdatePlayCounts = iprot.ReadBool();
                        break;
                    case 7 when field.Type == TType.List:
                        Playcountinfo = ThriftLists.ReadStructs<UpdatePlayCount>(iprot);
                        break;
                    case 8 when field.Type == TType.Bool:
                        DontDeleteOldFiles = iprot.ReadBool();
                        break;
                    case 9 when field.Type == TType.Bool:
                        CheckedFilesOnly = iprot.ReadBool();
                        break;
                    case 10 when field.Type == TType.Bool:
                        SyncAmazonMp3 = iprot.ReadBool();
                        break;
                    case 11 when field.Type == TType.Bool:
                        DeleteAmazonAfterTransfer = iprot.ReadBool();
                        break;
                    // Field 12 is read in place into a new instance; if the field is sent twice,
                    // the later struct replaces the earlier one.
                    case 12 when field.Type == TType.Struct:
                        Uploadplaylists = new SetUploadPlaylistRequest();
                        Uploadplaylists.Read(iprot);
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
        }

        /// <summary>
        /// Lists, Hash and Uploadplaylists are written only when non-null, and the six bools
        /// always, in id order.
        /// </summary>
        public void Write(TProtocol oprot)
        {
            oprot.WriteStructBegin(new TStruct("WiredSyncInfo"));
            if (Syncplaylists != null)
            {
                oprot.WriteFieldBegin(new TField("syncplaylists", TType.List, 1));
                ThriftLists.WriteStrings(oprot, Syncplaylists);
                oprot.WriteFieldEnd();
            }
            if (Syncartists != null)
            {
                oprot.WriteFieldBegin(new TField("syncartists", TType.List, 2));
                ThriftLists.WriteStrings(oprot, Syncartists);
                oprot.WriteFieldEnd();
            }
            if (Syncgenres != null)
            {
                oprot.WriteFieldBegin(new TField("syncgenres", TType.List, 3));
                ThriftLists.WriteStrings(oprot, Syncgenres);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldBegin(new TField("isLite", TType.Bool, 4));
            oprot.WriteBool(IsLite);
            oprot.WriteFieldEnd();
            if (Hash != null)
            {
                oprot.WriteFieldBegin(new TField("hash", TType.String, 5));
                oprot.WriteBinary(Hash);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldBegin(new TField("updatePlayCounts", TType.Bool, 6));
            oprot.WriteBool(UpdatePlayCounts);
            oprot.WriteFieldEnd();
            if (Playcountinfo != null)
            {
                oprot.WriteFieldBegin(new TField("playcountinfo", TType.List, 7));
                ThriftLists.WriteStructs(oprot, Playcountinfo);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldBegin(new TField("dontDeleteOldFiles", TType.Bool, 8));
            oprot.WriteBool(DontDeleteOldFiles);
            oprot.WriteFieldEnd();
            oprot.WriteFieldBegin(new TField("checkedFilesOnly", TType.Bool, 9));
            oprot.WriteBool(CheckedFilesOnly);
            oprot.WriteFieldEnd();
            oprot.WriteFieldBegin(new TField("syncAmazonMp3", TType.Bool, 10));
            oprot.WriteBool(SyncAmazonMp3);
            oprot.WriteFieldEnd();
            oprot.WriteFieldBegin(new TField("deleteAmazonAfterTransfer", TType.Bool, 11));
            oprot.WriteBool(DeleteAmazonAfterTransfer);
            oprot.WriteFieldEnd();
            // The nested struct writes its own begin, fields and stop marker between this field's
            // begin and end.
            if (Uploadplaylists != null)
            {
                oprot.WriteFieldBegin(new TField("uploadplaylists", TType.Struct, 12));
                Uploadplaylists.Write(oprot);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }

    /// <summary>
    /// One named group of tracks: a name in field 1 and its PlaylistFileInfo list in field 2.
    /// </summary>
    public class WiredSyncCompletePlaylist : TBase
    {
        public string Name { get; set; }
        public List<PlaylistFileInfo> Syncfiles { get; set; }

        public void Read(TProtocol iprot)
        {
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    break;
                }
                switch (field.ID)
                {
                    case 1 when field.Type == TType.String:
                        Name = iprot.ReadString();
                        break;
                    case 2 when field.Type == TType.List:
                        // Each element is a full PlaylistFileInfo struct read through ReadStructs.
                        Syncfiles = ThriftLists.ReadStructs<PlaylistFileInfo>(iprot);
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
        }

        public void Write(TProtocol oprot)
        {
            oprot.WriteStructBegin(new TStruct("WiredSyncCompletePlaylist"));
            // Name and Syncfiles are each left out when null.
            if (Name != null)
            {
                oprot.WriteFieldBegin(new TField("name", TType.String, 1));
                oprot.WriteString(Name);
                oprot.WriteFieldEnd();
            }
            if (Syncfiles != null)
            {
                oprot.WriteFieldBegin(new TField("syncfiles", TType.List, 2));
                ThriftLists.WriteStructs(oprot, Syncfiles);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }

    /// <summary>
    /// The result of a sync: four name lists, three lists of WiredSyncCompletePlaylist and a
    /// last-sync-time string.
    /// </summary>
    public class WiredSyncComplete : TBase
    {
        public List<string> Amazonmp3files { get; set; }
        public List<string> Playlistnames { get; set; }
        public List<string> Artistnames { get; set; }
        public List<string> Genrenames { get; set; }
        /// <summary>
        /// Syncplaylists, Syncartists and Syncgenres share one element type, each element pairing a
        /// name with its track list.
        /// </summary>
        public List<WiredSyncCompletePlaylist> Syncplaylists { get; set; }
        public List<WiredSyncCompletePlaylist> Syncartists { get; set; }
        public List<WiredSyncCompletePlaylist> Syncgenres { get; set; }
        public string Lastsynctime { get; set; }

        /// <summary>
        /// Lists nest two levels here: each WiredSyncCompletePlaylist element reads its own
        /// PlaylistFileInfo list.
        /// </summary>
        public void Read(TProtocol iprot)
        {
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    break;
                }
                switch (field.ID)
                {
                    case 1 when field.Type == TType.List:
                        Amazonmp3files = ThriftLists.ReadStrings(iprot);
                        break;
                    case 2 when field.Type == TType.List:
                        Playlistnames = ThriftLists.ReadStrings(iprot);
                        break;
                    case 3 when field.Type == TType.List:
                        Artistnames = ThriftLists.ReadStrings(iprot);
                        break;
                    case 4 when field.Type == TType.List:
                        Genrenames = ThriftLists.ReadStrings(iprot);
                        break;
                    case 5 when field.Type == TType.List:
                        // ReadStructs reads each element with WiredSyncCompletePlaylist.Read,
                        // which in turn reads its tracks.
                        Syncplaylists = ThriftLists.ReadStructs<WiredSyncCompletePlaylist>(iprot);
                        break;
                    case 6 when field.Type == TType.List:
                        Syncartists = ThriftLists.ReadStructs<WiredSyncCompletePlaylist>(iprot);
                        break;
                    case 7 when field.Type == TType.List:
                        Syncgenres = ThriftLists.ReadStructs<WiredSyncCompletePlaylist>(iprot);
                        break;
                    case 8 when field.Type == TType.String:
                        // Lastsynctime is a plain string and is not parsed here.
                        Lastsynctime = iprot.ReadString();
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
        }

        /// <summary>
        /// Every field of this struct is a reference, so each is written only when non-null; a
        /// fresh instance writes only the stop marker.
        /// </summary>
        public void Write(TProtocol oprot)
        {
            oprot.WriteStructBegin(new TStruct("WiredSyncComplete"));
            if (Amazonmp3files != null)
            {
                oprot.WriteFieldBegin(new TField("amazonmp3files", TType.List, 1));
                ThriftLists.WriteStrings(oprot, Amazonmp3files);
                oprot.WriteFieldEnd();
            }
            if (Playlistnames != null)
            {
                oprot.WriteFieldBegin(new TField("playlistnames", TType.List, 2));
                ThriftLists.WriteStrings(oprot, Playlistnames);
                oprot.WriteFieldEnd();
            }
            if (Artistnames != null)
            {
                oprot.WriteFieldBegin(new TField("artistnames", TType.List, 3));
                ThriftLists.WriteStrings(oprot, Artistnames);
                oprot.WriteFieldEnd();
            }
            if (Genrenames != null)
            {
                oprot.WriteFieldBegin(new TField("genrenames", TType.List, 4));
                ThriftLists.WriteStrings(oprot, Genrenames);
                oprot.WriteFieldEnd();
            }
            if (Syncplaylists != null)
            {
                oprot.WriteFieldBegin(new TField("syncplaylists", TType.List, 5));
                ThriftLists.WriteStructs(oprot, Syncplaylists);
                oprot.WriteFieldEnd();
            }
            if (Syncartists != null)
            {
                oprot.WriteFieldBegin(new TField("syncartists", TType.List, 6));
                ThriftLists.WriteStructs(oprot, Syncartists);
                oprot.WriteFieldEnd();
            }
            if (Syncgenres != null)
            {
                oprot.WriteFieldBegin(new TField("syncgenres", TType.List, 7));
                ThriftLists.WriteStructs(oprot, Syncgenres);
                oprot.WriteFieldEnd();
            }
            if (Lastsynctime != null)
            {
                oprot.WriteFieldBegin(new TField("lastsynctime", TType.String, 8));
                oprot.WriteString(Lastsynctime);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }

    /// <summary>
    /// The common shape of the service's exceptions: one string field, Why (id 1), which is also
    /// the exception's Message.
    /// </summary>
    public abstract class ServiceException : TException, TBase
    {
        /// <summary>
        /// Null when the reply or thrower leaves field 1 unset.
        /// </summary>
        public string Why { get; set; }

        /// <summary>
        /// Falls back to base.Message when Why is null, so a ServiceException read without field 1
        /// still has a message.
        /// </summary>
        public override string Message
        {
            get { return Why ?? base.Message; }
        }

        /// <summary>
        /// Reads field 1 into Why and skips everything else, using the same loop as the structs
        /// above.
        /// </summary>
        public void Read(TProtocol iprot)
        {
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    break;
                }
                switch (field.ID)
                {
                    case 1 when field.Type == TType.String:
                        Why = iprot.ReadString();
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
        }

        public void Write(TProtocol oprot)
        {
            // The struct name is the runtime type name, e.g. "FileReadError", so one Write serves
            // all four subclasses.
            oprot.WriteStructBegin(new TStruct(GetType().Name));
            if (Why != null)
            {
                oprot.WriteFieldBegin(new TField("why", TType.String, 1));
                oprot.WriteString(Why);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }

    /// <summary>
    /// The subclasses add nothing. Which one is thrown decides only which result field id (1 to 4)
    /// Reply and VoidResult use.
    /// </summary>
    public class ValriDexException : ServiceException
    {
    }

    /// <summary>
    /// Its result field is id 3, named "fe".
    /// </summary>
    public class FileReadError : ServiceException
    {
    }

    /// <summary>
    /// Its result field is id 2, named "ae".
    /// </summary>
    public class AuthenticationException : ServiceException
    {
    }

    /// <summary>
    /// Its result field is id 4, named "te".
    /// </summary>
    public class ITunesTimeoutException : ServiceException
    {
    }

    /// <summary>List bodies shared by the structs above; a list of the wrong element type is skipped.</summary>
    internal static class ThriftLists
    {
        /// <summary>
        /// Always returns a list, never null; a list with zero elements gives an empty List.
        /// </summary>
        public static List<string> ReadStrings(TProtocol iprot)
        {
            List<string> result = new List<string>();
            TList list = iprot.ReadListBegin();
            // The loop runs list.Count times even when elements are skipped, so every element is
            // consumed. For example, a list of three i32 values gives an empty result and leaves
            // the stream just after the third value.
            for (int i = 0; i < list.Count; i++)
            {
                if (list.ElementType == TType.String)
                {
                    result.Add(iprot.ReadString());
                }
                else
                {
                    TProtocolUtil.Skip(iprot, list.ElementType);
                }
            }
            // Must come after all elements have been read or skipped, to close the list as the
            // protocol expects.
            iprot.ReadListEnd();
            return result;
        }

        /// <summary>
        /// Creates and reads one T per struct element. Elements of any other type are skipped, so
        /// the result can be shorter than the wire count.
        /// </summary>
        public static List<T> ReadStructs<T>(TProtocol iprot) where T : TBase, new()
        {
            List<T> result = new List<T>();
            TList list = iprot.ReadListBegin();
            for (int i = 0; i < list.Count; i++)
            {
                // The element type is fixed for the whole list, so either every element is read or
                // every one is skipped.
                if (list.ElementType == TType.Struct)
                {
                    T item = new T();
                    item.Read(iprot);
                    result.Add(item);
                }
                else
                {
                    TProtocolUtil.Skip(iprot, list.ElementType);
                }
            }
            iprot.ReadListEnd();
            return result;
        }

        /// <summary>
        /// Every caller checks the list for null first. The header count is items.Count, written
        /// before the elements, and the loop writes exactly that many.
        /// </summary>
        public static void WriteStrings(TProtocol oprot, List<string> items)
        {
            oprot.WriteListBegin(new TList(TType.String, items.Count));
            foreach (string item in items)
            {
                oprot.WriteString(item);
            }
            oprot.WriteListEnd();
        }

        /// <summary>
        /// Writes the list header with the struct element type, then each item's own Write in list
        /// order.
        /// </summary>
        public static void WriteStructs<T>(TProtocol oprot, List<T> items) where T : TBase
        {
            oprot.WriteListBegin(new TList(TType.Struct, items.Count));
            foreach (T item in items)
            {
                item.Write(oprot);
            }
            oprot.WriteListEnd();
        }
    }
}
