// The ValriDex Thrift service, in the shape of the Thrift C# generator's output: the calls a phone
// makes (Iface) and the Processor that reads one call, runs it on the handler and writes the reply.
// Arguments have field ids 1..n in parameter order. A result has "success" as field 0 and the four
// declared exceptions as fields 1..4: ValriDexException, AuthenticationException, FileReadError,
// ITunesTimeoutException.

using System;
using System.Collections.Generic;
using Thrift;
using Thrift.Protocol;

namespace ValriDex
{
    public partial class ValriDexServer
    {
        /// <summary>
        /// The contract a handler passed to Processor must implement. Each method maps to one
        /// processMap_ entry and one _Process method below. A method may throw any of the four
        /// declared exceptions; Reply then sends it back as a typed result field instead of a
        /// generic application error.
        /// </summary>
        public interface Iface
        {
            /// <summary>
            /// Takes no arguments, not even an Authentication, and its int goes back as the i32
            /// success field of the reply.
            /// </summary>
            int getRemoteVersion();
            ServerInfo getServerInfo();
            /// <summary>
            /// The byte[] returns are sent as a Thrift binary success field. When a handler returns
            /// null, no success field is written at all (see BinaryResult).
            /// </summary>
            byte[] getPlaylistNames(Authentication auth);
            byte[] getArtistNames(Authentication auth);
            byte[] getGenreNames(Authentication auth);
            /// <summary>
            /// The name arrives as argument field 2 and is passed on unchanged. If the client
            /// leaves field 2 out, or sends it with a non-string type, the handler receives null.
            /// </summary>
            byte[] getPlaylistFiles(Authentication auth, string playlistName);
            byte[] getArtistFiles(Authentication auth, string artistName);
            byte[] getGenreFiles(Authentication auth, string genreName);
            /// <summary>
            /// startByte and length arrive as i32 fields 3 and 4. A field the client leaves out
            /// reaches the handler as 0, so a missing startByte reads from the start.
            /// </summary>
            byte[] getFileData(Authentication auth, string file, int startByte, int length);
            /// <summary>
            /// Arguments arrive as fields 2..6, with data and hash as binary. The bool result is
            /// always written when no exception is set, so a false return reaches the client as
            /// false rather than as an absent field.
            /// </summary>
            bool uploadFileData(Authentication auth, string file, int startByte, int totallength, byte[] data, byte[] hash);
            /// <summary>
            /// A void call replies with an empty result struct when it finishes without throwing.
            /// </summary>
            void updatesongcounts(Authentication auth, List<UpdatePlayCount> newplaycounts);
            AlbumArtData getAlbumArt(Authentication auth, AlbumArtRequest albumArtReq);
            void setUploadPlaylists(Authentication auth, SetUploadPlaylistRequest uploadPlaylistRequest);
        }

        /// <summary>
        /// Serves one incoming call per Process invocation. The method name in the message header
        /// picks a ProcessFunction. That function reads the call's argument struct, ends the input
        /// message, runs the handler through Reply and writes a reply that carries the request's
        /// sequence id.
        /// </summary>
        public class Processor : TProcessor
        {
            /// <summary>
            /// Every handler gets the request's sequence id, so that its reply or error message can
            /// be matched to the call by the client.
            /// </summary>
            private delegate void ProcessFunction(int seqid, TProtocol iprot, TProtocol oprot);

            private readonly Iface iface_;
            /// <summary>
            /// Filled once in the constructor and only read afterwards. The keys are the exact wire
            /// method names, so renaming a key breaks every client that calls that name.
            /// </summary>
            private readonly Dictionary<string, ProcessFunction> processMap_ = new Dictionary<string, ProcessFunction>();

            /// <summary>
            /// Registers every Iface method. A method added to Iface needs both a _Process method
            /// and an entry here; without the entry, calls to it get the UnknownMethod reply.
            /// </summary>
            public Processor(Iface iface)
            {
                iface_ = iface;
                processMap_["getRemoteVersion"] = getRemoteVersion_Process;
                processMap_["getServerInfo"] = getServerInfo_Process;
                processMap_["getPlaylistNames"] = getPlaylistNames_Process;
                processMap_["getArtistNames"] = getArtistNames_Process;
                processMap_["getGenreNames"] = getGenreNames_Process;
                processMap_["getPlaylistFiles"] = getPlaylistFiles_Process;
                processMap_["getArtistFiles"] = getArtistFiles_Process;
                processMap_["getGenreFiles"] = getGenreFiles_Process;
                processMap_["getFileData"] = getFileData_Process;
                processMap_["uploadFileData"] = uploadFileData_Process;
                processMap_["updatesongcounts"] = updatesongcounts_Process;
                processMap_["getAlbumArt"] = getAlbumArt_Process;
                processMap_["setUploadPlaylists"] = setUploadPlaylists_Process;
            }

