// A small replacement for the old Apache Thrift C# runtime, written for this project (see README).
// It holds only what ValriDex calls: the base exception and the application exception that a
// processor sends back when a call cannot be answered normally.

using System;
using Thrift.Protocol;

namespace Thrift
{
    public class TException : Exception
    {
        public TException()
        {
        }

        public TException(string message)
            : base(message)
        {
        }

        public TException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// The error a server sends as a message of type Exception: field 1 is the message (string),
    /// field 2 the exception type (i32). The enum values are the ones on the wire.
    /// </summary>
    public class TApplicationException : TException
    {
        public enum ExceptionType
        {
            Unknown = 0,
            UnknownMethod = 1,
            InvalidMessageType = 2,
            WrongMethodName = 3,
            BadSequenceID = 4,
            MissingResult = 5,
            InternalError = 6,
            ProtocolError = 7
        }

        public ExceptionType Type { get; private set; }

        public TApplicationException()
        {
        }

        public TApplicationException(ExceptionType type)
        {
            Type = type;
        }

        public TApplicationException(ExceptionType type, string message)
            : base(message)
        {
            Type = type;
        }

        public static TApplicationException Read(TProtocol iprot)
        {
            string message = null;
            ExceptionType type = ExceptionType.Unknown;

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
                        message = iprot.ReadString();
                        break;
                    case 2 when field.Type == TType.I32:
                        type = (ExceptionType)iprot.ReadI32();
                        break;
                    default:
                        TProtocolUtil.Skip(iprot, field.Type);
                        break;
                }
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();

            return new TApplicationException(type, message);
        }

        public void Write(TProtocol oprot)
        {
            oprot.WriteStructBegin(new TStruct("TApplicationException"));
            if (!string.IsNullOrEmpty(Message))
            {
                oprot.WriteFieldBegin(new TField("message", TType.String, 1));
                oprot.WriteString(Message);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldBegin(new TField("type", TType.I32, 2));
            oprot.WriteI32((int)Type);
            oprot.WriteFieldEnd();
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }
}
