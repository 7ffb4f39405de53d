/*
 * Installs an update package in two phases. InstallPackage first checks the manifest root, the
 * three directories and every file entry, and reads each payload into memory to check it against
 * its SHA-256 hex digest from ComputeSha256Hex. Any failure in this phase throws before the
 * install directory changes. Only then does it apply the PendingFile list in manifest order,
 * writing through WriteFileAtomic or deleting, before it stores the version and deletes the
 * manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace App.Licensing
{
    internal static class PackageInstaller
    {
        /// <summary>
        /// Verifies a package manifest and every listed file's hash before anything
        /// touches the live tree. Targets that are directories or reparse points are refused.
        /// </summary>
        internal static void InstallPackage(string installDirectory, string dataDirectory, string manifestPath, HashSet<string> allowedFiles)
        {
            // DTDs are prohibited and no resolver is set, so the manifest cannot pull in external
            // entities; a document over 2,097,152 characters (2 × 1024 × 1024) fails while
            // loading.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2_097_152L };
            XElement root; using (var reader = XmlReader.Create(manifestPath, settings)) root = XDocument.Load(reader).Root;
            var packageName = root == null ? null : (string)root.Attribute(App.Strings.StringTable.ResourceString247());
            var versionText = root == null ? null : (string)root.Attribute(App.Strings.StringTable.ResourceString248());
            // Every failure here throws the same exception; packageName must pass the pattern
            // before it is joined onto dataDirectory.
            if (root == null || root.Name != App.Strings.StringTable.ResourceString249() || packageName == null || !Regex.IsMatch(packageName, App.Strings.StringTable.ResourceString250()) || !Version.TryParse(versionText, out var version))
                throw new Exception(App.Strings.StringTable.ResourceString251());
            var payloadDirectory = Path.Combine(dataDirectory, packageName);
            // Never operate through a reparse point / junction / symlink. The install tree,
            // the data directory and the extracted payload are all checked.
            foreach (var directory in new[] { installDirectory, dataDirectory, payloadDirectory })
                if (!Directory.Exists(directory) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    throw new Exception(App.Strings.StringTable.ResourceString252());
            // seen ignores case, so entries "a.dll" and "A.DLL" count as duplicates and the second
            // throws.
            var pendingFiles = new List<PendingFile>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var element in root.Elements())
            {
                var fileName = (string)element.Attribute(App.Strings.StringTable.ResourceString46());
                var action = (string)element.Attribute(App.Strings.StringTable.ResourceString253());
                var hash = (string)element.Attribute(App.Strings.StringTable.ResourceString254());
                // An entry must be a childless element of the expected name, with a bare file name
                // that has no slash, backslash, colon or NUL and is in allowedFiles, and one of
                // the two known actions. The count is checked before adding, so the 513th entry
                // throws.
                if (element.Name != App.Strings.StringTable.ResourceString45() || element.HasElements || fileName == null || fileName != Path.GetFileName(fileName) || fileName.IndexOfAny(new[] { '/', '\\', ':', '\0' }) >= 0 || !allowedFiles.Contains(fileName) || !seen.Add(fileName) || (action != App.Strings.StringTable.ResourceString255() && action != App.Strings.StringTable.ResourceString256()) || pendingFiles.Count >= 512) throw new Exception(App.Strings.StringTable.ResourceString257());
                var targetPath = Path.Combine(installDirectory, fileName);
                if (Directory.Exists(targetPath) || (File.Exists(targetPath) && (File.GetAttributes(targetPath) & FileAttributes.ReparsePoint) != 0)) throw new Exception(App.Strings.StringTable.ResourceString258());
                // The first action means write the payload; the other means delete, and a delete
                // entry may not carry a non-empty hash.
                var pending = new PendingFile { Path = targetPath, HasContent = action == App.Strings.StringTable.ResourceString255() };
                if (pending.HasContent)
                {
                    var sourcePath = Path.Combine(payloadDirectory, fileName);
                    if (hash == null || !Regex.IsMatch(hash, App.Strings.StringTable.ResourceString183()) || !File.Exists(sourcePath) || (File.GetAttributes(sourcePath) & FileAttributes.ReparsePoint) != 0) throw new Exception(App.Strings.StringTable.ResourceString259());
                    pending.Content = File.ReadAllBytes(sourcePath);
                    // The comparison is ordinal against lower-case hex, so a hash written in upper
                    // case never matches.
                    if (ComputeSha256Hex(pending.Content) != hash) throw new Exception(App.Strings.StringTable.ResourceString260());
                }
                else if (!string.IsNullOrEmpty(hash)) throw new Exception(App.Strings.StringTable.ResourceString261());
                pendingFiles.Add(pending);
            }
            if (pendingFiles.Count == 0) throw new Exception(App.Strings.StringTable.ResourceString262());
            // Deletes of files that are already gone are skipped. If a write throws, earlier files
            // stay applied and the manifest is kept.
            foreach (var file in pendingFiles)
                if (file.HasContent) WriteFileAtomic(file.Path, file.Content);
                else if (File.Exists(file.Path)) File.Delete(file.Path);
            // Write the version only after every package file is committed, then consume the manifest.
            WriteFileAtomic(Path.Combine(dataDirectory, App.Strings.StringTable.ResourceString79()), Encoding.UTF8.GetBytes(version.ToString()));
            File.Delete(manifestPath);
        }

        /// <summary>
        /// Hashes the whole array at once, formats the 32 digest bytes with BitConverter and
        /// lower-cases the result.
        /// </summary>
        internal static string ComputeSha256Hex(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace(App.Strings.StringTable.ResourceString4(), App.Strings.StringTable.ResourceString5()).ToLowerInvariant(); }
        private static void WriteFileAtomic(string path, byte[] bytes)
        {
            // A fresh GUID suffix keeps CreateNew from colliding, and placing the temp file beside
            // the target keeps Replace or Move within one directory.
            var tempPath = path + App.Strings.StringTable.ResourceString263() + Guid.NewGuid().ToString(App.Strings.StringTable.ResourceString24());
            // Flush(true) forces the bytes to disk before the swap. If any step throws, the
            // finally block removes the leftover temp file.
            try { using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } if (File.Exists(path)) File.Replace(tempPath, path, null); else File.Move(tempPath, path); }
            finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
        }

        /// <summary>
        /// Content stays null for delete entries.
        /// </summary>
        private sealed class PendingFile { internal string Path; internal byte[] Content; internal bool HasContent; }
    }
}
