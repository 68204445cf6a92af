using System;
using System.Windows.Forms;
using System.IO;
using log4net;
using log4net.Config;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace ValriDex
{
    /// <summary>
    /// Entry point: configures logging, allows only one running instance through a named mutex, and
    /// routes unhandled exceptions to the log.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Flag values passed straight to the Win32 SetErrorMode call, so they must keep these
        /// exact numbers.
        /// </summary>
        [FlagsAttribute] public enum ErrorModes : uint
        {
            /// <summary>Use the system default, which is to display all error dialog boxes.</summary>
            SYSTEM_DEFAULT = 0x0,

            /// <summary>
            /// The system does not display the critical-error-handler message box. Instead, the system sends the
            /// error to the calling process.
            /// </summary>
            SEM_FAILCRITICALERRORS = 0x0001,

            /// <summary>
            /// The system automatically fixes memory alignment faults and makes them invisible to the application.
            /// It does this for the calling process and any descendant processes. This feature is only supported by
            /// certain processor architectures. For more information, see the Remarks section.
            /// After this value is set for a process, subsequent attempts to clear the value are ignored.
            /// </summary>
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,

            /// <summary>
            /// The system does not display the Windows Error Reporting dialog.
            /// </summary>
            SEM_NOGPFAULTERRORBOX = 0x0002,

            /// <summary>
            /// The system does not display a message box when it fails to find a file. Instead, the error is returned
            /// to the calling process.
            /// </summary>
            SEM_NOOPENFILEERRORBOX = 0x8000,
        }

        [DllImport("kernel32.dll")]
        static extern ErrorModes SetErrorMode(ErrorModes uMode);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        [SecurityPermissionAttribute(SecurityAction.Demand, ControlAppDomain = true)]
        static void Main()
        {
            var log4netConfigFile = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ValriDexLog4Net.config");
            // Logging is configured first so every later Log call, including the exception
            // handlers, uses this config file next to the executable.
            XmlConfigurator.Configure(new FileInfo(log4netConfigFile));

           Mutex mutex = null;
           bool createdNew = false;

           try
           {
              // The mutex is initially owned by this process; createdNew is false when another
              // process already holds the name, and that path only shows the message.
              mutex = new Mutex(true, "ValriDexServer", out createdNew);
              if (createdNew)
              {

                 // Handlers are attached before Application.Run so exceptions thrown while the
                 // form is built are also logged.
                 Application.ThreadException += Application_ThreadException;
                 // Must run before any form or control is created, or WinForms throws; UI-thread
                 // exceptions then go to ThreadException instead of ending the process.
                 Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                 AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                 Log.Info("Starting ValriDex");
                 Application.EnableVisualStyles();
                 Application.SetCompatibleTextRenderingDefault(false);
                 // do not show windows error prompts - handle these ourself
                 if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetErrorMode(ErrorModes.SEM_FAILCRITICALERRORS);
                 Application.Run(new ValriDex());
              }
              else
              {
                 MessageBox.Show("ValriDex is already running. Check the system tray for the ValriDex icon.", "Already Running", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              }
           }
           finally
           {
              // Only the creating process owns the mutex; calling ReleaseMutex without ownership
              // throws.
              if (mutex != null && createdNew)
                 mutex.ReleaseMutex();
           }
           Application.Exit();
        }

       static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so this can be null; the message is logged
            // either way.
            var exception = e.ExceptionObject as Exception;
            Log.Error("Unhandled exception", exception);
        }

       static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Log.Error("Unhandled exception", e.Exception);
        }

        private static readonly log4net.ILog Log = LogManager.GetLogger(typeof (Program));
    }
}
