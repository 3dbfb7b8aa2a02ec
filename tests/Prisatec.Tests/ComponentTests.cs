/*
 * Tests launcher components one at a time: base-URL resolution from a local config file, the
 * launch guard's named-pipe token, the file hash helpers, RemoteContent's line parsing and
 * countdown text, renderer mode reading, and key lookup in self-update text. Private static
 * helpers are reached through CallPrivate. CallPrivate finds a non-public static method by name
 * alone and invokes it, so the name must not be overloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading.Tasks;
using DorleNex.Components;
using Xunit;

namespace Prisatec.Tests
{
    public class ComponentTests
    {
        static object CallPrivate(Type type, string name, params object[] args)
        {
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void LocalBaseComesOnlyFromALoopbackHttpLine()
        {
            const string live = "https://live.example/";
            // The config lives in the application base directory under LauncherConfig.FileName. It
            // is deleted afterwards so later tests see no file.
            string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LauncherConfig.FileName);
            try
            {
                Assert.Equal(live, LauncherConfig.ResolveBase(live));

                // A comment line is skipped and a loopback http BASE wins, gaining a trailing
                // slash. A non-loopback host or a non-http scheme leaves the live base in place.
                File.WriteAllText(cfg, "# helyi szerver\nBASE=http://localhost:8123\n");
                Assert.Equal("http://localhost:8123/", LauncherConfig.ResolveBase(live));

                File.WriteAllText(cfg, "BASE=http://other.example:8123/\n");
                Assert.Equal(live, LauncherConfig.ResolveBase(live));

                File.WriteAllText(cfg, "BASE=ftp://localhost/\n");
                Assert.Equal(live, LauncherConfig.ResolveBase(live));
            }
            finally
            {
                File.Delete(cfg);
            }
        }

        [Fact]
        public async Task LaunchGuardSendsItsTokenToTheConnectingClient()
        {
            using (LaunchGuard guard = LaunchGuard.Create())
            using (var client = new NamedPipeClientStream(".", guard.PipeName, PipeDirection.InOut))
            {
                Task waiting = Task.Run(() => guard.WaitForGame());
                client.Connect(10000);
                // The buffer is 64 bytes, but reading stops once 32 have arrived, so exactly 32
                // passes. A longer token arriving in one read would push read past 32 and fail the
                // assert.
                var token = new byte[64];
                int read = 0, n;
                while ((n = client.Read(token, read, token.Length - read)) > 0)
                {
                    read += n;
                    if (read >= 32)
                        break;
                }
                // WaitForGame must finish within 10 seconds after the token is read, or WaitAsync
                // throws.
                await waiting.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Equal(32, read);
            }
        }

        [Fact]
        public void HashHelpersGiveTheKnownDigests()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "abc");
                // These are the standard MD5 and SHA-256 digests of the ASCII text abc, in
                // lowercase hex.
                Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Network.GetMD5HashFromFile(path));
                Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Network.GetSha256HashFromFile(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RemoteContentParsesKeyValueLines()
        {
            // The comment, the line without '=' and the empty-key line are expected to be dropped,
            // and keys and values trimmed. Only the first '=' splits a line. title and TITLE count
            // as one key whose later line wins, giving 2 entries found under either case.
            var data = (Dictionary<string, string>)CallPrivate(typeof(RemoteContent), "Parse",
                "# megjegyzés\r\nSTATUS = ONLINE\nno key here\n=orphan\ntitle=Első\nTITLE=Második=2\n");
            Assert.Equal(2, data.Count);
            Assert.Equal("ONLINE", data["status"]);
            Assert.Equal("Második=2", data["TITLE"]);
        }

        [Fact]
        public void CountdownsShowDaysHoursOrMinutes()
        {
            // 93784 s is 1 day 2 h 3 min 4 s, and once there are days the seconds are dropped.
            // 7384 s is 2 h 3 min 4 s. 309 s is 5 min 9 s, with no hour part.
            Assert.Equal("1n 02ó 03p", CallPrivate(typeof(RemoteContent), "FormatRemaining", TimeSpan.FromSeconds(93784)));
            Assert.Equal("02ó 03p 04mp", CallPrivate(typeof(RemoteContent), "FormatRemaining", TimeSpan.FromSeconds(7384)));
            Assert.Equal("05p 09mp", CallPrivate(typeof(RemoteContent), "FormatRemaining", TimeSpan.FromSeconds(309)));
        }

        [Fact]
        public void RendererModeReadsTheFirstWordOrFallsBackToAuto()
        {
            string dir = Path.Combine(Path.GetTempPath(), "prisatec_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string cfg = Path.Combine(dir, "jalvotec_renderer.cfg");
            try
            {
                Assert.Equal("auto", CallPrivate(typeof(RendererSettings), "Read", dir));
                // Leading spaces are skipped and only the first word counts, lowercased. An
                // unrecognised word such as vulkan falls back to auto.
                File.WriteAllText(cfg, "  DX11 mert a dx9 fekete\n");
                Assert.Equal("dx11", CallPrivate(typeof(RendererSettings), "Read", dir));
                File.WriteAllText(cfg, "vulkan\n");
                Assert.Equal("auto", CallPrivate(typeof(RendererSettings), "Read", dir));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SelfUpdateKeyIsNotMatchedByALongerKey()
        {
            // URL_MIRROR comes first and starts with URL, so a prefix match would return the
            // mirror. The expected value also shows the trailing carriage return is removed.
            string text = "URL_MIRROR=http://mirror.example/x.exe\r\nVERSION=15\r\nURL=http://localhost/Patcher.exe\r\nSHA256=ab\r\n";
            Assert.Equal("http://localhost/Patcher.exe", CallPrivate(typeof(LauncherSelfRepair), "GetValue", text, "URL"));
        }
    }
}
