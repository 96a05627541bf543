using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelroRel.Tests
{
    /// <summary>
    /// The server stand-in on 127.0.0.1 with a copy of its data, and the device program pointed at it,
    /// each in its own process and folder, as start.sh starts them.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        static readonly string Root = FindRoot();
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        public readonly string ServerData, PhoneData;
        /// <summary>The port of the server stand-in, which the device calls.</summary>
        public readonly int Port;
        readonly string dir;
        readonly Process server, phone;
        readonly StringBuilder output = new StringBuilder();
        string screen = "";
        int seen;

        public Phone(string phoneArgs = "", Action<string> serverData = null, string urlPath = "")
        {
            dir = Directory.CreateTempSubdirectory("telrorel").FullName;
            ServerData = Path.Combine(dir, "server");
            PhoneData = Path.Combine(dir, "phone");
            Copy(Path.Combine(Root, "stubs/Server/data"), ServerData);
            serverData?.Invoke(ServerData);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Run("stubs/Server/Server.dll", "--urls http://127.0.0.1:" + port, ("TELROREL_DATA_DIR", ServerData));
            server.OutputDataReceived += (s, e) => { };
            server.ErrorDataReceived += (s, e) => { };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            WaitUntil(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, 30, "server");
            phone = Run("stubs/Android/Phone/Phone.dll", "--data " + PhoneData + " " + phoneArgs, ("TELROREL_URL", "http://127.0.0.1:" + port + "/" + urlPath));
            var block = new StringBuilder();
            phone.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                lock (output)
                {
                    output.AppendLine(e.Data);
                    if (e.Data.StartsWith("=== ") && e.Data != "=== Ende ===") block.Clear();
                    block.AppendLine(e.Data);
                    if (e.Data == "=== Ende ===") { screen = block.ToString(); seen++; }
                }
            };
            phone.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            phone.BeginOutputReadLine();
            phone.BeginErrorReadLine();
        }

        static Process Run(string dll, string args, params (string, string)[] env)
        {
            string path = Path.Combine(Root, Path.GetDirectoryName(dll), "bin", Configuration, "net10.0", Path.GetFileName(dll));
            var info = new ProcessStartInfo("dotnet", path + " " + args)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Root, StandardOutputEncoding = Encoding.UTF8
            };
            foreach (var (key, value) in env) info.Environment[key] = value;
            return Process.Start(info);
        }

        /// <summary>All the device printed so far (screens, notifications, started activities).</summary>
        public string Output { get { lock (output) return output.ToString(); } }

        public string Screen { get { lock (output) return screen; } }

        public void Send(string command)
        {
            lock (output) seen = 0;
            phone.StandardInput.WriteLine(command);
            phone.StandardInput.Flush();
        }

        /// <summary>Waits for a screen that contains every text, and returns it.</summary>
        public string WaitFor(params string[] texts)
        {
            WaitUntil(() => texts.All(Screen.Contains), 30, "screen with '" + string.Join("', '", texts) + "'");
            return Screen;
        }

        /// <summary>Waits for the device to print this text anywhere (notification, activity, ...).</summary>
        public void WaitForOutput(string text)
        {
            WaitUntil(() => Output.Contains(text), 30, "output '" + text + "'");
        }

        /// <summary>Waits until the file exists and contains the text (what a server or the app stored).</summary>
        public void WaitUntilFile(string path, string text)
        {
            WaitUntil(() => File.Exists(path) && File.ReadAllText(path).Contains(text), 30, path + " with '" + text + "'");
        }

        /// <summary>Sends a command and waits until the device has shown a screen after it.</summary>
        public string Do(string command, params string[] texts)
        {
            Send(command);
            WaitUntil(() => { lock (output) return seen > 0; }, 30, "screen after '" + command + "'");
            return WaitFor(texts);
        }

        public string Login(string user = "anna", string password = "anna123")
        {
            WaitFor("Anmelden");
            Send("type Benutzer " + user);
            Send("type Passwort " + password);
            return Do("tap Anmelden");
        }

        /// <summary>A phone on which the user (password user + "123") has logged in and sees the start page.</summary>
        public static Phone LoggedIn(string user = "anna", string phoneArgs = "", Action<string> serverData = null)
        {
            var p = new Phone(phoneArgs, serverData);
            p.Login(user, user + "123");
            p.WaitFor("=== Hallo ", "Knopf: Abmelden");
            return p;
        }

        /// <summary>Opens the menu and taps the first entry whose line contains the text.</summary>
        public string Menu(string entry, params string[] texts)
        {
            Do("menu", "--- Menü ---");
            return Do("tap " + entry, texts);
        }

        /// <summary>Replaces a text in a file of a data folder (e.g. as serverData, or with ServerData during a test).</summary>
        public static Action<string> Change(string name, string from, string to) => dir =>
        {
            string file = Path.Combine(dir, name), text = File.ReadAllText(file);
            if (!text.Contains(from)) throw new ArgumentException(from + " not in " + name);
            File.WriteAllText(file, text.Replace(from, to));
        };

        public string ServerFile(string name) => File.ReadAllText(Path.Combine(ServerData, name));

        public string PhoneFile(string name) => File.ReadAllText(Path.Combine(PhoneData, name));

        public void StopServer()
        {
            server.Kill(true);
            server.WaitForExit();
        }

        public void WaitUntil(Func<bool> condition, int seconds = 30, string what = "condition")
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // A file read while the server rewrites it counts as not yet there.
            while (!Try(condition))
            {
                if (DateTime.Now > until)
                    throw new TimeoutException("No " + what + " within " + seconds + " s. Screen:\n" + Screen + "\nOutput:\n" + Output.Substring(Math.Max(0, Output.Length - 3000)));
                Thread.Sleep(50);
            }
        }

        static bool Try(Func<bool> condition)
        {
            try { return condition(); }
            catch (Exception e) when (e is IOException || e is IndexOutOfRangeException) { return false; }
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var sub in Directory.GetDirectories(from)) Copy(sub, Path.Combine(to, Path.GetFileName(sub)));
        }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "TelroRel.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            foreach (var process in new[] { phone, server })
            {
                if (!process.HasExited) process.Kill(true);
                process.WaitForExit();
            }
            Directory.Delete(dir, true);
        }
    }
}
