/*
 * Test client that builds Thrift binary-protocol calls by hand and decodes the replies, so tests
 * exercise the wire format a phone sends. Each constructor fixes an exchange function: one feeds
 * the request into the generated Processor around a handler and returns the buffered reply, and
 * the other writes it to a TCP connection on localhost and reads the reply from there. Call writes
 * the message and its argument fields, runs the exchange, and turns result field 0 into a value or
 * any other field into a thrown exception. The typed methods wrap Call, add the password struct as
 * field 1, and gunzip the list replies into their structs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using Thrift;
using Thrift.Protocol;
using Thrift.Transport;

namespace ValriDex.Tests
{
    /// <summary>
    /// Calls the server as the phone app does: a Thrift binary-protocol message through the
    /// Processor that the program builds around its ValriDexServerHandler, or over TCP.
    /// </summary>
    class Phone
    {
        /// <summary>
        /// Takes a request stream positioned at its start and returns a stream from which the reply
        /// can be read.
        /// </summary>
        private readonly Func<Stream, Stream> exchange;

        public Phone(ValriDexServerHandler handler)
        {
            // Each Process call handles one message: it reads the call from the request transport
            // and writes the whole reply into the memory stream.
            var processor = new ValriDexServer.Processor(handler);
            exchange = request =>
            {
                var response = new MemoryStream();
                processor.Process(new TBinaryProtocol(new TStreamTransport(request, null)),
                    new TBinaryProtocol(new TStreamTransport(null, response)));
                // Rewinds so that Call reads the reply from its first byte.
                response.Position = 0;
                return response;
            };
        }

        public Phone(int port)
        {
            exchange = request =>
            {
                // Opens a new connection for every call and returns its network stream, so the
                // reply is read off the socket.
                var client = new TcpClient("127.0.0.1", port);
                request.CopyTo(client.GetStream());
                return client.GetStream();
            };
        }

        public string Password { get; set; }

        /// <summary>
        /// A null Password leaves the auth struct out of the call entirely, which is how the
        /// password tests send a missing password.
        /// </summary>
        private Authentication Auth { get { return Password == null ? null : new Authentication { Password = Password }; } }

        public static Action<TProtocol> Field(short id, TType type, Action<TProtocol> write)
        {
            // Field names stay empty because the binary protocol puts only the type and ID on the
            // wire.
            return p => { p.WriteFieldBegin(new TField("", type, id)); write(p); p.WriteFieldEnd(); };
        }

        private Action<TProtocol> AuthField()
        {
            var auth = Auth;
            // Auth is evaluated here, so the Password at the moment a typed method builds its
            // arguments is what gets sent.
            return auth == null ? (p => { }) : Field(1, TType.Struct, auth.Write);
        }

        /// <summary>Sends one call and reads field 0 of its result, or throws what the reply holds.</summary>
        public T Call<T>(string method, Func<TProtocol, T> readSuccess, params Action<TProtocol>[] args)
        {
            var request = new MemoryStream();
            var op = new TBinaryProtocol(new TStreamTransport(null, request));
            // Every call uses sequence ID 1, and the reply's ID is not checked.
            op.WriteMessageBegin(new TMessage(method, TMessageType.Call, 1));
            // Each argument action writes its own field header and value inside the method_args
            // struct.
            op.WriteStructBegin(new TStruct(method + "_args"));
            foreach (var arg in args)
            {
                arg(op);
            }
            // The stop field marks the end of the argument struct for the server's reader.
            op.WriteFieldStop();
            op.WriteStructEnd();
            op.WriteMessageEnd();
            request.Position = 0;

            var ip = new TBinaryProtocol(new TStreamTransport(exchange(request), null));
            TMessage message = ip.ReadMessageBegin();
            // An Exception-type message carries a TApplicationException instead of a result
            // struct; the late-start upload test relies on this path.
            if (message.Type == TMessageType.Exception)
            {
                throw TApplicationException.Read(ip);
            }
            // Void methods send no field 0, so their result stays default(T) until the stop field
            // returns it.
            T result = default(T);
            ip.ReadStructBegin();
            while (true)
            {
                TField field = ip.ReadFieldBegin();
                if (field.Type == TType.Stop)
                {
                    return result;
                }
                if (field.ID == 0)
                {
                    result = readSuccess(ip);
                    continue;
                }
                // The declared exceptions come as fields 1 to 4 in this order, so field.ID - 1
                // indexes the array; a higher ID would throw IndexOutOfRangeException.
                var errors = new Func<TException>[] { () => new ValriDexException(), () => new AuthenticationException(), () => new FileReadError(), () => new ITunesTimeoutException() };
                TException error = errors[field.ID - 1]();
                // Read is invoked by reflection because the TException type offers no Read to
                // call; the generated type fills its own fields, such as Why.
                error.GetType().GetMethod("Read").Invoke(error, new object[] { ip });
                throw error;
            }
        }

        private static Action<TProtocol> Str(short id, string value) { return Field(id, TType.String, p => p.WriteString(value)); }
        private static Action<TProtocol> I32(short id, int value) { return Field(id, TType.I32, p => p.WriteI32(value)); }
        /// <summary>
        /// Binary data is sent as TType.String, the wire type Thrift uses for both strings and
        /// binary.
        /// </summary>
        private static Action<TProtocol> Bin(short id, byte[] value) { return Field(id, TType.String, p => p.WriteBinary(value)); }

        /// <summary>
        /// List replies arrive as gzip-compressed binary-protocol structs. This inflates the bytes
        /// fully into memory, reads them into the given empty struct, and returns that struct.
        /// </summary>
        public static T Unzip<T>(byte[] gzip, T data) where T : TBase
        {
            var ms = new MemoryStream();
            using (var unzip = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress))
            {
                unzip.CopyTo(ms);
            }
            ms.Position = 0;
            data.Read(new TBinaryProtocol(new TStreamTransport(ms, null)));
            return data;
        }

        public int GetRemoteVersion() { return Call("getRemoteVersion", p => p.ReadI32()); }
        public ServerInfo GetServerInfo() { return Call("getServerInfo", p => { var s = new ServerInfo(); s.Read(p); return s; }); }
        public List<string> GetPlaylistNames() { return Unzip(Call("getPlaylistNames", p => p.ReadBinary(), AuthField()), new PlaylistData()).Playlist; }
        public List<string> GetArtistNames() { return Unzip(Call("getArtistNames", p => p.ReadBinary(), AuthField()), new ArtistData()).Artist; }
        public List<string> GetGenreNames() { return Unzip(Call("getGenreNames", p => p.ReadBinary(), AuthField()), new GenreData()).Genre; }
        public List<PlaylistFileInfo> GetPlaylistFiles(string name) { return Files("getPlaylistFiles", name); }
        public List<PlaylistFileInfo> GetArtistFiles(string name) { return Files("getArtistFiles", name); }
        public List<PlaylistFileInfo> GetGenreFiles(string name) { return Files("getGenreFiles", name); }

        private List<PlaylistFileInfo> Files(string method, string name)
        {
            // The name follows the auth field as field 2.
            return Unzip(Call(method, p => p.ReadBinary(), AuthField(), Str(2, name)), new PlaylistFileInfoData()).PlaylistData;
        }

        public byte[] GetFileData(string file, int startByte, int length)
        {
            // The fields follow the server's argument IDs: 1 is auth, 2 the path, 3 the start byte
            // and 4 the length.
            return Call("getFileData", p => p.ReadBinary(), AuthField(), Str(2, file), I32(3, startByte), I32(4, length));
        }

        public bool UploadFileData(string file, int startByte, int totalLength, byte[] data, byte[] hash)
        {
            // totalLength is the size of the whole file, not of this chunk; the chunk tests show
            // true comes back only for the call that completes a file with a matching hash.
            return Call("uploadFileData", p => p.ReadBool(), AuthField(), Str(2, file), I32(3, startByte), I32(4, totalLength), Bin(5, data), Bin(6, hash));
        }

        public void UpdateSongCounts(List<UpdatePlayCount> counts)
        {
            // The lambda p => 0 reads nothing, because no field 0 comes back. The counts are
            // written as field 2, a list of structs with its element count first.
            Call("updatesongcounts", p => 0, AuthField(), Field(2, TType.List, p =>
            {
                p.WriteListBegin(new TList(TType.Struct, counts.Count));
                counts.ForEach(c => c.Write(p));
                p.WriteListEnd();
            }));
        }

        public byte[] GetAlbumArt(int databaseId, string persistentId)
        {
            var request = new AlbumArtRequest { Databaseid = databaseId, Persistentid = persistentId };
            // The reply struct is read whole, and only its Data bytes are returned.
            return Call("getAlbumArt", p => { var a = new AlbumArtData(); a.Read(p); return a; }, AuthField(), Field(2, TType.Struct, request.Write)).Data;
        }

        public void SetUploadPlaylists(params string[] playlists)
        {
            var request = new SetUploadPlaylistRequest { Playlists = new List<string>(playlists) };
            Call("setUploadPlaylists", p => 0, AuthField(), Field(2, TType.Struct, request.Write));
        }
    }
}
