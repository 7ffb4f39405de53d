/*
 * Main picks one of three paths from the first command-line argument. One runs the UpdateForm and
 * LicensePipe self-tests and exits 0, or 2 if either throws. One tries to receive a license
 * through LicensePipe and exits 0 on success or 3 on failure or error. Otherwise it runs one
 * UpdateForm, guarded by a mutex tied to the install folder. Manifest only holds the parsed
 * values.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using App.Strings;

namespace App.Licensing
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == StringTable.ResourceString0())
            {
                try
                {
                    UpdateForm.SelfTest();
                    LicensePipe.SelfTest();
                    Environment.Exit(0);
                }
                catch { Environment.Exit(2); }
                return;
            }

            if (args.Length > 0 && (args[0] == StringTable.ResourceString1() || args[0] == StringTable.ResourceString2()))
            {
                try
                {
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    LicenseClient client = new LicenseClient(Path.Combine(baseDir, StringTable.ResourceString3()));
                    bool received = LicensePipe.TryReceiveLicense(baseDir, client);
                    // The status file is written whenever receiving fails, and always for the
                    // second argument form, even after success.
                    if (!received || args[0] == StringTable.ResourceString2()) LicensePipe.WriteStatusFile(baseDir);
                    Environment.Exit(received ? 0 : 3);
                }
                catch { Environment.Exit(3); }
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            bool createdNew;
            // The path is upper-cased before hashing, so two spellings of the same folder that
            // differ only in letter case give the same mutex name.
            string dirHash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(appDir.ToUpperInvariant()))).Replace(StringTable.ResourceString4(), StringTable.ResourceString5());
            // createdNew is false when another process already owns this name, meaning that
            // process runs from the same folder.
            using (new Mutex(true, StringTable.ResourceString6() + dirHash, out createdNew))
            {
                if (!createdNew) { MessageBox.Show(StringTable.ResourceString7(), StringTable.ResourceString8()); return; }
                try
                {
                    // Application.Run blocks until the form closes, so the mutex stays held for
                    // the whole session.
                    Application.Run(new UpdateForm(appDir));
                }
                catch (Exception)
                {
                    MessageBox.Show(StringTable.ResourceString9(), StringTable.ResourceString8());
                }
            }
        }
    }

    sealed class Manifest
    {
        /// <summary>
        /// Keys that differ only in letter case count as the same entry, so a later one replaces an
        /// earlier one.
        /// </summary>
        public Dictionary<string, string> Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Version ReleaseVersion; public string PackageName, DownloadUrl;
        public string DigestText;
        public byte[] Digest;
    }
}
