/*
 * Runs the patcher end to end against an in-process HTTP server on the loopback address.
 * PatchServer serves a patch list and client files held in memory and logs every request, so tests
 * can check what was and was not downloaded. Each PatchRunTests instance gets its own temporary
 * working directory and points Interface's list and folder URLs at the server. It then invokes
 * Network's private Run through reflection. Dispose restores the static settings and working
 * directory and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DorleNex.Components;
using Xunit;

// Interface and Network keep static state and the patch runs change the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prisatec.Tests
{
    /// <summary>
    /// Serves patchlist.txt and client/… on 127.0.0.1, answering a Range request with 206.
    /// </summary>
    sealed class PatchServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Each entry is the request path. Only when a Range header was sent is it followed by the
        /// range and status, e.g. /client/c.bin bytes=50000- -&gt; 206.
        /// </summary>
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        /// <summary>
        /// List is read on every request, so tests may set it after the server has started.
        /// </summary>
        public string List = "";
        public readonly string Base;

        public PatchServer()
        {
            // Binding port 0 lets the system pick a free port, which is released again for
            // HttpListener to claim.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Base = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Base);
            listener.Start();
            // A background thread does not keep the test process alive after the run ends.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose closes the listener, which ends this loop.
                try { ctx = listener.GetContext(); }
                catch { return; }
                string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
                string range = ctx.Request.Headers["Range"];
                byte[] body;
                // Substring(8) drops the eight characters of /client/, so /client/data/a.bin looks
                // up data/a.bin. Any other path gets 404.
                if (path == "/patchlist.txt")
                    body = Encoding.UTF8.GetBytes(List);
                else if (!path.StartsWith("/client/") || !Files.TryGetValue(path.Substring(8), out body))
                    body = null;
                int start = 0;
                if (body == null)
                    ctx.Response.StatusCode = 404;
                else if (range != null && range.StartsWith("bytes="))
                {
                    // Only the open-ended form is parsed: bytes=50000- gives start 50000.
                    start = int.Parse(range.Substring(6).TrimEnd('-'));
                    ctx.Response.StatusCode = 206;
                    // For a 100000-byte file resumed at 50000 this reads bytes 50000-99999/100000,
                    // and 50000 bytes are then sent.
                    ctx.Response.AddHeader("Content-Range", "bytes " + start + "-" + (body.Length - 1) + "/" + body.Length);
                }
                // The status is logged before the body is written. Without a range it is the
                // listener's default 200.
                Requests.Enqueue(path + (range != null ? " " + range + " -> " + ctx.Response.StatusCode : ""));
                if (body != null)
                {
                    ctx.Response.ContentLength64 = body.Length - start;
                    ctx.Response.OutputStream.Write(body, start, body.Length - start);
                }
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with a fresh server,
    /// directory and static settings.
    /// </summary>
    public class PatchRunTests : IDisposable
    {
        readonly PatchServer server = new PatchServer();
        readonly string dir = Path.Combine(Path.GetTempPath(), "prisatec_" + Guid.NewGuid().ToString("N"));
        readonly string oldDir = Directory.GetCurrentDirectory();
        readonly string[] oldProtected = Interface.ProtectedFiles;

        public PatchRunTests()
        {
            Directory.CreateDirectory(dir);
            // The patch run's files are read back from dir, so dir becomes the working directory.
            Directory.SetCurrentDirectory(dir);
            Interface.List = server.Base + "patchlist.txt";
            Interface.Folder = server.Base + "client/";
            Interface.ProtectedFiles = new string[0];
        }

        public void Dispose()
        {
            // repairMode is static and only the repair test sets it, so it is cleared before the
            // next test.
            SetRepairMode(false);
            Interface.ProtectedFiles = oldProtected;
            // The working directory is restored before the folder is deleted, so the folder is no
            // longer in use as the current directory.
            Directory.SetCurrentDirectory(oldDir);
            server.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A fixed seed yields the same bytes on every call, while different seeds give different
        /// content of equal size.
        /// </summary>
        static byte[] Bytes(int size, int seed)
        {
            var data = new byte[size];
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>Serves the file and returns its patch-list line.</summary>
        string Serve(string name, byte[] data, bool sha256 = false)
        {
            server.Files[name] = data;
            // Each patch-list line holds the name, lowercase hex MD5 and byte length, plus the
            // lowercase hex SHA-256 when asked.
            return name + " " + Convert.ToHexStringLower(MD5.HashData(data)) + " " + data.Length + (sha256 ? " " + Convert.ToHexStringLower(SHA256.HashData(data)) : "");
        }

        static void SetRepairMode(bool on)
        {
            typeof(Network).GetField("repairMode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, on);
        }

        /// <summary>Runs what Network.StartPatch runs in the background; returns Outcome and Message.</summary>
        static (string Outcome, string Message) Run()
        {
            object r = typeof(Network).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { CancellationToken.None });
            // Outcome is compared by its ToString text, and Message is read as a string.
            return (r.GetType().GetField("Outcome").GetValue(r).ToString(), (string)r.GetType().GetField("Message").GetValue(r));
        }

        [Fact]
        public void MissingFilesAreDownloadedThenTheClientIsUpToDate()
        {
            byte[] a = Bytes(200000, 1), b = Bytes(3000, 2);
            // The blank line between entries must be skipped, and a.bin must be created under a
            // data subfolder.
            server.List = Serve("data/a.bin", a) + "\n\n" + Serve("b.bin", b, sha256: true) + "\n";

            Assert.Equal("Updated", Run().Outcome);
            Assert.Equal(a, File.ReadAllBytes(Path.Combine(dir, "data", "a.bin")));
            Assert.Equal(b, File.ReadAllBytes(Path.Combine(dir, "b.bin")));

            Assert.Equal("UpToDate", Run().Outcome);
        }

        [Fact]
        public void PartFileIsResumedWithARangeRequest()
        {
            byte[] c = Bytes(100000, 3);
            server.List = Serve("c.bin", c);
            // The first half is placed as a .part file. The run should request only the rest with
            // a Range header and then remove the .part file.
            File.WriteAllBytes(Path.Combine(dir, "c.bin.part"), c.Take(50000).ToArray());

            Assert.Equal("Updated", Run().Outcome);
            Assert.Contains("/client/c.bin bytes=50000- -> 206", server.Requests);
            Assert.Equal(c, File.ReadAllBytes(Path.Combine(dir, "c.bin")));
            Assert.False(File.Exists(Path.Combine(dir, "c.bin.part")));
        }

        [Fact]
        public void FileWithWrongServedBytesFailsAndLeavesNothing()
        {
            server.List = Serve("bad.bin", Bytes(1000, 4));
            // The list keeps the seed-4 hash while the server sends seed-5 bytes of the same
            // length, so only the hash check can catch it.
            server.Files["bad.bin"] = Bytes(1000, 5);

            var result = Run();
            Assert.Equal("Failed", result.Outcome);
            Assert.Contains("bad.bin", result.Message);
            Assert.False(File.Exists(Path.Combine(dir, "bad.bin")));
            Assert.False(File.Exists(Path.Combine(dir, "bad.bin.part")));
        }

        [Fact]
        public void UnsafeNameFailsBeforeAnyDownload()
        {
            // The second line has a parent-directory path with a well-formed 32-digit hash field
            // and size 10, so only its path is wrong.
            server.List = Serve("ok.bin", Bytes(10, 6)) + "\n../x " + new string('0', 32) + " 10\n";

            var result = Run();
            Assert.Equal("Failed", result.Outcome);
            Assert.StartsWith("Biztonsági ellenőrzés sikertelen", result.Message);
            // Only the patch list was fetched: the whole list is checked before any file, even the
            // valid ok.bin, is downloaded.
            Assert.Equal(new[] { "/patchlist.txt" }, server.Requests.ToArray());
            Assert.False(File.Exists(Path.Combine(dir, "ok.bin")));
        }

        [Fact]
        public void RepairRehashesWhatTheCacheTrusts()
        {
            byte[] d = Bytes(5000, 7);
            server.List = Serve("d.bin", d);
            Assert.Equal("Updated", Run().Outcome);

            // Changed in place with the same size and last-write time: the cache still vouches for it.
            string path = Path.Combine(dir, "d.bin");
            DateTime written = File.GetLastWriteTimeUtc(path);
            File.WriteAllBytes(path, Bytes(5000, 8));
            File.SetLastWriteTimeUtc(path, written);
            // An ordinary run trusts the cache and leaves the changed bytes in place.
            Assert.Equal("UpToDate", Run().Outcome);
            Assert.NotEqual(d, File.ReadAllBytes(path));

            SetRepairMode(true);
            // Repair mode rehashes the file, sees the difference and downloads the served content
            // again.
            Assert.Equal("Updated", Run().Outcome);
            Assert.Equal(d, File.ReadAllBytes(path));
        }
    }
}
