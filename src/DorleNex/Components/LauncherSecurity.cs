/*
 * Checks the patch list and local files before the game is started. ValidatePatchManifest reads
 * each non-blank line as space-separated name, MD5, size and an optional SHA-256, and stops at the
 * first bad line. ValidateProtectedFiles finds the SHA-256 for each name in
 * Interface.ProtectedFiles in the same lines and compares it with a hash of the file beside the
 * launcher. IsGameAlreadyRunning looks for a process named after Interface.exename. Each check
 * reports a problem through its out error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DorleNex.Components
{
    public static class LauncherSecurity
    {
        /// <summary>
        /// The checks run in the order path, size, duplicate, MD5, SHA-256, so a line with both a
        /// bad path and a bad hash reports the path; fields after the fourth are ignored.
        /// </summary>
        public static bool ValidatePatchManifest(string[] lines, out string error)
        {
            error = string.Empty;
            if (lines == null || lines.Length == 0)
            {
                error = "A biztonsági ellenőrzéshez nem érkezett patchlista.";
                return false;
            }

            // The comparison ignores case, matching Windows file names, so "A.dll" and "a.dll"
            // count as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < lines.Length; index++)
            {
                string raw = lines[index];
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                // Empty entries are dropped, so repeated spaces are accepted, but tabs are not
                // separators and a name containing a space splits into extra fields.
                string[] parts = raw.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3)
                {
                    error = "Hibás patchlista-bejegyzés.";
                    return false;
                }

                string fileName = parts[0].Trim();
                if (!IsSafeRelativePath(fileName))
                {
                    error = "Érvénytelen fájlútvonal a patchlistában: " + fileName;
                    return false;
                }

                long size;
                // Non-numeric or negative sizes are rejected; zero is allowed.
                if (!Int64.TryParse(parts[2], out size) || size < 0)
                {
                    error = "Érvénytelen fájlméret a patchlistában: " + fileName;
                    return false;
                }

                if (!seen.Add(fileName))
                {
                    error = "Duplikált fájl a patchlistában: " + fileName;
                    return false;
                }

                string md5 = parts[1].Trim();
                // An MD5 digest is 16 bytes, which is 32 hex characters.
                if (md5.Length != 32 || !IsHex(md5))
                {
                    error = "Érvénytelen MD5 érték: " + fileName;
                    return false;
                }

                // A three-field line passes without a SHA-256; protected files still need one for
                // ValidateProtectedFiles.
                if (parts.Length >= 4)
                {
                    string sha256 = parts[3].Trim();
                    if (sha256.Length != 64 || !IsHex(sha256))
                    {
                        error = "Érvénytelen SHA-256 érték: " + fileName;
                        return false;
                    }
                }
            }

            return true;
        }

        public static bool ValidateProtectedFiles(string[] lines, out string error)
        {
            error = string.Empty;
            foreach (string protectedFile in Interface.ProtectedFiles)
            {
                // The first line for this name with a well-formed hash is used.
                string expected = FindSha256(lines, protectedFile);
                if (string.IsNullOrWhiteSpace(expected))
                {
                    error = "A patchlista nem tartalmaz SHA-256 ellenőrzőösszeget a védett fájlhoz: " + protectedFile;
                    return false;
                }

                // The path is resolved against the executable's directory, not the working
                // directory.
                string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, protectedFile);
                if (!File.Exists(fullPath))
                {
                    error = "A védett fájl hiányzik: " + protectedFile;
                    return false;
                }

                // GetSha256 returns lowercase hex, and the comparison ignores case, so uppercase
                // hashes in the list still match.
                if (!String.Equals(GetSha256(fullPath), expected, StringComparison.OrdinalIgnoreCase))
                {
                    error = "A védett fájl integritása nem megfelelő: " + protectedFile;
                    return false;
                }
            }

            return true;
        }

        public static bool IsGameAlreadyRunning(out string error)
        {
            error = string.Empty;
            // GetProcessesByName expects the name without its ".exe" extension.
            string processName = Path.GetFileNameWithoutExtension(Interface.exename);
            Process[] items;
            try
            {
                // If processes cannot be listed, the game is treated as not running, so the launch
                // is not blocked.
                items = Process.GetProcessesByName(processName);
            }
            catch
            {
                return false;
            }

            // Any matching process is reported, so one open client stops a second launch.
            if (items != null && items.Length > 0)
            {
                error = "Az Jalvotec2 kliens már fut. Zárd be a futó klienst, majd indítsd újra a launchert.";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts only relative paths that stay inside the target folder: "data/x.pak" passes,
        /// while "C:\x", "\x", "../x" and "a/./b" fail.
        /// </summary>
        public static bool IsSafeRelativePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            // Forward slashes are turned into backslashes so that both separators go through the
            // same checks.
            string normalized = path.Replace('/', '\\');
            if (Path.IsPathRooted(normalized))
                return false;

            if (normalized.StartsWith("\\", StringComparison.Ordinal))
                return false;

            string[] parts = normalized.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                if (part == "." || part == "..")
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Lines with fewer than four fields, another name or a malformed hash are skipped; an
        /// empty string means no usable hash was found.
        /// </summary>
        private static string FindSha256(string[] lines, string fileName)
        {
            foreach (string raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                string[] parts = raw.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 4 && String.Equals(parts[0].Trim(), fileName, StringComparison.OrdinalIgnoreCase))
                {
                    string sha256 = parts[3].Trim();
                    if (sha256.Length == 64 && IsHex(sha256))
                        return sha256;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Both letter cases are accepted, and an empty string passes, so callers check the length
        /// first.
        /// </summary>
        private static bool IsHex(string value)
        {
            foreach (char c in value)
            {
                bool digit = c >= '0' && c <= '9';
                bool lower = c >= 'a' && c <= 'f';
                bool upper = c >= 'A' && c <= 'F';
                if (!digit && !lower && !upper)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The file is streamed through SHA-256, and the 32-byte digest is returned as 64 lowercase
        /// hex characters.
        /// </summary>
        private static string GetSha256(string filename)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(filename))
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder builder = new StringBuilder();
                foreach (byte value in hash)
                    builder.Append(value.ToString("x2"));
                return builder.ToString();
            }
        }
    }
}