            /// <summary>
            /// Returns true in every case, unknown names included, so a serving loop that stops on
            /// false keeps reading further calls from the connection.
            /// </summary>
            public bool Process(TProtocol iprot, TProtocol oprot)
            {
                TMessage msg = iprot.ReadMessageBegin();
                ProcessFunction fn;
                // The lookup is an exact, case-sensitive match, so "GetServerInfo" does not find
                // "getServerInfo".
                if (!processMap_.TryGetValue(msg.Name, out fn))
                {
                    // The unread argument struct must be consumed before replying. Otherwise the
                    // next message on the connection would be parsed starting in the middle of
                    // these bytes.
                    TProtocolUtil.Skip(iprot, TType.Struct);
                    iprot.ReadMessageEnd();
                    // The error reply reuses the request's name and sequence id, and its text
                    // quotes the unknown name.
                    WriteException(oprot, msg, new TApplicationException(
                        TApplicationException.ExceptionType.UnknownMethod, "Invalid method name: '" + msg.Name + "'"));
                    return true;
                }
                // Reading the arguments and calling ReadMessageEnd are left to the chosen
                // function, not done here.
                fn(msg.SeqID, iprot, oprot);
                return true;
            }

            private void getRemoteVersion_Process(int seqid, TProtocol iprot, TProtocol oprot)
            {
                // The empty struct is read even though no fields are expected. This skips any
                // fields a client sends anyway and keeps the stream aligned.
                NoArgs args = new NoArgs();
                args.Read(iprot);
                // This must come after the argument read and before any reply is written; every
                // _Process method keeps the same order.
                iprot.ReadMessageEnd();
                I32Result result = new I32Result();
                // The lambda stores into result, and Reply then writes it. If the handler throws,
                // Success keeps its default and is not written, because an exception field takes
                // its place.
                Reply("getRemoteVersion", seqid, oprot, result,
                    () => result.Success = iface_.getRemoteVersion());
            }

            private void getServerInfo_Process(int seqid, TProtocol iprot, TProtocol oprot)
            {
                NoArgs args = new NoArgs();
                args.Read(iprot);
                iprot.ReadMessageEnd();
                // A null ServerInfo from the handler produces a reply whose result struct has no
                // fields.
                StructResult<ServerInfo> result = new StructResult<ServerInfo>();
                Reply("getServerInfo", seqid, oprot, result,
                    () => result.Success = iface_.getServerInfo());
            }

            private void getPlaylistNames_Process(int seqid, TProtocol iprot, TProtocol oprot)
            {
                // Auth stays null when the client sends no field 1. The handler receives it
                // exactly as read; this code checks no password itself.
                AuthArgs args = new AuthArgs();
                args.Read(iprot);
                iprot.ReadMessageEnd();
                // BinaryResult leaves out the success field when the handler returns null, as it
                // does for every byte[] call below.
                BinaryResult result = new BinaryResult();
                Reply("getPlaylistNames", seqid, oprot, result,
                    () => result.Success = iface_.getPlaylistNames(args.Auth));
            }

            private void getArtistNames_Process(int seqid, TProtocol iprot, TProtocol oprot)
            {
                AuthArgs args = new AuthArgs();
                args.Read(iprot);
                iprot.ReadMessageEnd();
                BinaryResult result = new BinaryResult();
                Reply("getArtistNames", seqid, oprot, result,
                    () => result.Success = iface_.getArtistNames(args.Auth));
            }

            private void getGenreNames_Process(int seqid, TProtocol iprot, TProtocol oprot)
            {
                AuthArgs args = new AuthArgs();
                args.Read(iprot);
                iprot.ReadMessageEnd();
                BinaryResult result = new BinaryResult();
                Reply("getGenreNames", seqid, oprot, result,
                    () => result.Success = iface_.getGenreNames(args.Auth));
            }

