/*
 * Helpers that find the repository root, make scratch folders, pick free loopback ports and start
 * child processes with all three standard streams redirected. Root is computed once, when the
 * class is first used. Start runs programs from Root unless given another folder, so relative
 * paths such as stubs/nas/nas.py resolve. Nas wraps one python NAS process on a port of its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Backend.Tests {
    // Starts the suite's programs and the stand-ins as a person would, from the repo's root.
    public static class Run {
        public static readonly string Root = FindRoot();

        /// <summary>
        /// Walks up from the test binaries' folder until one holds Backend.sln; if none does,
        /// GetDirectoryName reaches null and Path.Combine throws, so the first use of Root fails
        /// with a type initialization error.
        /// </summary>
        static string FindRoot() {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Backend.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static string TempDir() {
            // The "N" format gives 32 hex digits with no dashes, so each call gets a new folder
            // under backend-tests.
            string dir = Path.Combine(Path.GetTempPath(), "backend-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort() {
            // Port 0 lets the OS pick a free port; the listener is stopped again so the caller can
            // bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Stdin is always redirected; when stdin is null it stays open, which the server started
        /// by Server relies on, since that server ends when it reads EOF.
        /// </summary>
        public static Process Start(string file, string args, string workDir = null, string stdin = null) {
            var psi = new ProcessStartInfo(file, args) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                RedirectStandardInput = true, WorkingDirectory = workDir ?? Root
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            var p = Process.Start(psi);
            if (stdin != null) { p.StandardInput.Write(stdin); p.StandardInput.Close(); }
            return p;
        }

        // Runs a program to its end (at most 'seconds'); returns what it printed.
        public static string Output(string file, string args, string workDir = null, string stdin = null, int seconds = 60) {
            // Passing "" closes stdin at once, so a program that reads stdin does not wait for
            // more.
            using (var p = Start(file, args, workDir, stdin ?? "")) {
                // Stderr is read in the background while stdout is read here, so a full stderr
                // pipe cannot block the child; the result is stdout followed by stderr, not
                // interleaved.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(seconds * 1000)) { p.Kill(); throw new TimeoutException(file + " " + args); }
                return output + err.Result;
            }
        }

        // The stand-in's first pool: ES is a ZFS model, whose pool ids are ZFS pool names.
        public static string FirstPool(string model) {
            return model == "ES" ? "zpool1" : "1";
        }

        public static string Exe(string project, string exe) {
            return Path.Combine(Root, project, "bin", "Debug", "net48", exe);
        }

        // The NAS stand-in on 127.0.0.1; stop it with Dispose.
        public sealed class Nas : IDisposable {
            public readonly int Port = FreePort();
            readonly Process _p;
            public Nas(string model) {
                _p = Start("python3", "stubs/nas/nas.py --port " + Port + " --model " + model);
                // Tries up to 100 connections 100 ms apart, about 10 seconds, and returns on the
                // first that succeeds.
                for (int i = 0; i < 100; i++) {
                    try { using (new TcpClient("127.0.0.1", Port)) return; } catch (SocketException) { Thread.Sleep(100); }
                }
                throw new Exception("NAS stand-in did not start");
            }
            /// <summary>
            /// Kill throws if the process has already exited; that is ignored so the handle is
            /// still disposed.
            /// </summary>
            public void Dispose() { try { _p.Kill(); } catch (Exception) { } _p.Dispose(); }
        }
    }
}
