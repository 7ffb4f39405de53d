/*
 * Exercises the update path on a temporary tree that xUnit rebuilds for each test through the
 * constructor and removes through Dispose. The tree holds an install folder with a.bin and b.bin
 * containing old bytes, and an unpacked package folder under data holding both files with new
 * bytes. Install writes a package manifest there and calls PackageInstaller.InstallPackage
 * directly, while the feed tests go through WritePackageFeed and UpdateForm.CheckForUpdates. The
 * negative cases assert both the exact message and that the install folder kept its old content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using App.Licensing;
using App.Strings;
using Xunit;

public class UpdateTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(StringTable.ResourceString24()));
    readonly string install, data, payload;
    static readonly byte[] NewBytes = Encoding.UTF8.GetBytes("new"), OldBytes = Encoding.UTF8.GetBytes("old");

    public UpdateTests()
    {
        install = Path.Combine(root, StringTable.ResourceString3()); data = Path.Combine(root, StringTable.ResourceString286());
        payload = Path.Combine(data, StringTable.ResourceString288());
        Directory.CreateDirectory(install); Directory.CreateDirectory(payload);
        File.WriteAllBytes(Path.Combine(install, "a.bin"), OldBytes);
        File.WriteAllBytes(Path.Combine(install, "b.bin"), OldBytes);
        File.WriteAllBytes(Path.Combine(payload, "a.bin"), NewBytes);
        File.WriteAllBytes(Path.Combine(payload, "b.bin"), NewBytes);
    }

    public void Dispose() { Directory.Delete(root, true); }

    /// <summary>
    /// Attribute data must be constants and the texts are method results, so messages are fetched
    /// by method name through reflection; NonPublic is needed because the methods are internal.
    /// </summary>
    static string Text(int number) { return (string)typeof(StringTable).GetMethod("ResourceString" + number, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null); }

    static XElement Entry(string name, string action, string hash)
    {
        XElement e = new XElement(StringTable.ResourceString45(), new XAttribute(StringTable.ResourceString46(), name), new XAttribute(StringTable.ResourceString253(), action));
        if (hash != null) e.Add(new XAttribute(StringTable.ResourceString254(), hash));
        return e;
    }

    /// <summary>
    /// Writes a manifest with version 2.1 and allows only a.bin and b.bin as targets; it returns
    /// the manifest path so a test can check that the installer removed it.
    /// </summary>
    string Install(params XElement[] entries)
    {
        string manifest = Path.Combine(payload, StringTable.ResourceString270());
        new XElement(StringTable.ResourceString249(), new XAttribute(StringTable.ResourceString247(), StringTable.ResourceString288()),
            new XAttribute(StringTable.ResourceString248(), "2.1"), entries).Save(manifest);
        PackageInstaller.InstallPackage(install, data, manifest, new HashSet<string> { "a.bin", "b.bin" });
        return manifest;
    }

    [Fact]
    public void PackageWritesAndDeletesFilesThenStoresVersion()
    {
        string manifest = Install(Entry("a.bin", StringTable.ResourceString255(), PackageInstaller.ComputeSha256Hex(NewBytes)), Entry("b.bin", StringTable.ResourceString256(), null));
        Assert.Equal(NewBytes, File.ReadAllBytes(Path.Combine(install, "a.bin")));
        Assert.False(File.Exists(Path.Combine(install, "b.bin")));
        Assert.Equal("2.1", File.ReadAllText(Path.Combine(data, StringTable.ResourceString79())));
        Assert.False(File.Exists(manifest));
    }

    /// <summary>
    /// Each row puts a valid write of a.bin first, so the unchanged a.bin proves that all entries
    /// are checked before any file is written. A b.bin hashed as old bytes while the payload holds
    /// new gives 260, c.bin is not an allowed target and gives 257, and a delete with a hash gives
    /// 261.
    /// </summary>
    [Theory]
    [InlineData("b.bin", "write", "mismatch", 260)]
    [InlineData("c.bin", "write", "good", 257)]
    [InlineData("b.bin", "delete", "good", 261)]
    public void BadPackageEntryThrowsBeforeTheInstallFolderChanges(string name, string action, string hash, int message)
    {
        string digest = PackageInstaller.ComputeSha256Hex(hash == "good" ? NewBytes : OldBytes);
        Exception ex = Assert.Throws<Exception>(() => Install(Entry("a.bin", StringTable.ResourceString255(), PackageInstaller.ComputeSha256Hex(NewBytes)),
            Entry(name, action == "write" ? StringTable.ResourceString255() : StringTable.ResourceString256(), digest)));
        Assert.Equal(Text(message), ex.Message);
        Assert.Equal(OldBytes, File.ReadAllBytes(Path.Combine(install, "a.bin")));
        Assert.True(File.Exists(Path.Combine(install, "b.bin")));
    }

    [Fact]
    public void SelfTestInstallsItsPackage()
    {
        UpdateForm.SelfTest();
    }

    [Fact]
    public void FeedInstallsANewerVersionOnce()
    {
        string feed = UpdateForm.WritePackageFeed(root, "a.bin", NewBytes, new Version(3, 0));
        Assert.Equal(StringTable.ResourceString272() + "3.0", UpdateForm.CheckForUpdates(feed, install, data));
        Assert.Equal(NewBytes, File.ReadAllBytes(Path.Combine(install, "a.bin")));
        // The second run sees version.txt at 3.0, equal to the feed, and reports up to date
        // without downloading the package.
        Assert.Equal(StringTable.ResourceString273() + "3.0", UpdateForm.CheckForUpdates(feed, install, data));
    }

    /// <summary>
    /// Each row overwrites one feed entry with 64 zeros. As sha256 it is a well-formed digest that
    /// the zip does not match, giving 271; as version it does not parse, since Version needs at
    /// least a major and a minor part, giving 269.
    /// </summary>
    [Theory]
    [InlineData(268, 271)]
    [InlineData(265, 269)]
    public void BadFeedIsRefusedBeforeTheProductFolderChanges(int entry, int message)
    {
        string feed = UpdateForm.WritePackageFeed(root, "a.bin", NewBytes, new Version(3, 0));
        string feedPath = new Uri(feed).LocalPath;
        XElement doc = XElement.Load(feedPath);
        string name = Text(entry);
        // Single requires exactly one entry with that name in the feed.
        doc.Elements().Single(e => (string)e.Attribute(StringTable.ResourceString46()) == name).Value = new string('0', 64);
        doc.Save(feedPath);
        Exception ex = Assert.Throws<Exception>(() => UpdateForm.CheckForUpdates(feed, install, data));
        Assert.Equal(Text(message), ex.Message);
        Assert.Equal(OldBytes, File.ReadAllBytes(Path.Combine(install, "a.bin")));
    }
}