            private void getPlaylistFiles_Process(int seqid, TProtocol iprot, TProtocol oprot)
            {
                // AuthNameArgs takes field 1 as the Authentication and field 2 as the name string.
                // The artist and genre file calls below read the same shape.
                AuthNameArgs args = new AuthNameArgs();
                args.Read(iprot);
                iprot.ReadMessageEnd();
                BinaryResult result = new BinaryResult();
                Reply("getPlaylistFiles", seqid, oprot, result,
                    () => result.Success = iface_.getPlaylistFiles(args.Auth, args.Name));
            }

            private void getArtistFiles_Process(int seqid, TProtocol iprot, TProtocol oprot)
            {
                AuthNameArgs args = new AuthNameArgs();
                args.Read(iprot);
                iprot.ReadMessageEnd();
                BinaryResult result = new BinaryResult();
                Reply("getArtistFiles", seqid, oprot, result,
                    () => result.Success = iface_.getArtistFiles(args.Auth, args.Name));
            }

            private void getGenreFiles_Process(int seqid, TProtocol iprot, TProtocol oprot)
            {
                AuthNameArgs args = new AuthNameArgs();
                args.Read(iprot);
                iprot.ReadMessageEnd();
                BinaryResult result = new BinaryResult();
                Reply("getGenreFiles", seqid, oprot, result,
                    () => result.Success = iface_.getGenreFiles(args.Auth, args.Name));
            }

            private void getFileData_Process(int seqid, TProtocol iprot, TProtocol oprot)
            {
                // Field ids are 1 auth, 2 file, 3 startByte and 4 length. Any of them can be
                // missing and then keeps its default.
                getFileData_args args = new getFileData_args();
                args.Read(iprot);
                iprot.ReadMessageEnd();
                BinaryResult result = new BinaryResult();
                Reply("getFileData", seqid, oprot, result,
                    () => result.Success = iface_.getFileData(args.Auth, args.File, args.StartByte, args.Length));
            }

            private void uploadFileData_Process(int seqid, TProtocol iprot, TProtocol oprot)
            {
                // Field ids are 1 auth, 2 file, 3 startByte, 4 totallength, 5 data and 6 hash.
                // data and hash are binary, which shares Thrift's string type tag.
                uploadFileData_args args = new uploadFileData_args();
                args.Read(iprot);
                iprot.ReadMessageEnd();
                BoolResult result = new BoolResult();
                Reply("uploadFileData", seqid, oprot, result,
                    () => result.Success = iface_.uploadFileData(args.Auth, args.File, args.StartByte, args.Totallength, args.Data, args.Hash));
            }

            private void updatesongcounts_Process(int seqid, TProtocol iprot, TProtocol oprot)
            {
                // Newplaycounts is null when field 2 is absent. It is an empty list when field 2
                // is a list whose elements are not structs.
                updatesongcounts_args args = new updatesongcounts_args();
                args.Read(iprot);
                iprot.ReadMessageEnd();
                // VoidResult writes no success field. The reply to a void call that worked is
                // therefore just the result struct with its stop field.
                VoidResult result = new VoidResult();
                Reply("updatesongcounts", seqid, oprot, result,
                    () => iface_.updatesongcounts(args.Auth, args.Newplaycounts));
            }

            private void getAlbumArt_Process(int seqid, TProtocol iprot, TProtocol oprot)
            {
                getAlbumArt_args args = new getAlbumArt_args();
                args.Read(iprot);
                iprot.ReadMessageEnd();
                // As with getServerInfo, a null AlbumArtData gives a reply without a success
                // field.
                StructResult<AlbumArtData> result = new StructResult<AlbumArtData>();
                Reply("getAlbumArt", seqid, oprot, result,
                    () => result.Success = iface_.getAlbumArt(args.Auth, args.AlbumArtReq));
            }

            private void setUploadPlaylists_Process(int seqid, TProtocol iprot, TProtocol oprot)
            {
                // Field 2 is read as a nested SetUploadPlaylistRequest struct, and a struct field
                // of another type is skipped.
                setUploadPlaylists_args args = new setUploadPlaylists_args();
                args.Read(iprot);
                iprot.ReadMessageEnd();
                VoidResult result = new VoidResult();
                Reply("setUploadPlaylists", seqid, oprot, result,
                    () => iface_.setUploadPlaylists(args.Auth, args.UploadPlaylistRequest));
            }

