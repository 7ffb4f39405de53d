/*
 * Activates a license key with an online service, verifies the signed answer, and lets other local
 * instances reuse that answer. LicenseClient.ActivateKey posts the key, a fingerprint of this
 * machine and user, and a fresh random nonce, then reads a size-limited reply.
 * LicenseParser.ParseLicense checks the reply's RSA signature and the payload's identity and time
 * fields; on success the client keeps the token and a CachedResponse whose lifetime is timed on a
 * Stopwatch, not the wall clock. LicensePipe serves that cached reply over a named pipe only the
 * current user can open, and TryReceiveLicense in another instance checks that the server runs the
 * same executable before re-verifying the reply through ApplyLicense. Keys are stored encrypted
 * with DPAPI for the current user, and TrayController hides a minimized form to the notification
 * area.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using App.Strings;

namespace App.Licensing
{
    // tells a rejection by the server (fatal) apart from a server that could not be reached
    sealed class LicenseException : Exception
    {
        /// <summary>
        /// True for a key or reply that is bad in itself: bad key format, an oversized or
        /// unverifiable body, an already stale answer, or a 400 or 403 status. False for any other
        /// status and for network failures that never produced such an answer.
        /// </summary>
        internal readonly bool IsFatal;
        internal LicenseException(string message, bool isFatal) : base(message) { IsFatal = isFatal; }
    }

    /// <summary>
    /// All times are Unix seconds read from the signed payload; ExpiresAt holds the payload's
    /// refresh-after value, and HardExpiresAt holds its final expiry.
    /// </summary>
    sealed class LicenseToken
    {
        internal long IssuedAt;
        internal long ExpiresAt;
        internal long HardExpiresAt;
        internal string LicenseId;
    }

    static class LicenseParser
    {
        /// <summary>
        /// Also the ceiling, in seconds, for the refresh timer delay in
        /// LicenseClient.ToDelayMilliseconds.
        /// </summary>
        internal const int BaseLifetimeSeconds = 8 * 3600;   // 8 hours
        /// <summary>
        /// The largest allowed gap between issue time and refresh-after when the payload carries
        /// the marker attribute value checked in ParseLicense; without it the gap may be at most
        /// 120 seconds.
        /// </summary>
        internal const int ExtendedLifetimeSeconds = 8 * 3600 + 120; // 8 h + 2 min
        internal const string FormatVersion = "8h-v1";

        // the body holds a base64 payload and a base64 signature; the signature covers the payload bytes
        internal static LicenseToken ParseLicense(byte[] body, string publicKey, string clientId, string nonce, long now, bool ignoreIssuedAt = false)
        {
            // The 64 KiB cap matches the read limits in ActivateKey and TryReceiveLicense, so a
            // body either path accepts is not rejected here for size.
            if (body == null || body.Length > 64 * 1024)
            {
                throw new Exception(StringTable.ResourceString162());
            }

            XDocument resp = ParseXmlStrict(body);
            XElement replyRoot = resp.Root;
            // The envelope must have exactly two child elements, one payload and one signature, so
            // duplicates or extra elements cannot leave doubt about which bytes were signed.
            if (replyRoot == null || replyRoot.Name != StringTable.ResourceString33() || System.Linq.Enumerable.Count(replyRoot.Elements()) != 2
                || System.Linq.Enumerable.Count(replyRoot.Elements(StringTable.ResourceString35())) != 1 || System.Linq.Enumerable.Count(replyRoot.Elements(StringTable.ResourceString36())) != 1)
            {
                throw new Exception(StringTable.ResourceString163());
            }
            // Invalid base64 throws FormatException, which callers handle like every other parse
            // failure.
            byte[] payload = Convert.FromBase64String((string)replyRoot.Element(StringTable.ResourceString35()));
            byte[] sig = Convert.FromBase64String((string)replyRoot.Element(StringTable.ResourceString36()));

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key from being saved in a key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                // The signature is checked over the raw payload bytes before they are parsed, so
                // the inner XML is read only once the signature has passed.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID(StringTable.ResourceString39()), sig))
                {
                    throw new Exception(StringTable.ResourceString164());
                }
            }

            XDocument doc = ParseXmlStrict(payload);
            XElement root = doc.Root;
            Guid licId;
            long issuedAt, refreshAfter, expireAt;
            // The payload root must be an element without children and carry a GUID license id.
            // Its client and nonce attributes must equal this machine's and user's fingerprint and
            // the nonce of this request exactly, which ties a reply to one user and one request.
            // The issue time must not be negative and may lie at most 300 seconds ahead of now, to
            // allow for clock drift.
            if (root == null || root.Name != StringTable.ResourceString165() || root.HasElements
                || !Guid.TryParse((string)root.Attribute(StringTable.ResourceString166()), out licId)
                || (string)root.Attribute(StringTable.ResourceString167()) != clientId
                || (string)root.Attribute(StringTable.ResourceString168()) != nonce
                || !long.TryParse((string)root.Attribute(StringTable.ResourceString169()), out issuedAt)
                || !long.TryParse((string)root.Attribute(StringTable.ResourceString170()), out refreshAfter)
                || !long.TryParse((string)root.Attribute(StringTable.ResourceString171()), out expireAt)
                || issuedAt < 0 || issuedAt > now + 300)
            {
                throw new Exception(StringTable.ResourceString174());
            }
            // ActivateKey leaves ignoreIssuedAt false, so a fresh reply must also be at most 300
            // seconds old; ApplyLicense passes true because a reply passed on over the pipe may be
            // older.
            if (!ignoreIssuedAt && issuedAt < now - 300)
            {
                throw new Exception(StringTable.ResourceString174());
            }
            // Refresh-after must come after the issue time and within the lifetime cap, no later
            // than the final expiry, and still in the future. Example: issued at 1000 without the
            // marker, the cap is 1120; with the marker it is 1000 + 28920 = 29920. A reply checked
            // at now = 1200 without the marker fails because refresh-after is at most 1120.
            if (refreshAfter <= issuedAt
                || refreshAfter > issuedAt + ((string)root.Attribute(StringTable.ResourceString172()) == StringTable.ResourceString173() ? ExtendedLifetimeSeconds : 120)
                || refreshAfter > expireAt || refreshAfter <= now)
            {
                throw new Exception(StringTable.ResourceString174());
            }
            // ExpiresAt receives the refresh-after value, not the final expiry.
            return new LicenseToken { LicenseId = licId.ToString(), IssuedAt = issuedAt, ExpiresAt = refreshAfter, HardExpiresAt = expireAt };
        }

        /// <summary>
        /// DTDs are refused and there is no resolver, so no entities are expanded and no outside
        /// resources are fetched. Documents over 65536 characters are rejected.
        /// </summary>
        internal static XDocument ParseXmlStrict(byte[] bytes)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            settings.MaxCharactersInDocument = 65536;
            using (MemoryStream ms = new MemoryStream(bytes))
            using (XmlReader xr = XmlReader.Create(ms, settings))
            {
                return XDocument.Load(xr);
            }
        }
    }

    /// <summary>
    /// Holds this user's fingerprint, the public key used for verification, and the most recent
    /// verified reply along with its monotonic deadline.
    /// </summary>
    sealed class LicenseClient
    {
        private const string VerifyUrl = "https://license-service.example/verify";

        /// <summary>
        /// File that holds the DPAPI-protected key, placed in the folder passed to the constructor.
        /// </summary>
        readonly string cachePath;
        /// <summary>
        /// Set only by ActivateKey after every check passes, and cleared by ResetLicense;
        /// ApplyLicense leaves it unchanged.
        /// </summary>
        internal LicenseToken VerifiedLicense;
        readonly string clientIdHex;
        /// <summary>
        /// Starts when the client is built; CachedResponse.ValidUntil is stored in seconds on this
        /// clock, so changing the system clock neither extends nor shortens the cache.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch monotonicTime = System.Diagnostics.Stopwatch.StartNew();
        private readonly string publicKeyXml;
        /// <summary>
        /// Volatile, and each reader copies it once into a local, so its null check and later use
        /// refer to the same object even if another thread replaces it.
        /// </summary>
        private volatile CachedResponse cache;

        // milliseconds until the next scheduled refresh, clamped so the timer stays sane
        internal int RetryDelayMilliseconds
        {
            get
            {
                CachedResponse c = cache;
                // With no cache the answer is one minute; otherwise it is the time left on the
                // monotonic clock, passed through ToDelayMilliseconds.
                return c == null ? 60 * 1000 : ToDelayMilliseconds(c.ValidUntil - monotonicTime.Elapsed.TotalSeconds);
            }
        }
        internal static int ToDelayMilliseconds(double secondsRemaining)
        {
            // Aims one minute before the deadline and clamps the result to between 1 second and 8
            // hours. Example: 3600 s left gives (3600 − 60) × 1000 = 3,540,000 ms; 30 s left goes
            // negative and becomes 1000 ms; 40,000 s left is cut to 28,800,000 ms, which fits in
            // an int.
            return (int)Math.Max(1 * 1000, Math.Min(LicenseParser.BaseLifetimeSeconds * 1000d, (secondsRemaining - 60) * 1000d));
        }

        internal bool IsCacheValid
        {
            get
            {
                CachedResponse c = cache;
                return c != null && monotonicTime.Elapsed.TotalSeconds < c.ValidUntil;
            }
        }

        internal CachedResponse GetValidCache()
        {
            CachedResponse c = cache;
            // Runs the same strict less-than test as IsCacheValid on one snapshot, so the caller
            // gets exactly the object that passed the test, or null.
            return (c != null && monotonicTime.Elapsed.TotalSeconds < c.ValidUntil) ? c : null;
        }
        internal string GetFingerprint { get { return clientIdHex; } }

        /// <summary>
        /// Only verifies: the parsed token is discarded, so a success leaves VerifiedLicense and
        /// the cache unchanged and a failure shows up as an exception.
        /// </summary>
        internal void ApplyLicense(byte[] body, string nonce)
        {
            LicenseParser.ParseLicense(body, publicKeyXml, clientIdHex, nonce, UnixNow(), true);
        }

        internal LicenseClient(string cacheDirectory) : this(cacheDirectory, null) { }
        internal LicenseClient(string cacheDirectory, string publicKeyXml)
        {
            // The embedded resource stream is opened even when a public key is passed in, so the
            // resource must be present in both cases.
            cachePath = Path.Combine(cacheDirectory, StringTable.ResourceString175());
            using (StreamReader sr = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream(StringTable.ResourceString176())))
            {
                this.publicKeyXml = publicKeyXml ?? sr.ReadToEnd();
            }
            string idValue;
            // Reads a string value from the 64-bit view of HKLM; a missing key, missing value or
            // non-string value gives null and the constructor throws.
            using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
            using (Microsoft.Win32.RegistryKey k = baseKey.OpenSubKey(StringTable.ResourceString177()))
            { idValue = k == null ? null : k.GetValue(StringTable.ResourceString178()) as string; }
            if (string.IsNullOrWhiteSpace(idValue))
            {
                throw new Exception(StringTable.ResourceString179());
            }
            using (SHA256 sha = SHA256.Create())
            {
                // The fingerprint is the SHA-256 hash of a fixed prefix, the machine value, a
                // separator and the current user's SID, written as 64 hex characters, so two users
                // on one machine get different fingerprints.
                clientIdHex = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(StringTable.ResourceString180() + idValue + StringTable.ResourceString181() + WindowsIdentity.GetCurrent().User.Value)));
            }
        }

        internal string ReadStoredToken()
        {
            // A missing file is not an error; the method returns a fixed resource string instead
            // of null.
            if (!File.Exists(cachePath))
            {
                return StringTable.ResourceString5();
            }
            try
            {
                // Only the same Windows user can decrypt the file; any read or decrypt failure
                // becomes one generic exception, and the original error is dropped.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(cachePath), null, DataProtectionScope.CurrentUser));
            }
            catch
            {
                throw new Exception(StringTable.ResourceString182());
            }
        }

        internal void StoreToken(string key)
        {
            byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser);
            // Writes to a temporary file next to the target and then swaps it in, so a failure
            // during the write leaves the earlier file in place.
            string tmp = cachePath + StringTable.ResourceString104();
            File.WriteAllBytes(tmp, enc);
            if (File.Exists(cachePath)) { File.Replace(tmp, cachePath, null); }
            else { File.Move(tmp, cachePath); }
        }

        internal void ResetLicense()
        {
            // Drops only the in-memory state; the stored key file is kept.
            cache = null;
            VerifiedLicense = null;
        }

        internal void ActivateKey(string key)
        {
            // The same pattern is used in TryReceiveLicense to check the nonce received over the
            // pipe.
            if (key == null || !Regex.IsMatch(key, StringTable.ResourceString183()))
            {
                throw new LicenseException(StringTable.ResourceString184(), true);
            }
            // 32 random bytes give a 64-character hex nonce. The service must echo it back, so a
            // recorded reply to an earlier request fails the nonce check in ParseLicense.
            byte[] nonce = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(nonce);
            }
            string nonceHex = Hex(nonce);

            byte[] postData = Encoding.UTF8.GetBytes(StringTable.ResourceString185() + key + StringTable.ResourceString186() + clientIdHex + StringTable.ResourceString187() + nonceHex + StringTable.ResourceString188());

            // Adds TLS 1.2 to the protocols already enabled for the whole process, without
            // removing any.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(StringTable.ResourceString189());
            req.Method = StringTable.ResourceString190();
            req.ContentType = StringTable.ResourceString191();
            req.Timeout = 15 * 1000;
            req.ReadWriteTimeout = 15 * 1000;
            // Redirects are not followed; one ends either at the non-OK status check or in the
            // WebException handler, and both give a non-fatal exception.
            req.AllowAutoRedirect = false;
            req.ContentLength = postData.Length;

            // measure from when the request starts, so the validity window below is
            // anchored closer to the server's clock
            TimeSpan sinceStart = monotonicTime.Elapsed;
            // Taken before any bytes are sent, so time spent on the request counts against the
            // reply's validity.
            double requestStart = sinceStart.TotalSeconds;
            try
            {
                using (Stream reqStream = req.GetRequestStream())
                {
                    reqStream.Write(postData, 0, postData.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK)
                    {
                        throw new LicenseException(StringTable.ResourceString192(), false);
                    }
                    using (Stream s = resp.GetResponseStream())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        byte[] buf = new byte[4096];
                        int r;
                        while ((r = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Checks before writing each chunk, so the buffer never grows past 64
                            // KiB; at 63 KiB, one more full 4096-byte chunk already throws.
                            if (ms.Length + r > 64 * 1024) { throw new LicenseException(StringTable.ResourceString193(), true); }
                            ms.Write(buf, 0, r);
                        }
                        LicenseToken vl;
                        try
                        {
                            // Any parse or signature failure is reported as one fatal
                            // LicenseException; the default ignoreIssuedAt of false holds the
                            // issue time to within 300 seconds of now.
                            vl = LicenseParser.ParseLicense(ms.ToArray(), publicKeyXml, clientIdHex, nonceHex, UnixNow());
                        }
                        catch
                        {
                            throw new LicenseException(StringTable.ResourceString194(), true);
                        }
                        // validity counted from the request start, capped by the time left until expiry
                        double graceLeft = Math.Min((vl.ExpiresAt - vl.IssuedAt), (vl.ExpiresAt - UnixNow()));
                        // If the round trip took longer than that window, the reply has already
                        // lapsed and is rejected.
                        if (requestStart + graceLeft <= monotonicTime.Elapsed.TotalSeconds)
                        {
                            throw new LicenseException(StringTable.ResourceString195(), true);
                        }
                        // The token and the cache are published together, only after every check
                        // has passed.
                        VerifiedLicense = vl;
                        CachedResponse cs = new CachedResponse();
                        // The whole signed envelope is cached, so a receiving instance can run the
                        // same ParseLicense checks on it.
                        cs.Payload = ms.ToArray(); cs.Nonce = nonceHex; cs.ValidUntil = requestStart + graceLeft;
                        cache = cs;
                    }
                }
            }
            catch (WebException webEx)
            {
                // Only WebException is caught here, so a LicenseException thrown inside the try
                // passes through unchanged.
                HttpWebResponse hr = webEx.Response as HttpWebResponse;
                try
                {
                    if (hr != null)
                    {
                        // a genuine server answer: malformed request or an explicit rejection
                        if (hr.StatusCode == HttpStatusCode.Forbidden || hr.StatusCode == HttpStatusCode.BadRequest)
                        {
                            // 400 and 403 count as final rejections; every other failure,
                            // including timeouts, name-lookup errors and other statuses, falls
                            // through to the non-fatal exception below.
                            throw new LicenseException(StringTable.ResourceString196(), true);
                        }
                    }
                }
                finally { if (hr != null) { hr.Dispose(); } }
                throw new LicenseException(StringTable.ResourceString197(), false);
            }
        }

        internal static long UnixNow()
        {
            // Whole seconds since the Unix epoch in UTC; fractions are cut off.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// BitConverter gives uppercase byte pairs joined by dashes, for example AB-01 for {0xAB,
        /// 0x01}. The dash resource string is replaced and the result is lowercased; this is the
        /// form the service must echo for the client id and the nonce.
        /// </summary>
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace(StringTable.ResourceString4(), StringTable.ResourceString5()).ToLowerInvariant(); }

        /// <summary>
        /// Shows a modal key-entry dialog and returns the text trimmed and lowercased after OK, or
        /// null after Cancel, Escape or closing the window. The finally block disposes the form and
        /// its controls on every path.
        /// </summary>
        internal static string PromptForKey(IWin32Window owner)
        {
            Form dlg = new Form();
            dlg.Text = StringTable.ResourceString198();
            dlg.ClientSize = new Size(490, 178);
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MaximizeBox = false; dlg.MinimizeBox = false;
            dlg.BackColor = Color.FromArgb(255, 249, 244);
            dlg.Font = new Font(StringTable.ResourceString13(), 10);

            try
            {
                Label lbl = new Label();
                lbl.Text = StringTable.ResourceString199();
                lbl.Location = new Point(15, 15); lbl.Size = new Size(460, 27);
                dlg.Controls.Add(lbl);

                TextBox box = new TextBox();
                // Input is masked by default and limited to 64 characters.
                box.Location = new Point(15, 50); box.Size = new Size(460, 28); box.UseSystemPasswordChar = true; box.MaxLength = 64;
                dlg.Controls.Add(box);

                CheckBox showKey = new CheckBox();
                showKey.Text = StringTable.ResourceString200(); showKey.Location = new Point(15, 88); showKey.Size = new Size(140, 25);
                // Unmasks the text while the box is ticked and masks it again when it is cleared.
                showKey.CheckedChanged += delegate { box.UseSystemPasswordChar = !showKey.Checked; };
                dlg.Controls.Add(showKey);

                Button ok = new Button();
                ok.Text = StringTable.ResourceString201(); ok.DialogResult = DialogResult.OK; ok.Location = new Point(245, 125); ok.Size = new Size(110, 32);
                Button cancel = new Button();
                cancel.Text = StringTable.ResourceString202(); cancel.DialogResult = DialogResult.Cancel; cancel.Location = new Point(365, 125); cancel.Size = new Size(110, 32);
                dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;

                return dlg.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim().ToLowerInvariant() : null;
            }
            finally { dlg.Dispose(); }
        }
    }

    /// <summary>
    /// Payload is the full signed envelope and Nonce the hex nonce sent with the request.
    /// ValidUntil counts seconds on the Stopwatch of the LicenseClient that created it, so it means
    /// nothing to another process and is not sent over the pipe.
    /// </summary>
    sealed class CachedResponse
    {
        internal byte[] Payload;
        internal string Nonce;
        internal double ValidUntil;
    }

    sealed class LicensePipe : IDisposable
    {
        private readonly string pipeName;
        private readonly Func<CachedResponse> stateProvider;
        /// <summary>
        /// Set by Dispose and read by the accept thread without a lock; volatile makes the change
        /// visible there.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// The pipe currently waiting or writing, guarded by gate so Dispose can close it and
        /// release a blocked WaitForConnection.
        /// </summary>
        private System.IO.Pipes.NamedPipeServerStream current;
        private readonly object gate = new object();

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool QueryFullProcessImageNameW(IntPtr process, int flags, System.Text.StringBuilder exe, ref int size);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        // full image path of the process that serves the pipe
        private static string PipeServerImagePath(uint pid)
        {
            IntPtr h = OpenProcess(0x1000, false, pid); // PROCESS_QUERY_LIMITED_INFORMATION
            if (h == IntPtr.Zero)
                throw new Exception(StringTable.ResourceString203() + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            try
            {
                // The length is passed in as the buffer capacity and set by the call to the number
                // of characters written.
                System.Text.StringBuilder sb = new System.Text.StringBuilder(32768);
                int len = sb.Capacity;
                if (!QueryFullProcessImageNameW(h, 0, sb, ref len))
                    throw new Exception(StringTable.ResourceString204() + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                return sb.ToString();
            }
            finally { CloseHandle(h); }
        }

        /// <summary>
        /// Static and overwritten at each stage of TryReceiveLicense, so after a failure it names
        /// the step that failed; WriteStatusFile records it. It is not synchronized.
        /// </summary>
        internal static string StatusMessage = StringTable.ResourceString243();
        /// <summary>
        /// Writes local time, the full base path and the current status into a UTF-8 file with a
        /// byte order mark in a subfolder; every error is swallowed.
        /// </summary>
        internal static void WriteStatusFile(string pathBase)
        {
            try
            {
                string dir = Path.Combine(pathBase, StringTable.ResourceString3());
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, StringTable.ResourceString205());
                File.WriteAllText(file, StringTable.ResourceString206() + DateTime.Now.ToString(StringTable.ResourceString207()) + StringTable.ResourceString208() + Path.GetFullPath(pathBase)
                    + StringTable.ResourceString209() + StatusMessage + StringTable.ResourceString210(), new System.Text.UTF8Encoding(true));
            }
            catch { }
        }

        internal static string GetPipeName(string pathBase)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                // Hashes the full base path, with any trailing separator removed and converted to
                // uppercase, plus a separator and the user's SID. Instances started from the same
                // folder by the same user therefore find one pipe; for example C:\App\ and c:\app
                // give the same name.
                return StringTable.ResourceString212() + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    Path.GetFullPath(pathBase).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant() + StringTable.ResourceString181() + WindowsIdentity.GetCurrent().User.Value
                ))).Replace(StringTable.ResourceString4(), StringTable.ResourceString5());
            }
        }

        private void Accept()
        {
            // Serves one client per pass, each time with a new pipe instance and fresh security
            // settings, until Dispose sets stopping.
            while (!stopping)
            {
                try
                {
                    // grant only the current user's SID full access to the pipe
                    System.IO.Pipes.PipeSecurity ps = new System.IO.Pipes.PipeSecurity();
                    // Turns off inherited rules and drops them, so the single rule added next,
                    // full control for the current user, is the only access granted.
                    ps.SetAccessRuleProtection(true, false);
                    ps.AddAccessRule(new System.IO.Pipes.PipeAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User,
                        System.IO.Pipes.PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

                    // Allows one server instance and outbound data only, with a 64 KiB output
                    // buffer large enough for a full reply line.
                    using (System.IO.Pipes.NamedPipeServerStream pipe = new System.IO.Pipes.NamedPipeServerStream(
                        pipeName, System.IO.Pipes.PipeDirection.Out, 1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous, 4096, 64 * 1024, ps))
                    {
                        lock (gate)
                        {
                            // re-check inside the lock so a pipe created after Dispose() is not published
                            if (stopping) { break; }
                            current = pipe;
                        }
                        // Blocks until a client connects; if Dispose closes the pipe, this call
                        // throws and the catch below ends the loop.
                        pipe.WaitForConnection();
                        if (stopping) { break; }
                        // Asked on every connection, so each client gets the state current at that
                        // moment; null is sent as a fixed marker that the receiver rejects.
                        CachedResponse s = stateProvider();
                        // The nonce and the base64 envelope are joined by a separator; the
                        // receiver splits the line on '|' and requires exactly two parts.
                        string payload = s == null ? StringTable.ResourceString214() : (s.Nonce + StringTable.ResourceString213() + Convert.ToBase64String(s.Payload));
                        byte[] bytes = Encoding.ASCII.GetBytes(payload + StringTable.ResourceString181());
                        IAsyncResult asyncWrite = pipe.BeginWrite(bytes, 0, bytes.Length, null, null);
                        // Waits at most one second for the write; if it has not finished, the pipe
                        // is still disposed when the using block ends.
                        if (asyncWrite.AsyncWaitHandle.WaitOne(1000))
                        {
                            pipe.EndWrite(asyncWrite);
                        }
                        lock (gate)
                        {
                            current = null;
                        }
                    }
                }
                catch
                {
                    // Waits 100 ms before trying again, so repeated failures, for example another
                    // process already serving this name, do not spin the CPU.
                    if (!stopping) { System.Threading.Thread.Sleep(100); }
                }
            }
        }

        internal LicensePipe(string pathBase, Func<CachedResponse> stateProvider)
        {
            this.pipeName = GetPipeName(pathBase);
            this.stateProvider = stateProvider;
            // The thread starts right away and is a background thread, so it does not keep the
            // process alive on exit.
            System.Threading.Thread t = new System.Threading.Thread(this.Accept);
            t.IsBackground = true;
            t.Name = StringTable.ResourceString211();
            t.Start();
        }

        /// <summary>
        /// Returns true only when a relayed reply passes ApplyLicense; every failure is caught,
        /// recorded in StatusMessage and returned as false.
        /// </summary>
        internal static bool TryReceiveLicense(string pathBase, LicenseClient licenseClient)
        {
            try
            {
                using (System.IO.Pipes.NamedPipeClientStream client = new System.IO.Pipes.NamedPipeClientStream(StringTable.ResourceString81(), GetPipeName(pathBase), System.IO.Pipes.PipeDirection.In, System.IO.Pipes.PipeOptions.Asynchronous))
                {
                    StatusMessage = StringTable.ResourceString215();
                    // Throws TimeoutException after two seconds if nothing is serving the pipe.
                    client.Connect(2000);
                    // the pipe must be served by the very executable this process runs from
                    uint pid;
                    if (!GetNamedPipeServerProcessId(client.SafePipeHandle, out pid))
                        throw new Exception(StringTable.ResourceString216() + System.Runtime.InteropServices.Marshal.GetLastWin32Error());

                    StatusMessage = StringTable.ResourceString217();
                    string serverExe = PipeServerImagePath(pid);
                    // Paths are compared in full and without regard to case; a pipe served by any
                    // other executable is refused before any data is read.
                    if (!string.Equals(Path.GetFullPath(serverExe), Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception(StringTable.ResourceString218());
                    }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        byte[] buf = new byte[4096];
                        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                        // Reads until a newline byte, end of stream, 64 KiB or a total of 1.5
                        // seconds. Each wait uses the time left, for example 300 ms after 1200 ms;
                        // once the budget is spent the wait is clamped to 1 ms.
                        while (ms.Length < 64 * 1024)
                        {
                            IAsyncResult asyncRead = client.BeginRead(buf, 0, buf.Length, null, null);
                            int remaining = Math.Max(1, 1500 - (int)sw.ElapsedMilliseconds);
                            if (!asyncRead.AsyncWaitHandle.WaitOne(remaining))
                            {
                                throw new Exception(StringTable.ResourceString219());
                            }
                            int read = client.EndRead(asyncRead);
                            if (read == 0) { break; }
                            ms.Write(buf, 0, read);
                            // Only the chunk just read is searched for the newline, which is
                            // enough because earlier chunks were searched when they arrived.
                            if (Array.IndexOf(buf, (byte)10, 0, read) >= 0) { break; }
                            if (sw.ElapsedMilliseconds >= 1500)
                            {
                                throw new Exception(StringTable.ResourceString220());
                            }
                        }
                        string raw = Encoding.ASCII.GetString(ms.ToArray()).Trim();
                        string[] parts = raw.Split('|');
                        if (raw == StringTable.ResourceString214())
                        {
                            throw new Exception(StringTable.ResourceString221());
                        }
                        // A marker, missing or extra separator, or a nonce that does not match the
                        // key pattern is rejected before any signature work.
                        if (parts.Length != 2 || !Regex.IsMatch(parts[0], StringTable.ResourceString183()))
                        {
                            throw new Exception(StringTable.ResourceString222());
                        }
                        StatusMessage = StringTable.ResourceString223();
                        // The nonce sent by the server must match the one inside the signed
                        // payload, since ParseLicense compares them.
                        licenseClient.ApplyLicense(Convert.FromBase64String(parts[1]), parts[0]);
                        StatusMessage = StringTable.ResourceString224();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A connect timeout and an access denial get fixed messages; messages containing
                // either marker resource string are kept as they are, and anything else appends
                // the HResult to the step recorded last.
                if (ex is TimeoutException)
                {
                    StatusMessage = StringTable.ResourceString225();
                }
                else if (ex is UnauthorizedAccessException)
                {
                    StatusMessage = StringTable.ResourceString226();
                }
                else if (ex.Message.IndexOf(StringTable.ResourceString227(), System.StringComparison.Ordinal) >= 0 || ex.Message.IndexOf(StringTable.ResourceString228(), System.StringComparison.Ordinal) >= 0)
                {
                    StatusMessage = ex.Message;
                }
                else
                {
                    StatusMessage = StatusMessage + StringTable.ResourceString229() + ex.HResult.ToString(StringTable.ResourceString73());
                }
                return false;
            }
        }

        internal static void SelfTest()
        {
            // The base path is only used to derive a pipe name and cache path; nothing is created
            // there.
            string noLicenseBase = Path.Combine(Path.GetTempPath(), StringTable.ResourceString230() + Guid.NewGuid().ToString(StringTable.ResourceString24()));
            using (RSACryptoServiceProvider signingKey = new RSACryptoServiceProvider(2048))
            {
                LicenseClient noLicenseClient;
                string nonce;
                long now;
                string payloadXml;
                byte[] payloadBytes;
                string signed;
                LicensePipe server;

                signingKey.PersistKeyInCsp = false;
                // Uses the public half of a throwaway 2048-bit key, so the payload signed below
                // passes verification; the constructor still needs the machine registry value.
                noLicenseClient = new LicenseClient(noLicenseBase, signingKey.ToXmlString(false));
                nonce = new string('a', 64);
                now = LicenseClient.UnixNow();
                // The payload names this client's fingerprint and a 64-character nonce, issued
                // now, to refresh after 120 seconds and to expire after an hour, within the limits
                // ParseLicense enforces.
                payloadXml = StringTable.ResourceString231() + Guid.NewGuid() + StringTable.ResourceString232() + noLicenseClient.GetFingerprint + StringTable.ResourceString233() + nonce + StringTable.ResourceString234() + now + StringTable.ResourceString235() + (now + 120) + StringTable.ResourceString236() + (now + 60 * 60) + StringTable.ResourceString237();
                payloadBytes = Encoding.UTF8.GetBytes(payloadXml);
                signed = StringTable.ResourceString238() + Convert.ToBase64String(payloadBytes) + StringTable.ResourceString239() + Convert.ToBase64String(signingKey.SignData(payloadBytes, CryptoConfig.MapNameToOID(StringTable.ResourceString39()))) + StringTable.ResourceString240();
                CachedResponse token = new CachedResponse();
                token.Payload = Encoding.UTF8.GetBytes(signed);
                token.Nonce = nonce;
                // The anonymous method captures the token variable itself, so setting it to null
                // later changes what the pipe serves.
                server = new LicensePipe(noLicenseBase, delegate { return token; });
                try
                {
                    if (!TryReceiveLicense(noLicenseBase, noLicenseClient))
                    {
                        throw new Exception(StringTable.ResourceString241());
                    }

                    // Now the server sends the null marker, and the second receive must fail.
                    token = null;
                    if (TryReceiveLicense(noLicenseBase, noLicenseClient))
                    {
                        throw new Exception(StringTable.ResourceString242());
                    }
                }
                finally
                {
                    if (server != null) { server.Dispose(); }
                }
            }
        }

        /// <summary>
        /// Sets stopping before taking the lock, then closes any pipe in use, which releases a
        /// blocked WaitForConnection; it does not wait for the accept thread to end.
        /// </summary>
        public void Dispose()
        {
            stopping = true;
            lock (gate)
            {
                if (current != null)
                {
                    try { current.Dispose(); } catch { }
                }
            }
        }
    }

    sealed class TrayController : IDisposable
    {
        private readonly Form form;
        private readonly NotifyIcon tray;
        private readonly ContextMenuStrip trayMenu;
        private bool disposed;
        internal TrayController(Form form)
        {
            this.form = form;
            trayMenu = new ContextMenuStrip();
            // One item brings the window back; the other closes the form, which also disposes this
            // controller through OnClosed.
            trayMenu.Items.Add(StringTable.ResourceString244(), null, delegate { ShowMainWindow(); });
            trayMenu.Items.Add(StringTable.ResourceString245(), null, delegate { form.Close(); });
            tray = new NotifyIcon();
            tray.Icon = form.Icon;
            tray.Text = StringTable.ResourceString246();
            tray.ContextMenuStrip = trayMenu;
            // The icon stays hidden until the window is minimized.
            tray.Visible = false;
            tray.DoubleClick += delegate { ShowMainWindow(); };
            form.Resize += OnResize;
            form.FormClosed += OnClosed;
        }

        internal bool IsTrayVisible { get { return !disposed && tray.Visible; } }

        // whenever the window gets minimized it is hidden to the tray
        private void OnResize(object sender, EventArgs e)
        {
            if (disposed) { return; }
            // Reacts only to minimizing; other resizes leave the window as it is.
            if (form.WindowState != FormWindowState.Minimized) { return; }
            tray.Visible = true;
            form.ShowInTaskbar = false;
            form.Hide();
        }

        internal void ShowMainWindow()
        {
            if (disposed) { return; }
            // The state returns to Normal before Show, so the Resize this causes does not hide the
            // window again.
            form.WindowState = FormWindowState.Normal;
            form.ShowInTaskbar = true;
            form.Show();
            form.Activate();
            tray.Visible = false;
        }

        private void OnClosed(object sender, FormClosedEventArgs e)
        {
            // Disposing on close removes the tray icon together with the form.
            Dispose();
        }

        public void Dispose()
        {
            // A second call does nothing, so an explicit Dispose after the form closes is
            // harmless.
            if (disposed) { return; }
            disposed = true;
            form.Resize -= OnResize;
            form.FormClosed -= OnClosed;
            // Hides the icon before disposing it, so it leaves the notification area at once.
            tray.Visible = false;
            tray.Dispose();
            trayMenu.Dispose();
        }
    }
}
