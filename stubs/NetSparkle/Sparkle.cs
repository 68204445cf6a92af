// Small replacement for AppLimit.NetSparkle, written for this project (see README). It reads the
// appcast (RSS with sparkle: attributes) at start and then once a day, and when the newest item's
// version is above the running program's, tells the user with a message box and logs it.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace AppLimit.NetSparkle
{
    public class Sparkle
    {
        private const string SparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);
        private const int DownloadTimeoutMs = 60000;

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(Sparkle));

        private readonly string appcastUrl;

        public Sparkle(string appcastUrl)
        {
            this.appcastUrl = appcastUrl;
        }

        /// <summary>When true, the item's release notes link is left out of the message.</summary>
        public bool HideReleaseNotes { get; set; }

        /// <summary>
        /// Starts the background check loop: at once when doInitialCheck is true, then once a day.
        /// </summary>
        public void StartLoop(bool doInitialCheck)
        {
            Thread loop = new Thread(() => Run(doInitialCheck));
            loop.IsBackground = true;
            loop.Name = "Update check";
            loop.Start();
        }

        private void Run(bool doInitialCheck)
        {
            if (!doInitialCheck)
                Thread.Sleep(CheckInterval);
            while (true)
            {
                try
                {
                    CheckOnce();
                }
                catch (Exception e)
                {
                    Log.Error("Update check failed for " + appcastUrl, e);
                }
                Thread.Sleep(CheckInterval);
            }
        }

        private void CheckOnce()
        {
            XmlDocument appcast = Download();
            XmlNamespaceManager ns = new XmlNamespaceManager(appcast.NameTable);
            ns.AddNamespace("sparkle", SparkleNamespace);

            Version newest = null;
            string downloadUrl = null;
            string releaseNotes = null;
            foreach (XmlElement item in appcast.SelectNodes("/rss/channel/item", ns))
            {
                XmlElement enclosure = item.SelectSingleNode("enclosure", ns) as XmlElement;
                if (enclosure == null)
                    continue;
                Version version;
                if (!Version.TryParse(enclosure.GetAttribute("version", SparkleNamespace).Trim(), out version))
                    continue;
                version = Full(version);
                if (newest == null || version > newest)
                {
                    newest = version;
                    downloadUrl = enclosure.GetAttribute("url");
                    XmlNode notes = item.SelectSingleNode("sparkle:releaseNotesLink", ns);
                    releaseNotes = notes != null ? notes.InnerText.Trim() : null;
                }
            }

            Version running = RunningVersion();
            if (newest == null)
            {
                Log.Info("Update check: no versioned item in " + appcastUrl);
                return;
            }
            if (newest <= running)
            {
                Log.Info("Update check: running " + running + ", newest " + newest + ": up to date");
                return;
            }
            string message = "A new version, " + newest + ", is available (you have " + running + ")."
                + Environment.NewLine + "Download: " + downloadUrl;
            if (!HideReleaseNotes && !String.IsNullOrEmpty(releaseNotes))
                message += Environment.NewLine + "Release notes: " + releaseNotes;
            Log.Info("Update available: " + newest + " (running " + running + ") at " + downloadUrl);
            // This stub only shows a message box with the download link and installs nothing,
            // unlike NetSparkle, whose own update window offers to download and install the new
            // version.
            MessageBox.Show(message, "Update available", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private XmlDocument Download()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(appcastUrl);
            request.Timeout = DownloadTimeoutMs;
            request.ReadWriteTimeout = DownloadTimeoutMs;
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.Load(stream);
                return document;
            }
        }

        private static Version RunningVersion()
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return Full(assembly.GetName().Version);
        }

        /// <summary>Missing parts count as 0, so that "1.2" and 1.2.0.0 compare equal.</summary>
        private static Version Full(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }
    }
}
