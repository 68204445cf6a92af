/*
 * Starts the real program form and checks what it does once running: the port it serves on, the
 * settings window, the auto-start registry value and its UDP announcements. RunningProgram is an
 * xUnit class fixture. It writes a manual port into the program's registry settings before the
 * first form starts, waits for each form's private port field to become nonzero, and stops every
 * started server when the class finishes. StartTests reads the form's private controls and fields
 * by reflection, so renaming them breaks these tests. One test also launches the executable under
 * Mono and finds its port in the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Form = ValriDex.ValriDex;

namespace ValriDex.Tests
{
    /// <summary>The program as started with the manual "Port" setting, kept running for the class.</summary>
    public class RunningProgram : IDisposable
    {
        /// <summary>
        /// This value is written as the program's Port setting before the first form starts, so
        /// that form is expected to listen on it.
        /// </summary>
        public const int ManualPort = 9555;
        public readonly Form Program;
        /// <summary>
        /// Holds every form started, including the extra one from the port test, so that Dispose
        /// stops all their servers.
        /// </summary>
        public readonly List<Form> Started = new List<Form>();

        public RunningProgram()
        {
            // Called for its side effects before any form starts; the handler it returns is
            // dropped.
            TestLibrary.Handler();
            // The port is stored as a string value under the program's settings key.
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\DalvozaSoftware\ValriDex").SetValue("Port", ManualPort.ToString());
            // the Run key that Windows always has
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            Program = Start();
        }

        public Form Start()
        {
            var program = new Form();
            Started.Add(program);
            // Waits until the form has chosen its port, so callers get a form whose server has
            // started.
            PortOf(program);
            return program;
        }

        /// <summary>
        /// Stops the servers as the tray menu's Close does: Mono aborts the threads still running
        /// at exit, and the server thread would show its error box for that.
        /// </summary>
        public void Dispose()
        {
            foreach (Form program in Started)
            {
                // Reads each form's private server field and stops it from the test thread.
                Get<Thrift.Server.TServer>(program, "server").Stop();
            }
        }

        public static T Get<T>(Form program, string field)
        {
            // A field name that does not exist makes GetField return null, and GetValue then
            // throws.
            return (T)typeof(Form).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(program);
        }

        public static int PortOf(Form program)
        {
            // Polls every 100 ms for up to 100 tries, about 10 seconds; if the port is still 0
            // after that, 0 is returned and the caller's assertion fails.
            for (int i = 0; i < 100 && Get<int>(program, "port") == 0; i++)
            {
                Thread.Sleep(100);
            }
            return Get<int>(program, "port");
        }
    }

    public class StartTests : IClassFixture<RunningProgram>
    {
        private readonly Form program;
        private readonly int port;

        private readonly RunningProgram running;

        public StartTests(RunningProgram running)
        {
            this.running = running;
            program = running.Program;
            port = RunningProgram.PortOf(program);
        }

        [Fact]
        public void ProgramStartsServingOnTheFirstFreePort()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValriDex", "ValriDex.log");
            string exe = Path.Combine(Path.GetDirectoryName(typeof(Form).Assembly.Location), "ValriDex.exe");
            // Runs the built executable under mono without the shell, so the process can be killed
            // afterwards.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                try
                {
                    Match listening = Match.Empty;
                    // Polls the log for the port line for up to 150 tries of 100 ms, about 15
                    // seconds, treating a log that does not exist yet as empty.
                    for (int i = 0; i < 150 && !listening.Success; i++)
                    {
                        Thread.Sleep(100);
                        listening = Regex.Match(File.Exists(log) ? ReadShared(log) : "", "Starting TCP listener on port (\\d+)");
                    }
                    Assert.True(listening.Success);
                    Assert.Contains("ValriDex ctor complete", ReadShared(log));
                    // Connects over TCP to the new process on the port parsed from the log.
                    var phone = new Phone(int.Parse(listening.Groups[1].Value));
                    Assert.Equal(8, phone.GetRemoteVersion());
                }
                finally
                {
                    // The kill is in finally, so a failed assertion does not leave the process
                    // running.
                    process.Kill();
                }
            }
        }

        private static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets the log be read while the running program still holds it
            // open for writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void ManualPortWhenFreeElseFirstFreeFrom9090()
        {
            Assert.Equal(RunningProgram.ManualPort, port);

            // free as the system lists its listeners: a port left in use by a closed connection counts as taken
            var system = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            var taken = system.GetActiveTcpListeners().Concat(system.GetActiveUdpListeners()).Select(e => e.Port).ToList();
            // With 9555 held by the fixture's form, a second form must take the first port from
            // 9090 to 9119 that no TCP or UDP listener holds.
            int expected = Enumerable.Range(9090, 30).First(p => !taken.Contains(p));
            Assert.Equal(expected, RunningProgram.PortOf(running.Start()));
        }

        private void OpenSettings()
        {
            // Clicking the tray menu's settings item must make the form visible.
            RunningProgram.Get<ToolStripMenuItem>(program, "settingsToolStripMenuItem").PerformClick();
            Assert.True(program.Visible);
        }

        private T Control<T>(string name) { return RunningProgram.Get<T>(program, name); }

        [Fact]
        public void SettingsWindowShowsAndSavesTheSettings()
        {
            string name = Settings.LibraryName;
            string password = Settings.Password;
            OpenSettings();
            Assert.Equal(name, Control<TextBox>("libraryNameTextBox").Text);
            Assert.Equal(password, Control<TextBox>("passwordTextBox").Text);
            Assert.Equal("Listening port: " + port, Control<Label>("listeningLabel").Text);
            Assert.Equal("iTunes Version: 12.1.0.71", Control<Label>("itunesVersionLabel").Text);

            Control<TextBox>("libraryNameTextBox").Text = "Kitchen";
            // The password is saved trimmed: " 4321 " becomes "4321".
            Control<TextBox>("passwordTextBox").Text = " 4321 ";
            Control<Button>("okButton").PerformClick();
            Assert.False(program.Visible);
            Assert.Equal("Kitchen", Settings.LibraryName);
            Assert.Equal("4321", Settings.Password);

            OpenSettings();
            // A name of spaces only is not saved, so Kitchen stays; the original password is typed
            // back in.
            Control<TextBox>("libraryNameTextBox").Text = "  ";
            Control<TextBox>("passwordTextBox").Text = password;
            Control<Button>("okButton").PerformClick();
            Assert.Equal("Kitchen", Settings.LibraryName);

            OpenSettings();
            Control<TextBox>("libraryNameTextBox").Text = "Not saved";
            // Close discards the edit: the setting stays Kitchen, and the text box shows the saved
            // name again.
            Control<Button>("closeButton").PerformClick();
            Assert.False(program.Visible);
            Assert.Equal("Kitchen", Settings.LibraryName);
            Assert.Equal("Kitchen", Control<TextBox>("libraryNameTextBox").Text);
        }

        [Fact]
        public void AutoStartIsWrittenAndRemoved()
        {
            // read through a new key each time: under Mono a key left open misses what others write and close
            Func<object> run = () =>
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    return key.GetValue("ValriDex");
                }
            };
            OpenSettings();
            Control<CheckBox>("autoStartCheckBox").Checked = true;
            Control<Button>("okButton").PerformClick();
            // Checking the box and pressing OK writes the executable path as the ValriDex value of
            // the Run key; unchecking it removes the value.
            Assert.Equal(Application.ExecutablePath, run());

            OpenSettings();
            Assert.True(Control<CheckBox>("autoStartCheckBox").Checked);
            Control<CheckBox>("autoStartCheckBox").Checked = false;
            Control<Button>("okButton").PerformClick();
            Assert.Null(run());
        }

        private string Receive(IPAddress address, Action send)
        {
            using (var listener = new UdpClient())
            {
                // ReuseAddress lets this socket bind port 11028 even if another socket is already
                // bound there.
                listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Client.Bind(new IPEndPoint(address, 11028));
                // With a 15-second receive timeout, Receive throws instead of hanging when no
                // matching message arrives.
                listener.Client.ReceiveTimeout = 15000;
                // The send action runs only after the bind, so a reply cannot arrive before the
                // socket is listening.
                send();
                // Announcements end with |, the server's address and port, and a NUL; messages
                // that end otherwise are skipped.
                string expected = "|127.0.0.1:" + port + "\0";
                while (true)
                {
                    IPEndPoint from = null;
                    string message = Encoding.ASCII.GetString(listener.Receive(ref from));
                    if (message.EndsWith(expected))
                    {
                        return message;
                    }
                }
            }
        }

        [Fact]
        public void BroadcastsNameAndAddress()
        {
            // Binds the loopback broadcast address and sends nothing, waiting for the program's
            // own broadcast.
            string message = Receive(IPAddress.Parse("127.255.255.255"), () => { });
            Assert.Equal(Settings.LibraryName + "|127.0.0.1:" + port + "\0", message);
        }

        [Fact]
        public void AnswersHtcPing()
        {
            // the listener binds on a thread of its own, which may lag behind the server at start
            var system = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            // Waits up to about 10 seconds for a UDP listener on port 11044 before pinging.
            for (int i = 0; i < 100 && !system.GetActiveUdpListeners().Any(e => e.Port == 11044); i++)
            {
                Thread.Sleep(100);
            }
            string message = Receive(IPAddress.Parse("127.0.0.2"), () =>
            {
                using (var ping = new UdpClient())
                {
                    byte[] bytes = Encoding.ASCII.GetBytes("TS 127.0.0.2");
                    ping.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 11044));
                }
            });
            Assert.Equal(Settings.LibraryName + "|127.0.0.1:" + port + "\0", message);
        }
    }
}
