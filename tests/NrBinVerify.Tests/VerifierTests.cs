/*
 * Builds small signed PE-shaped files and checks that the verifier accepts a correct one and
 * reports a specific code when exactly one piece is broken. The constructor writes the public-key
 * PEM into a temporary directory, and Dispose removes that directory. WriteSignedFile signs by raw
 * RSA exponentiation with the private exponent, then optionally corrupts one byte.
 */
using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using Xunit;

namespace NrBinVerify.Tests
{
  public class VerifierTests : IDisposable
  {
    private static readonly RSA Key = RSA.Create(4096);

    /// <summary>
    /// xUnit constructs the class once per test, so each test gets its own directory.
    /// </summary>
    private readonly DirectoryInfo dir = Directory.CreateTempSubdirectory();

    private readonly string pemFile;

    public VerifierTests()
    {
      pemFile = Path.Combine(dir.FullName, "pub.pem");
      File.WriteAllText(pemFile, Key.ExportSubjectPublicKeyInfoPem());
    }

    public void Dispose()
    {
      dir.Delete(true);
    }

    /// <summary>
    /// Writes a PE-shaped file: e_lfanew 0x80 at 0x3C, entry point 0x1234 at 0xA8, hashed range
    /// [0x100, 0x200), and at 0x200 (its offset stored at 0x1C) the raw RSA signature of the SignInfo.
    /// </summary>
    private string WriteSignedFile(RSA key, uint dataOff, int changedByte)
    {
      byte[] file = new byte[0x400];
      for (int i = 0x100; i < 0x200; i++)
      {
        file[i] = (byte)i;
      }
      BitConverter.TryWriteBytes(file.AsSpan(0x1C), 0x200L);
      BitConverter.TryWriteBytes(file.AsSpan(0x3C), 0x80u);
      BitConverter.TryWriteBytes(file.AsSpan(0xA8), 0x1234u);

      // PKCS#1 v1.5 type 1: 00 01 FF..FF 00 || SignInfo(hash, addr_of_ep, data_off, data_len)
      byte[] message = new byte[512];
      message[1] = 1;
      // Fills bytes 2 to 466, which is 465 bytes (512 − 44 − 3). Byte 467 stays 00 as the
      // separator before the 44-byte SignInfo at 468.
      Array.Fill(message, (byte)0xFF, 2, 512 - 44 - 3);
      SHA256.HashData(file.AsSpan(0x100, 0x100)).CopyTo(message, 512 - 44);
      BitConverter.TryWriteBytes(message.AsSpan(512 - 12), 0x1234u);
      BitConverter.TryWriteBytes(message.AsSpan(512 - 8), dataOff);
      BitConverter.TryWriteBytes(message.AsSpan(512 - 4), 0x100u);

      RSAParameters p = key.ExportParameters(true);
      // Uses raw m^d mod n rather than a library signing call, so the block carries the custom
      // SignInfo instead of a DigestInfo.
      byte[] signature = BigInteger.ModPow(new BigInteger(message, true, true), new BigInteger(p.D, true, true),
        new BigInteger(p.Modulus, true, true)).ToByteArray(true, true);
      // The big-endian result can be shorter than 512 bytes. Right-aligning it keeps the implied
      // leading zeros and ends the signature at 0x400.
      signature.CopyTo(file, 0x400 - signature.Length);

      if (changedByte >= 0)
      {
        // XOR with 0x5A always changes the byte, and it is applied after signing.
        file[changedByte] ^= 0x5A;
      }
      string path = Path.Combine(dir.FullName, "app.exe");
      File.WriteAllBytes(path, file);
      return path;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SignedFileVerifies(bool isFilePath)
    {
      string bin = WriteSignedFile(Key, 0x100, -1);

      // When isFilePath is false, the PEM text itself is passed instead of a path.
      Assert.Equal(BIN_VERIFY_RES.SUCCESS, new Verifier(isFilePath ? pemFile : Key.ExportSubjectPublicKeyInfoPem(), isFilePath).BinaryVerify(bin));
    }

    [Theory]
    [InlineData(BIN_VERIFY_RES.INCORRECT_HASH)]
    [InlineData(BIN_VERIFY_RES.INCORRECT_SIGNATURE)]
    [InlineData(BIN_VERIFY_RES.INCORRECT_EPADDR)]
    [InlineData(BIN_VERIFY_RES.CALCULATE_HASH_FAIL)]
    [InlineData(BIN_VERIFY_RES.OPEN_BINARY_FAIL)]
    [InlineData(BIN_VERIFY_RES.INCORRECT_PEMDATA)]
    public void ReportsEachFailure(BIN_VERIFY_RES expected)
    {
      // Breaks one thing per case: a foreign key for the signature, and a data offset of 0x1000
      // past the 0x400-byte file for hashing. It also flips a byte inside the hashed range, or the
      // entry-point field at 0xA8 (e_lfanew 0x80 + 0x28).
      string bin = WriteSignedFile(
        expected == BIN_VERIFY_RES.INCORRECT_SIGNATURE ? RSA.Create(4096) : Key,
        expected == BIN_VERIFY_RES.CALCULATE_HASH_FAIL ? 0x1000u : 0x100u,
        expected == BIN_VERIFY_RES.INCORRECT_HASH ? 0x180 : expected == BIN_VERIFY_RES.INCORRECT_EPADDR ? 0xA8 : -1);

      string binFile = expected == BIN_VERIFY_RES.OPEN_BINARY_FAIL ? bin + ".missing" : bin;
      string keyFile = expected == BIN_VERIFY_RES.INCORRECT_PEMDATA ? pemFile + ".missing" : pemFile;
      Assert.Equal(expected, new Verifier(keyFile, true).BinaryVerify(binFile));
    }
  }
}
