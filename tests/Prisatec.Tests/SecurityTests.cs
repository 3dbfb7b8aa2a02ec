/*
 * Checks LauncherSecurity's patch-list validation, the SHA-256 requirement for protected files,
 * and detection of an already running game client. Each manifest case puts one bad line after a
 * valid a.bin entry and expects that line's own error text. The protected-file and running-client
 * tests set up a real file or process and undo it in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using DorleNex.Components;
using Xunit;

namespace Prisatec.Tests
{
    public class SecurityTests
    {
        /// <summary>
        /// Mixing lowercase and uppercase hex means both cases must be accepted. Sha is the same
        /// text twice, giving the 64 digits a SHA-256 field needs.
        /// </summary>
        const string Md5 = "0123456789abcdef0123456789ABCDEF";
        const string Sha = Md5 + Md5;

        /// <summary>
        /// The cases, in order, are: no size field, a .. segment, and a rooted path. Then come a
        /// non-numeric size, a negative size, and A.BIN repeating a.bin regardless of case. Last
        /// are a 4-digit MD5 and a 32-digit value in the SHA-256 slot.
        /// </summary>
        [Theory]
        [InlineData("x.bin " + Md5, "Hibás patchlista-bejegyzés.")]
        [InlineData("data/../x.bin " + Md5 + " 5", "Érvénytelen fájlútvonal a patchlistában: data/../x.bin")]
        [InlineData("/x.bin " + Md5 + " 5", "Érvénytelen fájlútvonal a patchlistában: /x.bin")]
        [InlineData("x.bin " + Md5 + " abc", "Érvénytelen fájlméret a patchlistában: x.bin")]
        [InlineData("x.bin " + Md5 + " -1", "Érvénytelen fájlméret a patchlistában: x.bin")]
        [InlineData("A.BIN " + Md5 + " 5", "Duplikált fájl a patchlistában: A.BIN")]
        [InlineData("x.bin 0123 5", "Érvénytelen MD5 érték: x.bin")]
        [InlineData("x.bin " + Md5 + " 5 " + Md5, "Érvénytelen SHA-256 érték: x.bin")]
        public void ManifestRejectsEachBadLineWithItsOwnMessage(string line, string expected)
        {
            string error;
            Assert.False(LauncherSecurity.ValidatePatchManifest(new[] { "a.bin " + Md5 + " 1", line }, out error));
            Assert.Equal(expected, error);
        }

        [Fact]
        public void GoodManifestPassesAndSkipsBlankLines()
        {
            string error;
            // Empty and whitespace-only lines are skipped, size 0 and a subfolder path are valid,
            // and success leaves error as an empty string.
            Assert.True(LauncherSecurity.ValidatePatchManifest(new[] { "a.bin " + Md5 + " 1", "", "  ", "sub/b.bin " + Md5 + " 0 " + Sha }, out error));
            Assert.Equal("", error);
        }

        [Fact]
        public void ProtectedFilesNeedTheirListedSha256()
        {
            string name = "protected_" + Guid.NewGuid().ToString("N") + ".bin";
            // The protected file is looked for in the application base directory, so the test
            // creates and deletes it there.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            string[] old = Interface.ProtectedFiles;
            Interface.ProtectedFiles = new[] { name };
            try
            {
                string error;
                // Without a SHA-256 field the entry is rejected before the file's presence
                // matters.
                Assert.False(LauncherSecurity.ValidateProtectedFiles(new[] { name + " " + Md5 + " 3" }, out error));
                Assert.StartsWith("A patchlista nem tartalmaz SHA-256", error);

                Assert.False(LauncherSecurity.ValidateProtectedFiles(new[] { name + " " + Md5 + " 3 " + Sha }, out error));
                Assert.Equal("A védett fájl hiányzik: " + name, error);

                File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
                Assert.False(LauncherSecurity.ValidateProtectedFiles(new[] { name + " " + Md5 + " 3 " + Sha }, out error));
                Assert.Equal("A védett fájl integritása nem megfelelő: " + name, error);

                // Convert.ToHexString gives uppercase hex, which the check accepts.
                string right = Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 }));
                Assert.True(LauncherSecurity.ValidateProtectedFiles(new[] { name + " " + Md5 + " 3 " + right }, out error));
            }
            finally
            {
                Interface.ProtectedFiles = old;
                File.Delete(path);
            }
        }

        [Fact]
        public void OneRunningClientIsReported()
        {
            string dir = Path.Combine(Path.GetTempPath(), "prisatec_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The copy of /bin/sleep is named after Interface.exename without its extension, so
            // the running process carries that name. This requires a Unix system.
            string exe = Path.Combine(dir, Path.GetFileNameWithoutExtension(Interface.exename));
            File.Copy("/bin/sleep", exe);
            using (Process game = Process.Start(exe, "60"))
            {
                try
                {
                    string error;
                    Assert.True(LauncherSecurity.IsGameAlreadyRunning(out error));
                    Assert.StartsWith("Az Jalvotec2 kliens már fut.", error);
                }
                finally
                {
                    // The process is killed and waited for before the folder holding its
                    // executable is deleted.
                    Process.GetProcessById(game.Id).Kill();
                    game.WaitForExit();
                    Directory.Delete(dir, true);
                }
            }
        }
    }
}
