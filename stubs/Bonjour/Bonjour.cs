// Stand-in for Apple's Bonjour COM SDK (namespace Bonjour), written for this project (see README).
// There is no mDNS responder here: Register gives back a registration object that remembers the
// name, type and port and logs them, and Stop ends it. Only the members the project uses.
using System;
using System.Runtime.InteropServices;

namespace Bonjour
{
    [ComVisible(true)]
    public interface DNSSDService
    {
        /// <summary>Registers a service; the returned object stands for that registration.</summary>
        DNSSDService Register(int flags, uint ifIndex, string serviceName, string regType, string domain,
            string host, ushort port, object record, object eventManager);

        /// <summary>Ends the registration (or operation) this object stands for.</summary>
        void Stop();
    }

    [ComVisible(true)]
    public class DNSSDServiceClass : DNSSDService
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(DNSSDServiceClass));

        private readonly object sync = new object();
        private readonly bool isRegistration;
        private readonly string serviceName;
        private readonly string regType;
        private readonly ushort port;
        private bool stopped;

        public DNSSDServiceClass()
        {
        }

        private DNSSDServiceClass(string serviceName, string regType, ushort port)
        {
            isRegistration = true;
            this.serviceName = serviceName;
            this.regType = regType;
            this.port = port;
        }

        public DNSSDService Register(int flags, uint ifIndex, string serviceName, string regType, string domain,
            string host, ushort port, object record, object eventManager)
        {
            if (String.IsNullOrEmpty(regType))
                throw new ArgumentException("A service type is needed", "regType");
            // As with Bonjour, an empty name means the computer's name.
            string name = String.IsNullOrEmpty(serviceName) ? Environment.MachineName : serviceName;
            Log.Info("mDNS registration: " + name + " " + regType + " port " + port);
            return new DNSSDServiceClass(name, regType, port);
        }

        public void Stop()
        {
            lock (sync)
            {
                if (!isRegistration || stopped)
                    return;
                stopped = true;
            }
            Log.Info("mDNS registration stopped: " + serviceName + " " + regType + " port " + port);
        }
    }
}
