/*
 * Checks the licensing helpers one at a time: version strings, AES and signature round trips, the
 * SHA-1 digest, text round trips, licence dates and MessagePack round trips of EC keys.
 * LicenseTests then runs a LicenseManager against files in its own temporary folder, to see which
 * licence state those files produce.
 */
using System.Security.Cryptography;
using System.Text;
using DraleMex.Licensing;
using DraleMex.Security;
using MessagePack;

namespace SafeTree.Tests;

public class DraleMexTests
{
    [Fact]
    public void VersionsAreValidatedComparedAndNumberedByTheirFourParts()
    {
        Assert.True(LicenseActions.VersionValidation("1.0.0.0"));
        Assert.False(LicenseActions.VersionValidation("1.0"));
        Assert.False(LicenseActions.VersionValidation("1.1000.0.0"));

        // Parts compare as numbers: 2 is less than 10, although as text "10" sorts before "2".
        Assert.Equal(-1, LicenseActions.VersionComparer("1.2.0.0", "1.10.0.0"));
        Assert.Equal(1, LicenseActions.VersionComparer("2.0.0.0", "1.9.9.9"));
        Assert.Equal(0, LicenseActions.VersionComparer("1.2.3.4", "1.2.3.4"));

        Assert.Equal(1_002_003_004, LicenseActions.VersionAsNumber("1.2.3.4"));
        Assert.Equal(12, LicenseActions.GetMajorVersion("12.3.0.0"));
    }

    [Fact]
    public void AesDecryptGivesBackWhatEncryptTook()
    {
        var key = SHA256.HashData(Encoding.ASCII.GetBytes("key"));
        var data = Encoding.UTF8.GetBytes("licence data");

        // Encrypt hands back both the ciphertext and the IV it used, and Decrypt needs that same
        // IV together with the key.
        Security.Encrypt(key, data, out var encrypted, out var iv);

        Assert.NotEqual(data, encrypted);
        Assert.Equal(data, Security.Decrypt(encrypted, iv, key));
    }

    [Fact]
    public void ASignatureVerifiesOnlyTheSignedBytes()
    {
        var data = Encoding.UTF8.GetBytes("licence data");

        var signature = Security.CreateSignature(data, out var key);

        Assert.True(Security.VerifySignature(data, signature, key));
        // Changing one bit of the first byte must make the same signature and key fail.
        data[0] ^= 1;
        Assert.False(Security.VerifySignature(data, signature, key));
    }

    [Fact]
    public void Sha1IsTheStandardDigest()
    {
        Assert.Equal("qZk+NkcGgWq6PiVxeFDCbJzQ2J0=", Security.GetSHA1(Encoding.ASCII.GetBytes("abc")).Base64Encode());
    }

    [Fact]
    public void ObfuscatedAndRc4TextComeBack()
    {
        var text = "SafeFTA" + LicenseManager.IdSeparator + "1.0.0.0";
        var obfuscated = Security.ObfuscateAscii(text);
        var rc4 = new Base64RC4("secret");
        // A second Base64RC4 made from the same passphrase must decrypt the text, and the
        // non-ASCII letters show that the text need not be plain ASCII.
        var encrypted = rc4.Encrypt("Order 42 ÄÖ");

        Assert.NotEqual(Encoding.ASCII.GetBytes(text), obfuscated);
        Assert.Equal(text, Security.RevertObfuscatedAscii(obfuscated));
        Assert.NotEqual("Order 42 ÄÖ", encrypted.Base64Decode());
        Assert.Equal("Order 42 ÄÖ", new Base64RC4("secret").Decrypt(encrypted));
    }

    [Fact]
    public void ADemoLicenceExpiresInFourteenDaysAndAFullOneDoesNot()
    {
        var demo = new LicenseModel(new LicenseRequestModel { AppName = "SafeFTA", LicenseType = LicenseModel.LicenseTypesEnum.Demo });
        var full = new LicenseModel(new LicenseRequestModel { AppName = "SafeFTA", LicenseType = LicenseModel.LicenseTypesEnum.Full });

        // The dates follow from the licence type alone: a demo runs fourteen days from its grant
        // date, and a full licence runs more than a century.
        Assert.Equal(TimeSpan.FromDays(14), demo.ExpirationDate - demo.GrantDate);
        Assert.True(full.ExpirationDate > DateTime.Now.AddYears(100));
        Assert.Equal("SafeFTA", demo.AppName);
    }

    [Fact]
    public void TheEcFormattersRoundTripAP521Key()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP521);
        var key = ecdh.ExportParameters(true);

        // The private scalar D, the public point Q and the curve's OID must all come back from the
        // serialized bytes.
        var back = MessagePackSerializer.Deserialize<ECParameters>(MessagePackSerializer.Serialize(key));

        Assert.Equal(key.D, back.D);
        Assert.Equal(key.Q.X, back.Q.X);
        Assert.Equal(key.Q.Y, back.Q.Y);
        Assert.Equal(key.Curve.Oid.Value, back.Curve.Oid.Value);
    }
}

public class LicenseTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty folder, and
    /// Dispose deletes it with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly LicenseManager _manager;

    public LicenseTests()
    {
        // This constructor skips the body of the five-argument one, so it creates no folder under
        // LicenseDir, does no initial load and starts no timer; both paths point into the
        // temporary folder.
        _manager = new LicenseManager("SafeFTA", "1.0.0.0")
        {
            LicensePath = Path.Combine(_dir, "License.dat"),
            LocalPrivateKeyPath = Path.Combine(_dir, "LocalKey.dat"),
        };
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void WithoutARequestThereIsNoLicence()
    {
        _manager.LoadLicense(Properties.Resources.PublicKey_Server);

        Assert.Equal(LicenseManager.LicenseStateEnum.NoLicense, _manager.LicenseState);
        Assert.False(_manager.IsAppUnlocked);
    }

    [Fact]
    public void AKeyWithoutALicenceIsARequest()
    {
        // Written as CreateLicenseRequest writes the local private key.
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP521);
        // Only the key file exists, and the manager takes that as a pending request rather than a
        // licence.
        File.WriteAllBytes(_manager.LocalPrivateKeyPath, MessagePackSerializer.Serialize(ecdh.ExportParameters(true)));

        _manager.LoadLicense(Properties.Resources.PublicKey_Server);

        Assert.Equal(LicenseManager.LicenseStateEnum.LicenseRequested, _manager.LicenseState);
        Assert.False(_manager.IsAppUnlocked);
    }

    [Fact]
    public void TheServerKeyIsAP521PublicBlob()
    {
        var blob = Properties.Resources.PublicKey_Server;

        // The 140 bytes are an 8-byte header (four letters, then a 32-bit 66) followed by 132
        // bytes, twice that 66.
        Assert.Equal(140, blob.Length);
        Assert.Equal("ECK5", Encoding.ASCII.GetString(blob, 0, 4));
        Assert.Equal(66, BitConverter.ToInt32(blob, 4));
    }
}