            /// <summary>
            /// Runs one call and writes its reply: the result, or whichever of the four declared
            /// exceptions the handler threw. Any other exception goes back as an InternalError
            /// application exception, so the connection stays usable.
            /// </summary>
            private static void Reply(string name, int seqid, TProtocol oprot, VoidResult result, Action call)
            {
                // The handler runs only after the arguments and message end have been read. A
                // handler exception therefore never leaves unread request bytes on the input.
                try
                {
                    call();
                }
                catch (ValriDexException e)
                {
                    // Each declared exception lands in its own result field. Only one can be set,
                    // because the first matching catch ends the try. The four types are siblings
                    // under ServiceException, so their catch order does not matter, but catch
                    // (Exception) must stay last.
                    result.E = e;
                }
                catch (AuthenticationException ae)
                {
                    result.Ae = ae;
                }
                catch (FileReadError fe)
                {
                    result.Fe = fe;
                }
                catch (ITunesTimeoutException te)
                {
                    result.Te = te;
                }
                catch (Exception ex)
                {
                    // Any undeclared exception becomes an InternalError application exception, and
                    // no result struct is written. For example, an IOException thrown inside
                    // getFileData is sent as "Internal error processing getFileData: " followed by
                    // its message.
                    WriteException(oprot, new TMessage(name, TMessageType.Exception, seqid), new TApplicationException(
                        TApplicationException.ExceptionType.InternalError, "Internal error processing " + name + ": " + ex.Message));
                    // Returning here skips the normal reply below, so the client sees exactly one
                    // message for this call.
                    return;
                }
                // Successful results and declared exceptions both travel as a Reply-type message.
                // A declared exception is carried inside the _result struct, not as an Exception
                // message.
                oprot.WriteMessageBegin(new TMessage(name, TMessageType.Reply, seqid));
                result.Write(oprot, name);
                oprot.WriteMessageEnd();
                // Flushing after each message pushes the whole reply to the transport before the
                // next call is read.
                oprot.Transport.Flush();
            }

            private static void WriteException(TProtocol oprot, TMessage call, TApplicationException x)
            {
                // Shared by the unknown-method and internal-error paths. The message type is
                // Exception, and the body is the application exception struct rather than a
                // _result struct.
                oprot.WriteMessageBegin(new TMessage(call.Name, TMessageType.Exception, call.SeqID));
                x.Write(oprot);
                oprot.WriteMessageEnd();
                oprot.Transport.Flush();
            }

            #region arguments

            /// <summary>The read loop of an args struct; a field ReadField does not take is skipped.</summary>
            private abstract class ArgsBase
            {
                /// <summary>
                /// Reads fields in whatever order they arrive until the stop marker. Fields that
                /// are never sent keep their defaults (null, 0, false). A field id sent twice
                /// overwrites the earlier value.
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
                        // ReadField returns false for an unknown id, and also for a known id with
                        // an unexpected type. Skipping then consumes that field's whole value,
                        // including nested structs and lists.
                        if (!ReadField(iprot, field))
                        {
                            TProtocolUtil.Skip(iprot, field.Type);
                        }
                        iprot.ReadFieldEnd();
                    }
                    iprot.ReadStructEnd();
                }

                /// <summary>
                /// Must return true only when it consumed the field's value, and must leave the
                /// value unread when it returns false, so that Read can skip it.
                /// </summary>
                protected abstract bool ReadField(TProtocol iprot, TField field);

                /// <summary>
                /// Creates and fills one nested struct from the stream. T needs a parameterless
                /// constructor, which every struct in ValriDexTypes has.
                /// </summary>
                protected static T ReadStruct<T>(TProtocol iprot) where T : TBase, new()
                {
                    T value = new T();
                    value.Read(iprot);
                    return value;
                }
            }

            /// <summary>getRemoteVersion_args, getServerInfo_args</summary>
            private class NoArgs : ArgsBase
            {
                /// <summary>
                /// No field is taken here, so every field a client sends is skipped.
                /// </summary>
                protected override bool ReadField(TProtocol iprot, TField field)
                {
                    return false;
                }
            }

            /// <summary>getPlaylistNames_args, getArtistNames_args, getGenreNames_args; the base of the others</summary>
            private class AuthArgs : ArgsBase
            {
                public Authentication Auth;

