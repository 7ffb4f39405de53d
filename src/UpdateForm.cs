/*
 * The main window. It keeps the licence active through LicenseClient (stored key, key prompt,
 * refresh timer), shares it with LicensePipe, hides to the tray through TrayController, and
 * checks the update feed named in App.config, installing a newer package with
 * PackageInstaller.InstallPackage.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using App.Strings;

namespace App.Licensing
{
    /// <summary>
    /// Everything runs on the UI thread. The Shown event starts the first activation, each
    /// activation restarts refreshTimer, and each tick activates the stored key again, so the
    /// licence is renewed in a loop that stops when the stored key is absent or unreadable, or when
    /// the form closes. The update button runs a blocking feed check.
    /// </summary>
    sealed class UpdateForm : Form
    {
        /// <summary>
        /// Install folder for updates and the folder LicenseClient keeps its state in; created in
        /// the constructor, because CheckForUpdates lists its files.
        /// </summary>
        private readonly string productDir;
        /// <summary>
        /// Holds version.txt and the unpacked packages.
        /// </summary>
        private readonly string dataDir;
        /// <summary>
        /// Null when LicenseClient or LicensePipe failed to build; the Shown handler checks it, and
        /// every other licence path runs only after an activation, which needs it.
        /// </summary>
        private readonly LicenseClient client;
        /// <summary>
        /// Stays null if either constructor throws; FormClosed disposes it only when it is set.
        /// </summary>
        private readonly LicensePipe pipe;
        private readonly Label licenceLabel = new Label();
        private readonly Label updateLabel = new Label();
        /// <summary>
        /// Used one-shot: the tick handler stops it, and Activate sets a new interval and starts it
        /// again.
        /// </summary>
        private readonly Timer refreshTimer = new Timer();

        internal UpdateForm(string appDir)
        {
            Text = StringTable.ResourceString8();
            ClientSize = new Size(490, 150);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(255, 249, 244);
            Font = new Font(StringTable.ResourceString13(), 10);

            licenceLabel.Location = new Point(15, 15); licenceLabel.Size = new Size(460, 40);
            licenceLabel.Text = StringTable.ResourceString277();
            updateLabel.Location = new Point(15, 60); updateLabel.Size = new Size(460, 40);
            Button keyButton = new Button();
            keyButton.Text = StringTable.ResourceString278(); keyButton.Location = new Point(15, 105); keyButton.Size = new Size(200, 32);
            keyButton.Click += delegate { PromptAndActivate(); };
            Button updateButton = new Button();
            updateButton.Text = StringTable.ResourceString279(); updateButton.Location = new Point(275, 105); updateButton.Size = new Size(200, 32);
            updateButton.Click += delegate { RunUpdateCheck(); };
            Controls.Add(licenceLabel); Controls.Add(updateLabel); Controls.Add(keyButton); Controls.Add(updateButton);

            // Both folders are created before LicenseClient receives productDir and before any
            // update lists the install folder.
            productDir = Path.Combine(appDir, StringTable.ResourceString3());
            dataDir = Path.Combine(appDir, StringTable.ResourceString286());
            Directory.CreateDirectory(productDir);
            Directory.CreateDirectory(dataDir);
            try
            {
                client = new LicenseClient(productDir);
                // The pipe receives the GetValidCache method as a delegate rather than a result,
                // so it can read the licence state current at each call.
                pipe = new LicensePipe(appDir, client.GetValidCache);
            }
            catch (Exception ex)
            {
                // Without a machine id or the user's SID no licence can be held or shared; the
                // window still opens with the reason shown and the licence actions off.
                client = null;
                licenceLabel.Text = ex.Message;
                keyButton.Enabled = false;
            }
            new TrayController(this);

            // Stopping first makes each tick a single attempt; Activate restarts the timer after
            // any attempt, while a missing or unreadable key leaves it stopped.
            refreshTimer.Tick += delegate { refreshTimer.Stop(); ActivateStoredKey(); };
            // On first display the stored key is tried; when there is none, or it cannot be read,
            // the user is asked for a key.
            Shown += delegate { if (client != null && !ActivateStoredKey()) PromptAndActivate(); };
            FormClosed += delegate { if (pipe != null) pipe.Dispose(); refreshTimer.Dispose(); };
        }

        // False when no key is stored, so the caller may ask for one.
        private bool ActivateStoredKey()
        {
            string key;
            // A read failure is shown on the licence line and treated like no stored key.
            try { key = client.ReadStoredToken(); }
            catch (Exception ex) { licenceLabel.Text = ex.Message; return false; }
            if (key == StringTable.ResourceString5()) return false;
            Activate(key);
            return true;
        }

        private void PromptAndActivate()
        {
            // Null means the prompt was cancelled; the label is then redrawn from the licence
            // already held, which is left unchanged.
            string key = LicenseClient.PromptForKey(this);
            if (key == null) { ShowLicence(); return; }
            Activate(key);
        }

        private void Activate(string key)
        {
            try
            {
                // The key is stored only after ActivateKey returns, so a refused key is never
                // kept; a retryable failure stores it in the catch so the next tick can try it
                // again.
                client.ActivateKey(key);
                client.StoreToken(key);
                ShowLicence();
            }
            catch (LicenseException ex)
            {
                // A refusal drops the licence; an unreachable service keeps the key for the retry.
                if (ex.IsFatal) client.ResetLicense(); else client.StoreToken(key);
                licenceLabel.Text = ex.Message;
            }
            catch (Exception ex) { licenceLabel.Text = ex.Message; }
            // Reached after success and after every caught failure, so the timer runs again; the
            // delay is read only after the attempt.
            refreshTimer.Interval = client.RetryDelayMilliseconds;
            refreshTimer.Start();
        }

        private void ShowLicence()
        {
            LicenseToken licence = client.VerifiedLicense;
            // Licensed only while a verified token exists and the cache is still valid. The time
            // shown is ExpiresAt, which the tests show is the reply's refresh time rather than the
            // hard expiry, converted from Unix seconds to local time.
            licenceLabel.Text = licence != null && client.IsCacheValid
                ? StringTable.ResourceString275() + licence.LicenseId + StringTable.ResourceString276() + DateTimeOffset.FromUnixTimeSeconds(licence.ExpiresAt).LocalDateTime.ToString(StringTable.ResourceString207())
                : StringTable.ResourceString277();
        }

        private void RunUpdateCheck()
        {
            updateLabel.Text = StringTable.ResourceString280();
            // Refresh repaints the label now, because the check below downloads on the UI thread
            // and no paint runs until it returns.
            updateLabel.Refresh();
            // Any failure, including a missing UpdateFeedUrl setting, becomes the status text
            // instead of escaping the click handler.
            try { updateLabel.Text = CheckForUpdates(ConfigurationManager.AppSettings[StringTable.ResourceString264()], productDir, dataDir); }
            catch (Exception ex) { updateLabel.Text = ex.Message; }
        }

        /// <summary>
        /// Reads the feed into a Manifest; when its version is newer than the installed one,
        /// downloads the package, checks its SHA-256, unpacks it into dataDirectory and installs
        /// it into installDirectory. Returns the text for the status line; throws on any failure.
        /// </summary>
        internal static string CheckForUpdates(string feedUrl, string installDirectory, string dataDirectory)
        {
            Manifest manifest = new Manifest();
            using (WebClient web = new WebClient())
            {
                XElement feed = LicenseParser.ParseXmlStrict(web.DownloadData(feedUrl)).Root;
                foreach (XElement entry in feed.Elements(StringTable.ResourceString45()))
                {
                    string name = (string)entry.Attribute(StringTable.ResourceString46());
                    // Entries without a name are skipped, a repeated name keeps the last value,
                    // and values are trimmed, so whitespace around them in the feed is ignored.
                    if (name != null) manifest.Metadata[name] = entry.Value.Trim();
                }
                string versionText, digestText;
                manifest.Metadata.TryGetValue(StringTable.ResourceString265(), out versionText);
                manifest.Metadata.TryGetValue(StringTable.ResourceString266(), out manifest.PackageName);
                manifest.Metadata.TryGetValue(StringTable.ResourceString267(), out manifest.DownloadUrl);
                manifest.Metadata.TryGetValue(StringTable.ResourceString268(), out digestText);
                // Lowercased so that the pattern check and the byte conversion below accept a
                // digest in either case.
                manifest.DigestText = digestText == null ? null : digestText.ToLowerInvariant();
                // The package name is joined onto dataDirectory, so it must pass the same pattern
                // as in the package manifest.
                if (!Version.TryParse(versionText, out manifest.ReleaseVersion) || manifest.PackageName == null || !Regex.IsMatch(manifest.PackageName, StringTable.ResourceString250())
                    || string.IsNullOrEmpty(manifest.DownloadUrl) || manifest.DigestText == null || !Regex.IsMatch(manifest.DigestText, StringTable.ResourceString183()))
                    throw new Exception(StringTable.ResourceString269());
                // Each pair of hex characters becomes one byte, 32 in all; a digest starting 0a1f
                // gives 0x0A and 0x1F as its first bytes. The pattern check above ensures all 64
                // characters are valid.
                manifest.Digest = Enumerable.Range(0, 32).Select(i => Convert.ToByte(manifest.DigestText.Substring(i * 2, 2), 16)).ToArray();

                string versionFile = Path.Combine(dataDirectory, StringTable.ResourceString79());
                // No version file means nothing is installed yet, so any feed version is
                // installed; a version file that does not parse makes Version.Parse throw, which
                // ends the check.
                Version installed = File.Exists(versionFile) ? Version.Parse(File.ReadAllText(versionFile)) : null;
                // An equal version counts as up to date, so the same feed installs only once.
                if (installed != null && manifest.ReleaseVersion <= installed)
                    return StringTable.ResourceString273() + installed;

                byte[] package = web.DownloadData(manifest.DownloadUrl);
                // The digest is checked on the bytes in memory before anything is written to disk,
                // so a mismatched package leaves both folders untouched.
                using (SHA256 sha = SHA256.Create())
                    if (!sha.ComputeHash(package).SequenceEqual(manifest.Digest)) throw new Exception(StringTable.ResourceString271());
                string payloadDirectory = Path.Combine(dataDirectory, manifest.PackageName);
                // Clearing the previous unpack of the same package keeps stale files from mixing
                // with the new ones; ExtractToDirectory would also throw on files that already
                // exist.
                if (Directory.Exists(payloadDirectory)) Directory.Delete(payloadDirectory, true);
                using (ZipArchive zip = new ZipArchive(new MemoryStream(package))) zip.ExtractToDirectory(payloadDirectory);
                // Only names already in the top level of the install folder are offered to the
                // installer, compared without case; per the tests, a write entry for any other
                // name is refused.
                HashSet<string> allowedFiles = new HashSet<string>(Directory.GetFiles(installDirectory).Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
                PackageInstaller.InstallPackage(installDirectory, dataDirectory, Path.Combine(payloadDirectory, StringTable.ResourceString270()), allowedFiles);
                // The status text takes the version from the file the installer wrote, not from
                // the feed.
                return StringTable.ResourceString272() + File.ReadAllText(versionFile);
            }
        }

        /// <summary>
        /// Writes a package zip holding one file and its manifest, and a feed naming it by file://
        /// address, into folder; returns the feed's address.
        /// </summary>
        internal static string WritePackageFeed(string folder, string fileName, byte[] content, Version version)
        {
            string zipPath = Path.Combine(folder, StringTable.ResourceString287());
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                using (Stream s = zip.CreateEntry(fileName).Open()) s.Write(content, 0, content.Length);
                // The package manifest lists the single file as a write entry with the hash of its
                // content, and names the package selftest, which passes the package name pattern.
                using (Stream s = zip.CreateEntry(StringTable.ResourceString270()).Open())
                    new XElement(StringTable.ResourceString249(), new XAttribute(StringTable.ResourceString247(), StringTable.ResourceString288()), new XAttribute(StringTable.ResourceString248(), version),
                        new XElement(StringTable.ResourceString45(), new XAttribute(StringTable.ResourceString46(), fileName), new XAttribute(StringTable.ResourceString253(), StringTable.ResourceString255()),
                            new XAttribute(StringTable.ResourceString254(), PackageInstaller.ComputeSha256Hex(content)))).Save(s);
            }
            // The feed's digest is taken from the zip file read back after the using block
            // disposed the archive, since only then is the archive complete on disk.
            string feedPath = Path.Combine(folder, StringTable.ResourceString284());
            new XElement(StringTable.ResourceString285(),
                FeedEntry(StringTable.ResourceString265(), version.ToString()), FeedEntry(StringTable.ResourceString266(), StringTable.ResourceString288()),
                FeedEntry(StringTable.ResourceString267(), new Uri(zipPath).AbsoluteUri), FeedEntry(StringTable.ResourceString268(), PackageInstaller.ComputeSha256Hex(File.ReadAllBytes(zipPath)))).Save(feedPath);
            // A file URI, which WebClient.DownloadData in CheckForUpdates reads like a web
            // address.
            return new Uri(feedPath).AbsoluteUri;
        }

        private static XElement FeedEntry(string name, string value) { return new XElement(StringTable.ResourceString45(), new XAttribute(StringTable.ResourceString46(), name), value); }

        internal static void SelfTest()
        {
            // A fresh folder per run, removed in finally even when the check throws.
            string root = Path.Combine(Path.GetTempPath(), StringTable.ResourceString282() + Guid.NewGuid().ToString(StringTable.ResourceString24()));
            string installDirectory = Path.Combine(root, StringTable.ResourceString3()), dataDirectory = Path.Combine(root, StringTable.ResourceString286());
            try
            {
                Directory.CreateDirectory(installDirectory);
                Directory.CreateDirectory(dataDirectory);
                // The file must already be in the install folder for the package to replace it.
                string target = Path.Combine(installDirectory, StringTable.ResourceString283());
                File.WriteAllBytes(target, new byte[0]);
                // Random 16 bytes, so the comparison below cannot pass on leftover content.
                byte[] content = Guid.NewGuid().ToByteArray();
                Version version = new Version(1, 0);
                CheckForUpdates(WritePackageFeed(root, StringTable.ResourceString283(), content, version), installDirectory, dataDirectory);
                // The version file must hold exactly 1.0, the text of new Version(1, 0).
                if (!File.ReadAllBytes(target).SequenceEqual(content) || File.ReadAllText(Path.Combine(dataDirectory, StringTable.ResourceString79())) != version.ToString())
                    throw new Exception(StringTable.ResourceString281());
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
