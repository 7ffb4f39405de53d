// The program's own strings, one plain method per number; callers call them by number.
namespace App.Strings
{
    /// <summary>
    /// Each method returns one fixed text, and callers reach a text only through its numbered
    /// method, so changing a returned value changes every caller of that number at once. The update
    /// tests also fetch texts by number through reflection, which relies on the methods staying
    /// static and named ResourceString followed by the number.
    /// </summary>
    internal static class StringTable
    {
        internal static string ResourceString0() { return "/selftest"; }
        internal static string ResourceString1() { return "/check"; }
        internal static string ResourceString2() { return "/checkstatus"; }
        /// <summary>
        /// Folder name joined onto the application folder: UpdateForm keeps the licence state and
        /// the installed files under it, the self-tests use it as the install folder, and the
        /// status file test finds licence-status.txt beneath it.
        /// </summary>
        internal static string ResourceString3() { return "product"; }
        internal static string ResourceString4() { return "-"; }
        internal static string ResourceString5() { return ""; }
        /// <summary>
        /// Font family for the main window, set at size 10 in UpdateForm's constructor.
        /// </summary>
        internal static string ResourceString6() { return "UpdaterWindow-"; }
        internal static string ResourceString7() { return "The program is already running from this folder."; }
        internal static string ResourceString8() { return "Licence updater"; }
        internal static string ResourceString9() { return "The program stopped because of an unexpected error."; }
        internal static string ResourceString13() { return "Segoe UI"; }
        /// <summary>
        /// Guid format specifier for 32 hex digits with no hyphens; the tests and the self-test use
        /// it to build unique temporary folder names made only of letters and digits.
        /// </summary>
        internal static string ResourceString24() { return "N"; }
        /// <summary>
        /// Element names of a licence reply as LicenseTests builds it: a reply element holding a
        /// base64 payload and a base64 signature.
        /// </summary>
        internal static string ResourceString33() { return "reply"; }
        internal static string ResourceString35() { return "payload"; }
        internal static string ResourceString36() { return "sig"; }
        /// <summary>
        /// Hash name turned into an OID through CryptoConfig.MapNameToOID when the tests sign a
        /// payload, so the signature covers a SHA-256 digest of the payload bytes.
        /// </summary>
        internal static string ResourceString39() { return "SHA256"; }
        /// <summary>
        /// Element and attribute names shared by the update feed and the package manifest: each
        /// entry element is keyed by its name attribute, and CheckForUpdates keeps only feed
        /// entries that carry one.
        /// </summary>
        internal static string ResourceString45() { return "entry"; }
        internal static string ResourceString46() { return "name"; }
        internal static string ResourceString73() { return "X8"; }
        /// <summary>
        /// File in the data folder that holds the installed version as text; CheckForUpdates parses
        /// it with Version.Parse to compare against the feed, and after an install reads it back
        /// for the status line.
        /// </summary>
        internal static string ResourceString79() { return "version.txt"; }
        internal static string ResourceString81() { return "."; }
        internal static string ResourceString104() { return ".tmp"; }
        /// <summary>
        /// Licence parser messages; the test for a reply signed by another key expects the
        /// signature message exactly.
        /// </summary>
        internal static string ResourceString162() { return "The licence reply is too large."; }
        internal static string ResourceString163() { return "The licence reply has an unexpected layout."; }
        internal static string ResourceString164() { return "The licence signature is not valid."; }
        /// <summary>
        /// Attribute names on the signed license element. In the tests, id is a Guid, iat the issue
        /// time, rfa the refresh time that becomes ExpiresAt, and exp the later hard expiry that
        /// becomes HardExpiresAt, all in Unix seconds.
        /// </summary>
        internal static string ResourceString165() { return "license"; }
        internal static string ResourceString166() { return "id"; }
        internal static string ResourceString167() { return "client"; }
        internal static string ResourceString168() { return "nonce"; }
        internal static string ResourceString169() { return "iat"; }
        internal static string ResourceString170() { return "rfa"; }
        internal static string ResourceString171() { return "exp"; }
        /// <summary>
        /// Marker attribute and value that, per the tests, let rfa reach iat plus
        /// LicenseParser.ExtendedLifetimeSeconds; without it an rfa 121 seconds after iat is
        /// already refused.
        /// </summary>
        internal static string ResourceString172() { return "lifetime"; }
        internal static string ResourceString173() { return "8h-v1"; }
        internal static string ResourceString174() { return "The licence payload is not valid."; }
        internal static string ResourceString175() { return "key.dat"; }
        internal static string ResourceString176() { return "App.Licensing.PublicKey.xml"; }
        internal static string ResourceString177() { return "SOFTWARE\\Microsoft\\Cryptography"; }
        internal static string ResourceString178() { return "MachineGuid"; }
        internal static string ResourceString179() { return "This machine has no machine id, so the licence cannot be checked."; }
        internal static string ResourceString180() { return "licence-client|"; }
        internal static string ResourceString181() { return "\n"; }
        internal static string ResourceString182() { return "The stored licence key could not be read."; }
        /// <summary>
        /// Anchored pattern for exactly 64 lowercase hexadecimal characters, the length of a
        /// SHA-256 digest in hex. CheckForUpdates lowercases the feed digest before matching, so an
        /// uppercase digest still passes, while spaces or a 0x prefix fail.
        /// </summary>
        internal static string ResourceString183() { return "^[0-9a-f]{64}$"; }
        internal static string ResourceString184() { return "A licence key is 64 hexadecimal characters."; }
        internal static string ResourceString185() { return "key="; }
        internal static string ResourceString186() { return "&client="; }
        internal static string ResourceString187() { return "&nonce="; }
        internal static string ResourceString188() { return ""; }
        internal static string ResourceString189() { return "https://license-service.example/verify"; }
        internal static string ResourceString190() { return "POST"; }
        internal static string ResourceString191() { return "application/x-www-form-urlencoded"; }
        internal static string ResourceString192() { return "The licence service answered with an error; it will be asked again."; }
        internal static string ResourceString193() { return "The licence reply is too large."; }
        internal static string ResourceString194() { return "The licence reply could not be verified."; }
        internal static string ResourceString195() { return "The licence reply arrived too late."; }
        internal static string ResourceString196() { return "The licence key was refused."; }
        internal static string ResourceString197() { return "The licence service could not be reached; it will be asked again."; }
        internal static string ResourceString198() { return "Licence key"; }
        internal static string ResourceString199() { return "Enter your 64-character licence key:"; }
        internal static string ResourceString200() { return "Show key"; }
        internal static string ResourceString201() { return "OK"; }
        internal static string ResourceString202() { return "Cancel"; }
        internal static string ResourceString203() { return "Opening the pipe server process failed: "; }
        internal static string ResourceString204() { return "Reading the pipe server process path failed: "; }
        /// <summary>
        /// Status file name; LicensePipe.WriteStatusFile writes it under the product folder of the
        /// folder it is given, and the status test checks that it contains the current
        /// StatusMessage.
        /// </summary>
        internal static string ResourceString205() { return "licence-status.txt"; }
        internal static string ResourceString206() { return "Time: "; }
        /// <summary>
        /// Custom DateTime format with a 24-hour clock; ShowLicence uses it for the refresh time in
        /// local time.
        /// </summary>
        internal static string ResourceString207() { return "yyyy-MM-dd HH:mm:ss"; }
        internal static string ResourceString208() { return "\r\nFolder: "; }
        internal static string ResourceString209() { return "\r\nStatus: "; }
        internal static string ResourceString210() { return "\r\n"; }
        internal static string ResourceString211() { return "LicencePipeServer"; }
        internal static string ResourceString212() { return "LicencePipe-"; }
        internal static string ResourceString213() { return "|"; }
        internal static string ResourceString214() { return "NONE"; }
        internal static string ResourceString215() { return "Connecting to the licence pipe"; }
        internal static string ResourceString216() { return "The pipe server process id is unknown: "; }
        internal static string ResourceString217() { return "Checking the pipe server"; }
        internal static string ResourceString218() { return "The licence pipe is served by another program."; }
        internal static string ResourceString219() { return "Reading the licence pipe timed out."; }
        internal static string ResourceString220() { return "Reading the licence pipe took too long."; }
        internal static string ResourceString221() { return "The running window has no valid licence."; }
        internal static string ResourceString222() { return "The licence pipe sent a malformed line."; }
        internal static string ResourceString223() { return "Verifying the relayed licence"; }
        internal static string ResourceString224() { return "Licence received"; }
        internal static string ResourceString225() { return "No licence window is running."; }
        internal static string ResourceString226() { return "Access to the licence pipe was denied."; }
        internal static string ResourceString227() { return "process"; }
        internal static string ResourceString228() { return "another program"; }
        internal static string ResourceString229() { return " - error 0x"; }
        internal static string ResourceString230() { return "licence-selftest-"; }
        internal static string ResourceString231() { return "<license id=\""; }
        internal static string ResourceString232() { return "\" client=\""; }
        internal static string ResourceString233() { return "\" nonce=\""; }
        internal static string ResourceString234() { return "\" iat=\""; }
        internal static string ResourceString235() { return "\" rfa=\""; }
        internal static string ResourceString236() { return "\" exp=\""; }
        internal static string ResourceString237() { return "\"/>"; }
        internal static string ResourceString238() { return "<reply><payload>"; }
        internal static string ResourceString239() { return "</payload><sig>"; }
        internal static string ResourceString240() { return "</sig></reply>"; }
        internal static string ResourceString241() { return "Self-test: the licence was not received."; }
        internal static string ResourceString242() { return "Self-test: a missing licence was accepted."; }
        internal static string ResourceString243() { return "Not started"; }
        internal static string ResourceString244() { return "Show"; }
        internal static string ResourceString245() { return "Exit"; }
        internal static string ResourceString246() { return "Licence updater"; }
        internal static string ResourceString247() { return "name"; }
        internal static string ResourceString248() { return "version"; }
        internal static string ResourceString249() { return "package"; }
        /// <summary>
        /// Anchored pattern for a package name: the first character must be a letter or digit, the
        /// rest letters, digits, dots, underscores or hyphens. CheckForUpdates applies it before
        /// joining the name onto the data folder; selftest matches, while a name holding a slash or
        /// backslash, or one starting with a dot, fails.
        /// </summary>
        internal static string ResourceString250() { return "^[A-Za-z0-9][A-Za-z0-9._-]*$"; }
        internal static string ResourceString251() { return "The package manifest is not valid."; }
        internal static string ResourceString252() { return "A package folder is missing or is a link."; }
        /// <summary>
        /// Entry attributes and the two action values of a package manifest; in the tests a write
        /// entry carries the sha256 of the new file, and a delete entry must carry none.
        /// </summary>
        internal static string ResourceString253() { return "action"; }
        internal static string ResourceString254() { return "sha256"; }
        internal static string ResourceString255() { return "write"; }
        internal static string ResourceString256() { return "delete"; }
        /// <summary>
        /// Installer messages the update tests assert by number: a write entry for a file not
        /// already in the install folder gives 257, a hash that does not match the payload file
        /// gives 260, and a delete entry with a hash gives 261.
        /// </summary>
        internal static string ResourceString257() { return "A package entry is not valid."; }
        internal static string ResourceString258() { return "A package target is a folder or a link."; }
        internal static string ResourceString259() { return "A package file is missing or its hash is malformed."; }
        internal static string ResourceString260() { return "A package file does not match its hash."; }
        internal static string ResourceString261() { return "A delete entry carries a hash."; }
        internal static string ResourceString262() { return "The package lists no files."; }
        internal static string ResourceString263() { return ".tmp-"; }
        /// <summary>
        /// appSettings key that RunUpdateCheck reads for the feed address; a missing setting yields
        /// null, and the failure that follows is shown on the update status line.
        /// </summary>
        internal static string ResourceString264() { return "UpdateFeedUrl"; }
        /// <summary>
        /// Entry names the update feed must supply. CheckForUpdates throws the message below unless
        /// version parses as a Version, package matches the package name pattern, url is non-empty
        /// and sha256 is 64 hex characters.
        /// </summary>
        internal static string ResourceString265() { return "version"; }
        internal static string ResourceString266() { return "package"; }
        internal static string ResourceString267() { return "url"; }
        internal static string ResourceString268() { return "sha256"; }
        internal static string ResourceString269() { return "The update feed lacks a valid version, package name, address or digest."; }
        /// <summary>
        /// Name of the manifest file inside the package zip; WritePackageFeed stores it next to the
        /// payload file, and CheckForUpdates hands its unpacked path to InstallPackage.
        /// </summary>
        internal static string ResourceString270() { return "package.xml"; }
        internal static string ResourceString271() { return "The downloaded package does not match its digest."; }
        /// <summary>
        /// Status prefixes followed by a version: CheckForUpdates returns the first after
        /// installing, with the text of version.txt, and the second when the feed version is not
        /// newer than the installed one.
        /// </summary>
        internal static string ResourceString272() { return "Updated to version "; }
        internal static string ResourceString273() { return "Up to date, version "; }
        /// <summary>
        /// Licence line texts: ShowLicence joins the first two with the licence id and the refresh
        /// time, and shows the third when there is no valid licence.
        /// </summary>
        internal static string ResourceString275() { return "Licensed: "; }
        internal static string ResourceString276() { return ", refresh at "; }
        internal static string ResourceString277() { return "Not licensed"; }
        internal static string ResourceString278() { return "Enter licence key..."; }
        internal static string ResourceString279() { return "Check for updates"; }
        internal static string ResourceString280() { return "Checking for updates..."; }
        internal static string ResourceString281() { return "Self-test: the update was not installed correctly."; }
        /// <summary>
        /// Names used by the self-test and the tests: a temporary folder prefix, the payload file,
        /// the feed file and its root element, the data folder, the package zip, and the package
        /// name, which also passes the package name pattern.
        /// </summary>
        internal static string ResourceString282() { return "updater-selftest-"; }
        internal static string ResourceString283() { return "payload.bin"; }
        internal static string ResourceString284() { return "feed.xml"; }
        internal static string ResourceString285() { return "feed"; }
        internal static string ResourceString286() { return "updates"; }
        internal static string ResourceString287() { return "package.zip"; }
        internal static string ResourceString288() { return "selftest"; }
    }
}
