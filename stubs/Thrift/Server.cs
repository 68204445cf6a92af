// A small replacement for the old Apache Thrift C# runtime, written for this project (see README).
// It holds the processor interface and the threaded server ValriDex runs: one background thread
// per accepted connection, each answering calls until the peer closes.

using System;
using System.Threading;
using Thrift.Protocol;
using Thrift.Transport;

namespace Thrift
{
    /// <summary>
    /// Reads one call from iprot and writes its reply to oprot. Returns false when the
    /// connection should be closed.
    /// </summary>
    public interface TProcessor
    {
        bool Process(TProtocol iprot, TProtocol oprot);
    }
}

namespace Thrift.Server
{
    public abstract class TServer
    {
        protected readonly TProcessor processor;
        protected readonly TServerTransport serverTransport;
        protected readonly TTransportFactory transportFactory;
        protected readonly TProtocolFactory protocolFactory;

        protected TServer(TProcessor processor, TServerTransport serverTransport,
            TTransportFactory transportFactory, TProtocolFactory protocolFactory)
        {
            this.processor = processor;
            this.serverTransport = serverTransport;
            this.transportFactory = transportFactory;
            this.protocolFactory = protocolFactory;
        }

        /// <summary>Listens and answers clients until Stop is called.</summary>
        public abstract void Serve();

        public abstract void Stop();
    }

    /// <summary>
    /// Serves each accepted connection on its own background thread. Stop closes the server
    /// transport, which makes Serve return; open connections end after their current call.
    /// </summary>
    public class TThreadedServer : TServer
    {
        private const int ACCEPT_RETRY_DELAY_MS = 100;

        private readonly object stateLock = new object();
        private volatile bool stopped;

        public TThreadedServer(TProcessor processor, TServerTransport serverTransport,
            TTransportFactory transportFactory, TProtocolFactory protocolFactory)
            : base(processor, serverTransport, transportFactory, protocolFactory)
        {
        }

        public override void Serve()
        {
            lock (stateLock)
            {
                // once stopped a server stays stopped, even if Stop came before Serve
                if (stopped)
                {
                    return;
                }
                serverTransport.Listen();
            }

            while (!stopped)
            {
                TTransport client;
                try
                {
                    client = serverTransport.Accept();
                }
                catch (TTransportException e)
                {
                    if (stopped)
                    {
                        break;
                    }
                    if (e.Type == TTransportException.ExceptionType.NotOpen)
                    {
                        // the listener is gone without Stop: nothing more can be served
                        throw;
                    }
                    // a failed accept (a client that reset at once, for one) only costs that client
                    Thread.Sleep(ACCEPT_RETRY_DELAY_MS);
                    continue;
                }

                Thread worker = new Thread(ServeClient);
                worker.IsBackground = true;
                worker.Name = "Thrift client";
                worker.Start(client);
            }
        }

        public override void Stop()
        {
            lock (stateLock)
            {
                stopped = true;
                serverTransport.Close();
            }
        }

        private void ServeClient(object state)
        {
            TTransport client = (TTransport)state;
            TTransport inputTransport = null;
            TTransport outputTransport = null;
            try
            {
                inputTransport = transportFactory.GetTransport(client);
                outputTransport = transportFactory.GetTransport(client);
                TProtocol iprot = protocolFactory.GetProtocol(inputTransport);
                TProtocol oprot = protocolFactory.GetProtocol(outputTransport);
                while (!stopped && processor.Process(iprot, oprot))
                {
                }
            }
            catch (TTransportException)
            {
                // the peer closed the connection, or it failed or timed out
            }
            catch (Exception)
            {
                // anything else ends this connection only, never the server
            }
            finally
            {
                CloseQuietly(inputTransport);
                if (outputTransport != inputTransport)
                {
                    CloseQuietly(outputTransport);
                }
                if (client != inputTransport && client != outputTransport)
                {
                    CloseQuietly(client);
                }
            }
        }

        private static void CloseQuietly(TTransport transport)
        {
            if (transport == null)
            {
                return;
            }
            try
            {
                transport.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
