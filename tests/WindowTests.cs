using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Licensing;
using App.Strings;
using Xunit;

// Needs a display: the README's test command runs under xvfb-run.
public class WindowTests
{
    [Fact]
    public void WindowOpensWithoutLicenceClient()
    {
        string appDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(StringTable.ResourceString24()));
        try
        {
            using (UpdateForm form = new UpdateForm(appDir))
            {
                form.Show();
                // Without a machine id (or under Mono) no LicenseClient is built: the window shows why and the key button is off.
                Assert.True(Directory.Exists(Path.Combine(appDir, StringTable.ResourceString3())));
                Assert.Contains(form.Controls.OfType<Button>(), b => b.Text == StringTable.ResourceString278() && !b.Enabled);
                form.Close();
            }
        }
        // Seen under Mono: Delete now and then reports this folder as missing; only the cleanup is skipped then.
        finally { try { Directory.Delete(appDir, true); } catch (DirectoryNotFoundException) { } }
    }
}
