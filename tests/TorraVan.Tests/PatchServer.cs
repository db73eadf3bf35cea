/*
 * Test helpers: a patch-server stand-in as the README runs it (a folder published by
 * stubs/publish.py and served by python3 -m http.server on 127.0.0.1), and runs of the built
 * updater under Mono with its output read back as key=value lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TorraVan.Tests
{
    internal sealed class PatchServer : IDisposable
    {
        public readonly string Folder = TempDir();
        public readonly int Port;
        private Process http;

        public PatchServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }

        public void Write(string path, string text)
        {
            string full = Path.Combine(Folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
        }

        public void Publish(string version)
        {
            Run("python3", Quote(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "publish.py")) + " " + Quote(Folder) + " " + version);
        }

        public PatchServer Start()
        {
            http = Process.Start(new ProcessStartInfo("python3", "-m http.server " + Port + " --bind 127.0.0.1 --directory " + Quote(Folder))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Its request log is read and dropped, so that a full pipe never stalls the server.
            http.OutputDataReceived += (s, e) => { };
            http.ErrorDataReceived += (s, e) => { };
            http.BeginOutputReadLine();
            http.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        return this;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception("http.server did not start");
        }

        public void Dispose()
        {
            if (http != null && !http.HasExited)
                http.Kill();
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "torravan_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Runs the built updater under Mono; returns its exit code and its key=value lines.
        /// </summary>
        public static int RunUpdater(string args, out Dictionary<string, string> output)
        {
            string exe = typeof(UpdaterCore).Assembly.Location;
            string text = Run("mono", Quote(exe) + " " + args, out int code);
            output = new Dictionary<string, string>();
            foreach (string line in text.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !output.ContainsKey(line.Substring(0, eq)))
                    output[line.Substring(0, eq)] = line.Substring(eq + 1).Trim();
            }
            return code;
        }

        private static string Run(string file, string args)
        {
            string text = Run(file, args, out int code);
            if (code != 0)
                throw new Exception(file + " " + args + " failed: " + text);
            return text;
        }

        private static string Run(string file, string args, out int code)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                string text = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                code = p.ExitCode;
                return text;
            }
        }

        public static string Quote(string s)
        {
            return "\"" + s + "\"";
        }
    }
}