                protected override bool ReadField(TProtocol iprot, TField field)
                {
                    switch (field.ID)
                    {
                        // Id 1 with a type other than struct falls through to default and is
                        // skipped, which leaves Auth null.
                        case 1 when field.Type == TType.Struct:
                            Auth = ReadStruct<Authentication>(iprot);
                            return true;
                        default:
                            return false;
                    }
                }
            }

            /// <summary>getPlaylistFiles_args, getArtistFiles_args, getGenreFiles_args</summary>
            private class AuthNameArgs : AuthArgs
            {
                public string Name;

                /// <summary>
                /// Tries its own ids first and then hands the field to AuthArgs, which takes id 1.
                /// Every subclass below uses this chain to get Auth.
                /// </summary>
                protected override bool ReadField(TProtocol iprot, TField field)
                {
                    switch (field.ID)
                    {
                        case 2 when field.Type == TType.String:
                            Name = iprot.ReadString();
                            return true;
                        default:
                            return base.ReadField(iprot, field);
                    }
                }
            }

            private class getFileData_args : AuthArgs
            {
                public string File;
                public int StartByte;
                public int Length;

                /// <summary>
                /// If a client sends fields 1, 2 and 4 with length 1024 but no field 3, the handler
                /// gets StartByte 0 and Length 1024.
                /// </summary>
                protected override bool ReadField(TProtocol iprot, TField field)
                {
                    switch (field.ID)
                    {
                        case 2 when field.Type == TType.String:
                            File = iprot.ReadString();
                            return true;
                        case 3 when field.Type == TType.I32:
                            StartByte = iprot.ReadI32();
                            return true;
                        // An i32 sent as i64 would fail the guard, be skipped, and leave Length at
                        // 0.
                        case 4 when field.Type == TType.I32:
                            Length = iprot.ReadI32();
                            return true;
                        default:
                            return base.ReadField(iprot, field);
                    }
                }
            }

            private class uploadFileData_args : AuthArgs
            {
                public string File;
                public int StartByte;
                public int Totallength;
                public byte[] Data;
                public byte[] Hash;

                /// <summary>
                /// Ids 2..6 are handled here, and anything else goes to AuthArgs for id 1 or is
                /// skipped.
                /// </summary>
                protected override bool ReadField(TProtocol iprot, TField field)
                {
                    switch (field.ID)
                    {
                        case 2 when field.Type == TType.String:
                            File = iprot.ReadString();
                            return true;
                        case 3 when field.Type == TType.I32:
                            StartByte = iprot.ReadI32();
                            return true;
                        case 4 when field.Type == TType.I32:
                            Totallength = iprot.ReadI32();
                            return true;
                        case 5 when field.Type == TType.String:
                            // ReadBinary is used rather than ReadString, so the payload stays raw
                            // bytes without text decoding; the wire type tag is the same.
                            Data = iprot.ReadBinary();
                            return true;
                        case 6 when field.Type == TType.String:
                            Hash = iprot.ReadBinary();
                            return true;
                        default:
                            return base.ReadField(iprot, field);
                    }
                }
            }

            private class updatesongcounts_args : AuthArgs
            {
                public List<UpdatePlayCount> Newplaycounts;

                protected override bool ReadField(TProtocol iprot, TField field)
                {
                    switch (field.ID)
                    {
                        case 2 when field.Type == TType.List:
                            // Each list element is read as an UpdatePlayCount struct through
                            // ThriftLists.ReadStructs.
                            Newplaycounts = ThriftLists.ReadStructs<UpdatePlayCount>(iprot);
                            return true;
                        default:
                            return base.ReadField(iprot, field);
                    }
                }
            }

            private class getAlbumArt_args : AuthArgs
            {
                public AlbumArtRequest AlbumArtReq;

                protected override bool ReadField(TProtocol iprot, TField field)
                {
                    switch (field.ID)
                    {
                        case 2 when field.Type == TType.Struct:
                            // The request struct is read whole through ReadStruct; its own Read
                            // skips any unknown inner fields.
                            AlbumArtReq = ReadStruct<AlbumArtRequest>(iprot);
                            return true;
                        default:
                            return base.ReadField(iprot, field);
                    }
                }
            }

            private class setUploadPlaylists_args : AuthArgs
            {
                public SetUploadPlaylistRequest UploadPlaylistRequest;

