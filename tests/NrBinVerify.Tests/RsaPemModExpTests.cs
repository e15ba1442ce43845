/*
 * Tests that the PEM reader returns the same RSA modulus and exponent as the platform's own
 * export. It covers SubjectPublicKeyInfo, PKCS#1 public key and certificate PEMs, each read both
 * from text and from a file path. It also checks that a missing file yields a pair of nulls and
 * that a private-key PEM raises FormatException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace NrBinVerify.Tests
{
  public class RsaPemModExpTests
  {
    /// <summary>
    /// All cases share one key, so every form is compared against the same modulus and exponent.
    /// </summary>
    private static readonly RSA Key = RSA.Create(4096);

    [Theory]
    [InlineData("PUBLIC KEY")]
    [InlineData("RSA PUBLIC KEY")]
    [InlineData("CERTIFICATE")]
    public void ReadsModulusAndExponentFromFileAndText(string form)
    {
      string pem = form switch
      {
        "PUBLIC KEY" => Key.ExportSubjectPublicKeyInfoPem(),
        "RSA PUBLIC KEY" => Key.ExportRSAPublicKeyPem(),
        _ => new CertificateRequest("CN=NrBinVerify", Key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
          .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1)).ExportCertificatePem(),
      };
      // This confirms that the export really produced the header under test, so each case covers
      // its intended form.
      Assert.Contains("-----BEGIN " + form + "-----", pem);
      string path = Path.GetTempFileName();
      File.WriteAllText(path, pem);
      try
      {
        RSAParameters expected = Key.ExportParameters(false);
        // Both entry points are checked with the same assertions, so the string reader and the
        // file reader must agree.
        foreach (var (modulus, exponent) in new[] { RsaPemModExp.ReadFromString(pem), RsaPemModExp.Read(path) })
        {
          Assert.Equal(expected.Modulus, modulus);
          Assert.Equal(expected.Exponent, exponent);
        }
      }
      finally
      {
        File.Delete(path);
      }
    }

    [Fact]
    public void MissingFileGivesNullsAndUnknownHeaderThrows()
    {
      Assert.Equal(((byte[])null, (byte[])null), RsaPemModExp.Read(Path.Combine(Path.GetTempPath(), "no-such-key.pem")));
      Assert.Throws<FormatException>(() => RsaPemModExp.ReadFromString(Key.ExportRSAPrivateKeyPem()));
    }
  }
}
