// A small replacement for the old Apache Thrift C# runtime, written for this project (see README).
// It holds the transports ValriDex uses: a transport over plain streams (files, memory) and the
// server socket that hands out one transport per accepted TCP client.

using System;
using System.IO;
using System.Net.Sockets;

namespace Thrift.Transport
{
    public class TTransportException : TException
    {
        public enum ExceptionType
        {
            Unknown = 0,
            NotOpen = 1,
            AlreadyOpen = 2,
            TimedOut = 3,
            EndOfFile = 4,
            Interrupted = 5
        }

        public ExceptionType Type { get; private set; }

        public TTransportException(ExceptionType type, string message)
            : base(message)
        {
            Type = type;
        }

        public TTransportException(ExceptionType type, string message, Exception inner)
            : base(message, inner)
        {
            Type = type;
        }
    }

    public abstract class TTransport
    {
        public abstract bool IsOpen { get; }

        public abstract void Open();

        public abstract void Close();

        /// <summary>Reads up to len bytes; returns 0 at the end of the input.</summary>
        public abstract int Read(byte[] buf, int off, int len);

        /// <summary>Reads exactly len bytes, or throws EndOfFile.</summary>
        public virtual int ReadAll(byte[] buf, int off, int len)
        {
            int got = 0;
            while (got < len)
            {
                int n = Read(buf, off + got, len - got);
                if (n <= 0)
                {
                    throw new TTransportException(TTransportException.ExceptionType.EndOfFile,
                        "Cannot read, remote side has closed");
                }
                got += n;
            }
            return got;
        }

        public abstract void Write(byte[] buf, int off, int len);

        public virtual void Flush()
        {
        }
    }

    /// <summary>
    /// A transport over an input and an output stream; either may be null when the transport is
    /// only read from or only written to. Failures of the streams come out as TTransportException.
    /// </summary>
    public class TStreamTransport : TTransport
    {
        protected Stream inputStream;
        protected Stream outputStream;

        public TStreamTransport(Stream inputStream, Stream outputStream)
        {
            this.inputStream = inputStream;
            this.outputStream = outputStream;
        }

        public Stream InputStream
        {
            get { return inputStream; }
        }

        public Stream OutputStream
        {
            get { return outputStream; }
        }

        public override bool IsOpen
        {
            get { return inputStream != null || outputStream != null; }
        }

        public override void Open()
        {
        }

        public override void Close()
        {
            Stream input = inputStream;
            Stream output = outputStream;
            inputStream = null;
            outputStream = null;
            try
            {
                if (output != null)
                {
                    output.Close();
                }
            }
            finally
            {
                if (input != null && input != output)
                {
                    input.Close();
                }
            }
        }

        public override int Read(byte[] buf, int off, int len)
        {
            Stream input = inputStream;
            if (input == null)
            {
                throw new TTransportException(TTransportException.ExceptionType.NotOpen,
                    "Cannot read from null inputstream");
            }
            try
            {
                return input.Read(buf, off, len);
            }
            catch (IOException e)
            {
                throw Failed("read", e);
            }
            catch (ObjectDisposedException e)
            {
                throw Failed("read", e);
            }
        }

        public override void Write(byte[] buf, int off, int len)
        {
            Stream output = outputStream;
            if (output == null)
            {
                throw new TTransportException(TTransportException.ExceptionType.NotOpen,
                    "Cannot write to null outputstream");
            }
            try
            {
                output.Write(buf, off, len);
            }
            catch (IOException e)
            {
                throw Failed("write", e);
            }
            catch (ObjectDisposedException e)
            {
                throw Failed("write", e);
            }
        }

        public override void Flush()
        {
            Stream output = outputStream;
            if (output == null)
            {
                throw new TTransportException(TTransportException.ExceptionType.NotOpen,
                    "Cannot flush null outputstream");
            }
            try
            {
                output.Flush();
            }
            catch (IOException e)
            {
                throw Failed("flush", e);
            }
            catch (ObjectDisposedException e)
            {
                throw Failed("flush", e);
            }
        }

        private static TTransportException Failed(string what, Exception e)
        {
            SocketException se = e.InnerException as SocketException;
            TTransportException.ExceptionType type =
                se != null && se.SocketErrorCode == SocketError.TimedOut
                    ? TTransportException.ExceptionType.TimedOut
                    : e is ObjectDisposedException
                        ? TTransportException.ExceptionType.NotOpen
                        : TTransportException.ExceptionType.Unknown;
            return new TTransportException(type, "Cannot " + what + ": " + e.Message, e);
        }
    }

    public abstract class TServerTransport
    {
        public abstract void Listen();

        /// <summary>Waits for the next client; throws TTransportException once closed.</summary>
        public abstract TTransport Accept();

        public abstract void Close();
    }

    /// <summary>
    /// Server transport over a TcpListener the caller made (and may already have started). Each
    /// accepted client gets the client timeout as its receive and send timeout.
    /// </summary>
    public class TServerSocket : TServerTransport
    {
        private readonly TcpListener listener;
        private readonly int clientTimeout;

        public TServerSocket(TcpListener listener, int clientTimeout)
        {
            this.listener = listener;
            this.clientTimeout = clientTimeout;
        }

        public override void Listen()
        {
            // a listener that was started already has a bound socket, and must not be started twice
            if (!listener.Server.IsBound)
            {
                try
                {
                    listener.Start();
                }
                catch (SocketException e)
                {
                    throw new TTransportException(TTransportException.ExceptionType.NotOpen,
                        "Could not start listening: " + e.Message, e);
                }
            }
        }

        public override TTransport Accept()
        {
            TcpClient client;
            try
            {
                client = listener.AcceptTcpClient();
            }
            catch (SocketException e)
            {
                throw new TTransportException(TTransportException.ExceptionType.Interrupted,
                    "Accept failed: " + e.Message, e);
            }
            catch (ObjectDisposedException e)
            {
                throw new TTransportException(TTransportException.ExceptionType.NotOpen,
                    "Server socket is closed", e);
            }
            catch (InvalidOperationException e)
            {
                throw new TTransportException(TTransportException.ExceptionType.NotOpen,
                    "Server socket is not listening", e);
            }

            try
            {
                client.ReceiveTimeout = clientTimeout;
                client.SendTimeout = clientTimeout;
                return new ClientTransport(client);
            }
            catch (Exception e)
            {
                client.Close();
                throw new TTransportException(TTransportException.ExceptionType.Unknown,
                    "Could not set up accepted client: " + e.Message, e);
            }
        }

        public override void Close()
        {
            listener.Stop();
        }

        /// <summary>
        /// Buffers both directions of one accepted client; a reply goes out on Flush. Closing
        /// closes the client and never throws, as the peer may already be gone.
        /// </summary>
        private class ClientTransport : TStreamTransport
        {
            private readonly TcpClient client;

            public ClientTransport(TcpClient client)
                : base(new BufferedStream(client.GetStream()), new BufferedStream(client.GetStream()))
            {
                this.client = client;
            }

            public override void Close()
            {
                try
                {
                    base.Close();
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                finally
                {
                    client.Close();
                }
            }
        }
    }

    /// <summary>Hands back the transport it is given.</summary>
    public class TTransportFactory
    {
        public virtual TTransport GetTransport(TTransport trans)
        {
            return trans;
        }
    }
}