                protected override bool ReadField(TProtocol iprot, TField field)
                {
                    switch (field.ID)
                    {
                        case 2 when field.Type == TType.Struct:
                            // The nested playlist list is read inside
                            // SetUploadPlaylistRequest.Read.
                            UploadPlaylistRequest = ReadStruct<SetUploadPlaylistRequest>(iprot);
                            return true;
                        default:
                            return base.ReadField(iprot, field);
                    }
                }
            }

            #endregion

            #region results

            /// <summary>
            /// The result of a void call, and the base of the others: either one of the declared
            /// exceptions (fields 1..4) or, when none is set, the success field 0 if there is one.
            /// </summary>
            private class VoidResult
            {
                /// <summary>
                /// At most one of these four is set, by the matching catch in Reply.
                /// </summary>
                public ValriDexException E;
                public AuthenticationException Ae;
                public FileReadError Fe;
                public ITunesTimeoutException Te;

                /// <summary>
                /// Writes at most one exception field, checked in id order 1 to 4. The success
                /// field is written only when none is set. The stop field closes the struct in
                /// every case.
                /// </summary>
                public void Write(TProtocol oprot, string name)
                {
                    // The struct name is built from the call name, e.g. "getFileData_result".
                    oprot.WriteStructBegin(new TStruct(name + "_result"));
                    if (E != null)
                    {
                        WriteStruct(oprot, "e", 1, E);
                    }
                    else if (Ae != null)
                    {
                        WriteStruct(oprot, "ae", 2, Ae);
                    }
                    else if (Fe != null)
                    {
                        WriteStruct(oprot, "fe", 3, Fe);
                    }
                    else if (Te != null)
                    {
                        WriteStruct(oprot, "te", 4, Te);
                    }
                    else
                    {
                        // For VoidResult itself this writes nothing, so a successful void call
                        // sends an empty struct.
                        WriteSuccess(oprot);
                    }
                    oprot.WriteFieldStop();
                    oprot.WriteStructEnd();
                }

                /// <summary>
                /// Each typed result overrides this to write its field 0.
                /// </summary>
                protected virtual void WriteSuccess(TProtocol oprot)
                {
                }

                /// <summary>
                /// Shared by the four exception fields and by the struct-typed success field of
                /// StructResult.
                /// </summary>
                protected static void WriteStruct(TProtocol oprot, string name, short id, TBase value)
                {
                    oprot.WriteFieldBegin(new TField(name, TType.Struct, id));
                    value.Write(oprot);
                    oprot.WriteFieldEnd();
                }
            }

            private class I32Result : VoidResult
            {
                /// <summary>
                /// A value-type success is always written when no exception is set, so a handler's
                /// 0 is sent as an explicit 0.
                /// </summary>
                public int Success;

                protected override void WriteSuccess(TProtocol oprot)
                {
                    oprot.WriteFieldBegin(new TField("success", TType.I32, 0));
                    oprot.WriteI32(Success);
                    oprot.WriteFieldEnd();
                }
            }

            private class BoolResult : VoidResult
            {
                /// <summary>
                /// As with I32Result, false is written explicitly whenever no exception is set.
                /// </summary>
                public bool Success;

                protected override void WriteSuccess(TProtocol oprot)
                {
                    oprot.WriteFieldBegin(new TField("success", TType.Bool, 0));
                    oprot.WriteBool(Success);
                    oprot.WriteFieldEnd();
                }
            }

            private class BinaryResult : VoidResult
            {
                public byte[] Success;

                protected override void WriteSuccess(TProtocol oprot)
                {
                    // A null array writes no field at all, which differs from a zero-length array
                    // written as an empty binary.
                    if (Success != null)
                    {
                        oprot.WriteFieldBegin(new TField("success", TType.String, 0));
                        oprot.WriteBinary(Success);
                        oprot.WriteFieldEnd();
                    }
                }
            }

            /// <summary>
            /// In this processor T is ServerInfo or AlbumArtData.
            /// </summary>
            private class StructResult<T> : VoidResult where T : TBase
            {
                public T Success;

                protected override void WriteSuccess(TProtocol oprot)
                {
                    // A null struct is left out, just as a null array is in BinaryResult.
                    if (Success != null)
                    {
                        WriteStruct(oprot, "success", 0, Success);
                    }
                }
            }

            #endregion
        }
    }
}
