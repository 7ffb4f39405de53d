/*
 * Checks licence parsing with replies built and signed in the test itself: Reply signs a license
 * element with an RSA key, and Parse hands the bytes to LicenseParser.ParseLicense with that key's
 * public XML, fixed client and nonce values, and a chosen current time. The cases cover a good
 * reply, a foreign signer, a mismatched client or nonce, and the refresh cap with and without the
 * lifetime marker. Two further tests check LicenseClient.ToDelayMilliseconds and
 * LicensePipe.WriteStatusFile.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using App.Licensing;
using App.Strings;
using Xunit;

public class LicenseTests
{
    const string Client = "client-fingerprint", Nonce = "request-nonce";
    /// <summary>
    /// Made once for the class and kept out of the key store; Parse passes only its public half,
    /// taken from ToXmlString(false).
    /// </summary>
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };

    /// <summary>
    /// exp is always iat plus one day (86400 seconds), and the marker adds the lifetime attribute.
    /// The payload bytes are what is signed, and both they and the signature travel base64-encoded.
    /// </summary>
    static byte[] Reply(RSACryptoServiceProvider signer, string client, string nonce, long iat, long rfa, bool marker = false)
    {
        XElement license = new XElement(StringTable.ResourceString165(), new XAttribute(StringTable.ResourceString166(), Guid.NewGuid()),
            new XAttribute(StringTable.ResourceString167(), client), new XAttribute(StringTable.ResourceString168(), nonce),
            new XAttribute(StringTable.ResourceString169(), iat), new XAttribute(StringTable.ResourceString170(), rfa), new XAttribute(StringTable.ResourceString171(), iat + 86400));
        if (marker) license.Add(new XAttribute(StringTable.ResourceString172(), StringTable.ResourceString173()));
        byte[] payload = Encoding.UTF8.GetBytes(license.ToString());
        byte[] sig = signer.SignData(payload, CryptoConfig.MapNameToOID(StringTable.ResourceString39()));
        return Encoding.UTF8.GetBytes(new XElement(StringTable.ResourceString33(), new XElement(StringTable.ResourceString35(), Convert.ToBase64String(payload)),
            new XElement(StringTable.ResourceString36(), Convert.ToBase64String(sig))).ToString());
    }

    static LicenseToken Parse(byte[] body, long now) { return LicenseParser.ParseLicense(body, Key.ToXmlString(false), Client, Nonce, now); }

    [Fact]
    public void GoodReplyGivesRefreshAfterAsExpiry()
    {
        LicenseToken token = Parse(Reply(Key, Client, Nonce, 1000, 1100), 1050);
        // Per these asserts, ExpiresAt takes rfa and HardExpiresAt takes exp.
        Assert.Equal(1100, token.ExpiresAt);
        Assert.Equal(1000 + 86400, token.HardExpiresAt);
        Assert.True(Guid.TryParse(token.LicenseId, out _));
    }

    [Fact]
    public void ReplySignedByAnotherKeyIsRefused()
    {
        using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
            Assert.Equal(StringTable.ResourceString164(), Assert.Throws<Exception>(() => Parse(Reply(other, Client, Nonce, 1000, 1100), 1050)).Message);
    }

    [Fact]
    public void ReplyForAnotherClientOrRequestIsRefused()
    {
        Assert.Throws<Exception>(() => Parse(Reply(Key, "other-client", Nonce, 1000, 1100), 1050));
        Assert.Throws<Exception>(() => Parse(Reply(Key, Client, "other-nonce", 1000, 1100), 1050));
    }

    [Fact]
    public void RefreshAfterIsCappedUnlessTheMarkerExtendsIt()
    {
        // An rfa 121 seconds after iat is refused without the marker, though 100 seconds passes in
        // the first test; with the marker the limit is ExtendedLifetimeSeconds, exact to the
        // second.
        Assert.Throws<Exception>(() => Parse(Reply(Key, Client, Nonce, 1000, 1121), 1050));
        Assert.Equal(1000 + LicenseParser.ExtendedLifetimeSeconds, Parse(Reply(Key, Client, Nonce, 1000, 1000 + LicenseParser.ExtendedLifetimeSeconds, true), 1050).ExpiresAt);
        Assert.Throws<Exception>(() => Parse(Reply(Key, Client, Nonce, 1000, 1001 + LicenseParser.ExtendedLifetimeSeconds, true), 1050));
    }

    [Fact]
    public void RefreshDelayAimsAMinuteEarlyAndIsClamped()
    {
        // 3600 seconds gives (3600 - 60) * 1000 = 3540000 ms; 30 seconds would fall below zero
        // after subtracting the minute and is raised to 1000 ms; 40000 seconds is cut to
        // BaseLifetimeSeconds in milliseconds.
        Assert.Equal(3540000, LicenseClient.ToDelayMilliseconds(3600));
        Assert.Equal(1000, LicenseClient.ToDelayMilliseconds(30));
        Assert.Equal(LicenseParser.BaseLifetimeSeconds * 1000, LicenseClient.ToDelayMilliseconds(40000));
    }

    [Fact]
    public void StatusFileRecordsTheLastStep()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(StringTable.ResourceString24()));
        try
        {
            // StatusMessage is static, so this test shares it with anything else in the process
            // that sets it; the test never creates dir, so it relies on WriteStatusFile creating
            // dir/product.
            LicensePipe.StatusMessage = StringTable.ResourceString225();
            LicensePipe.WriteStatusFile(dir);
            Assert.Contains(StringTable.ResourceString225(), File.ReadAllText(Path.Combine(dir, StringTable.ResourceString3(), StringTable.ResourceString205())));
        }
        finally { Directory.Delete(dir, true); }
    }
}
