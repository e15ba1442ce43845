/*
 * Checks that a binary carries an RSA-4096 signed record and that the file still matches it.
 * Verifier holds a public modulus and exponent that are loaded at construction. BinaryVerify opens
 * the file, and FindAndRecoverSign reads a 512-byte signature from an offset stored at 0x1C.
 * RSA4096.Recover turns that signature into a 44-byte payload, which SignInfo splits into a
 * SHA-256 digest, an entry point value and a data range. The data range is then hashed with
 * SHA256HASH and compared, and then the PE entry point address is read and compared. Each stage
 * has its own BIN_VERIFY_RES code and the check stops at the first failure.
 */
using System;
using System.Linq;
using System.IO;
namespace NrBinVerify
{
  /// <summary>
  /// Result codes for BinaryVerify. SUCCESS is 0 and the failure codes follow from 1 in declaration
  /// order, grouped by the stage that produces them.
  /// </summary>
  public enum BIN_VERIFY_RES : uint
  {
    SUCCESS = 0,

    INCORRECT_PEMDATA,

    OPEN_BINARY_FAIL,
    INCORRECT_SIGNATURE,

    CALCULATE_HASH_FAIL,
    INCORRECT_HASH,

    READ_ELFANEW_FAIL,
    READ_EPADDR_FAIL,
    INCORRECT_EPADDR,
  }

  internal class SignInfo
  {
    internal byte[] hash;
    internal uint addr_of_ep;
    internal uint data_off;
    internal uint data_len;
    /// <summary>
    /// Expects at least 44 bytes: the digest at 0-31, then addr_of_ep, data_off and data_len as
    /// 32-bit values at 32, 36 and 40, decoded by BitConverter in host byte order.
    /// </summary>
    internal SignInfo(byte[] serialized_data)
    {
      this.hash = new byte[SHA256HASH.SHA256_DIGEST_LEN];
      Array.Copy(serialized_data, this.hash, SHA256HASH.SHA256_DIGEST_LEN);
      this.addr_of_ep = BitConverter.ToUInt32(serialized_data, 32);
      this.data_off = BitConverter.ToUInt32(serialized_data, 36);
      this.data_len = BitConverter.ToUInt32(serialized_data, 40);
    }
  }
  internal class RSA2048
  {
    internal static readonly int RSA2048_SIGN_LEN = 256;

    /// <summary>
    /// Converts a big-endian unsigned byte array into a non-negative BigInteger.
    /// </summary>
    internal static System.Numerics.BigInteger FromBigEndian(byte[] value)
    {
      // The extra leading zero becomes the most significant byte after reversal, so BigInteger
      // never reads the value as negative; {0x80} gives 128 rather than -128.
      byte[] bytes = new byte[value.Length + 1];
      Buffer.BlockCopy(value, 0, bytes, 1, value.Length);
      Array.Reverse(bytes);
      return new System.Numerics.BigInteger(bytes);
    }

    /// <summary>
    /// Same steps as RSA4096.Recover, but for a 256-byte modulus and signature; see that method for
    /// the padding layout.
    /// </summary>
    internal static byte[] Recover(byte[] modulous, byte[] exponent, byte[] signature)
    {
      if (modulous == null || exponent == null || signature == null)
      {
        return null;
      }
      /* Check the LEN if not 256*/
      if (modulous.Length != RSA2048_SIGN_LEN || modulous.Length != signature.Length)
      {
        return null;
      }
      /* Recover the message with <padding> || <hash(message)> */

      System.Numerics.BigInteger n = FromBigEndian(modulous);
      System.Numerics.BigInteger e = FromBigEndian(exponent);

      byte[] message = System.Numerics.BigInteger.ModPow(FromBigEndian(signature), e, n).ToByteArray();
      if (message.Length < RSA2048_SIGN_LEN)
      {
        Array.Resize(ref message, RSA2048_SIGN_LEN);
      }
      Array.Reverse(message);

      /* Verify the padding of recovered message*/
      if (message[0] != 0 || message[1] != 0x1)
      {
        return null;
      }

      int i = 2;
      for (; i < RSA2048_SIGN_LEN; i++)
      {
        if (message[i] != 0xFF)
        {
          break;
        }
      }

      /* Check the padding */
      if (i == RSA2048_SIGN_LEN || i - 2 < 8)
      {
        return null;
      }
      /* Check the separator */

      if (message[i++] != 0 || i == RSA2048_SIGN_LEN)
      {
        return null;
      }

      /* The rest of message is treat as the hash of data */
      byte[] output = new byte[RSA2048_SIGN_LEN - i];
      Buffer.BlockCopy(message, i, output, 0, output.Length);

      return output;
    }
  }

  internal class RSA4096
  {
    internal static readonly int RSA4096_SIGN_LEN = 512;

    /// <summary>
    /// Converts a big-endian unsigned byte array into a non-negative BigInteger.
    /// </summary>
    internal static System.Numerics.BigInteger FromBigEndian(byte[] value)
    {
      byte[] bytes = new byte[value.Length + 1];
      Buffer.BlockCopy(value, 0, bytes, 1, value.Length);
      Array.Reverse(bytes);
      return new System.Numerics.BigInteger(bytes);
    }

    internal static byte[] Recover(byte[] modulous, byte[] exponent, byte[] signature)
    {
      if (modulous == null || exponent == null || signature == null)
      {
        return null;
      }
      /* Check the LEN if not 512*/
      if (modulous.Length != RSA4096_SIGN_LEN || modulous.Length != signature.Length)
      {
        return null;
      }
      /* Recover the message with <padding> || <hash(message)> */

      System.Numerics.BigInteger n = FromBigEndian(modulous);
      System.Numerics.BigInteger e = FromBigEndian(exponent);

      // ToByteArray is little-endian and drops high zero bytes, so a short result is padded at its
      // end and then reversed into a 512-byte big-endian block. A result that gains a sign byte is
      // 513 long. It keeps that zero first and then fails the 0x01 check below, because its next
      // byte is at least 0x80.
      byte[] message = System.Numerics.BigInteger.ModPow(FromBigEndian(signature), e, n).ToByteArray();
      if (message.Length < RSA4096_SIGN_LEN)
      {
        Array.Resize(ref message, RSA4096_SIGN_LEN);
      }
      Array.Reverse(message);

      /* Verify the padding of recovered message*/
      if (message[0] != 0 || message[1] != 0x1)
      {
        return null;
      }

      // The expected layout is 00 01, a run of 0xFF, then 00, then the payload. For the 44-byte
      // payload FindAndRecoverSign wants, the run spans indexes 2 to 466 and the loop stops at i =
      // 467. The separator check moves i to 468, and 512 - 468 = 44 bytes are returned.
      int i = 2;
      for (; i < RSA4096_SIGN_LEN; i++)
      {
        if (message[i] != 0xFF)
        {
          break;
        }
      }

      /* Check the padding */
      if (i == RSA4096_SIGN_LEN || i - 2 < 8)
      {
        return null;
      }
      /* Check the separator */

      if (message[i++] != 0 || i == RSA4096_SIGN_LEN)
      {
        return null;
      }

      /* The rest of message is treat as the hash of data */
      byte[] output = new byte[RSA4096_SIGN_LEN - i];
      Buffer.BlockCopy(message, i, output, 0, output.Length);

      return output;
    }
  }

  internal class MD5HASH
  {
    internal static readonly int MD5_DIGEST_LEN = 16;

    private static readonly uint BUFFER_SIZE = 4096;

    /// <summary>
    /// Same chunked reading as GetSHA256DigestFromFile, producing a 16-byte MD5 digest instead.
    /// </summary>
    internal static byte[] GetMD5DigestFromFile(FileStream fs, long data_off, ulong data_len)
    {
      ulong total_read_len = 0;
      if (fs == null || data_off < 0 || fs.Length <= data_off)
      {
        return null;
      }

      using System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();

      fs.Seek(data_off, SeekOrigin.Begin);

      byte[] buffer = new byte[BUFFER_SIZE];

      while (total_read_len < data_len)
      {
        uint to_read_len = (uint)(data_len - total_read_len);
        if (to_read_len > BUFFER_SIZE)
        {
          to_read_len = BUFFER_SIZE;
        }
        if (fs.Read(buffer, 0, (int)to_read_len) != to_read_len)
        {
          return null;
        }
        md5.TransformBlock(buffer, 0, (int)to_read_len, null, 0);
        total_read_len += to_read_len;
      }

      md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
      return md5.Hash;
    }
  }

  internal class SHA256HASH
  {
    internal static readonly int SHA256_DIGEST_LEN = 32;

    private static readonly uint BUFFER_SIZE = 4096;

    /// <summary>
    /// Returns null for a null stream or an offset outside the file. A data_len of 0 skips the loop
    /// and yields the digest of empty input.
    /// </summary>
    internal static byte[] GetSHA256DigestFromFile(FileStream fs, long data_off, ulong data_len)
    {
      ulong total_read_len = 0;
      if (fs == null || data_off < 0 || fs.Length <= data_off)
      {
        return null;
      }

      using System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

      fs.Seek(data_off, SeekOrigin.Begin);

      byte[] buffer = new byte[BUFFER_SIZE];

      while (total_read_len < data_len)
      {
        // Reads at most 4096 bytes per pass, so a data_len of 10000 reads 4096, 4096 and then
        // 1808. Any short read ends the method with null, so the whole range must lie inside the
        // file.
        uint to_read_len = (uint)(data_len - total_read_len);
        if (to_read_len > BUFFER_SIZE)
        {
          to_read_len = BUFFER_SIZE;
        }
        if (fs.Read(buffer, 0, (int)to_read_len) != to_read_len)
        {
          return null;
        }
        sha256.TransformBlock(buffer, 0, (int)to_read_len, null, 0);
        total_read_len += to_read_len;
      }

      // The empty final block completes the hash and fills in Hash, which is read here before the
      // using declaration disposes the object at method exit.
      sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
      return sha256.Hash;
    }
  }

  public class Verifier
  {
    /// <summary>
    /// RSA4096_SIGN_LEN
    /// </summary>
    const int signature_size = 512;

    /// <summary>
    /// Serialized SignInfo: hash(32) + addr_of_ep(4) + data_off(4) + data_len(4)
    /// </summary>
    const int sign_info_size = 44;

    /// <summary>
    /// RSA public key: Modulous
    /// </summary>
    private byte[] Modulous;

    /// <summary>
    /// RSA public key: Exponent
    /// </summary>
    private byte[] Exponent;
    /// <summary>
    /// IsFilePath decides whether pem is a path for RsaPemModExp.Read or PEM text for
    /// RsaPemModExp.ReadFromString. If either leaves Modulous or Exponent null, BinaryVerify
    /// reports INCORRECT_PEMDATA.
    /// </summary>
    public Verifier(string pem, bool IsFilePath)
    {
      if (IsFilePath)
      {
        var (n, e) = RsaPemModExp.Read(pem);
        Modulous = n;
        Exponent = e;
      }
      else
      {
        var (n, e) = RsaPemModExp.ReadFromString(pem);
        Modulous = n;
        Exponent = e;
      }
    }
    public BIN_VERIFY_RES BinaryVerify(string BinPath)
    {
      if (Modulous == null || Exponent == null)
      {
        return BIN_VERIFY_RES.INCORRECT_PEMDATA;
      }

      if (!File.Exists(BinPath))
        return BIN_VERIFY_RES.OPEN_BINARY_FAIL;

      // One stream serves every stage, and each stage seeks to an absolute position before
      // reading, so earlier reads don't shift later ones.
      using (FileStream fs = new FileStream(BinPath, FileMode.Open, FileAccess.Read))
      {
        SignInfo SignatureInfo = FindAndRecoverSign(fs);
        if (SignatureInfo == null)
          return BIN_VERIFY_RES.INCORRECT_SIGNATURE;

        // Hashes data_len bytes starting at data_off, both taken from the recovered payload, and
        // compares the result with the digest carried in that same payload.
        byte[] SignatureHash = SHA256HASH.GetSHA256DigestFromFile(fs, SignatureInfo.data_off, SignatureInfo.data_len);
        if (SignatureHash == null)
          return BIN_VERIFY_RES.CALCULATE_HASH_FAIL;

        if (!SignatureHash.SequenceEqual(SignatureInfo.hash))
          return BIN_VERIFY_RES.INCORRECT_HASH;

        byte[] elfanew_buf = new byte[4]; // DataWidth of DWORD
        // 0x3C is e_lfanew in the PE DOS header, the file offset of the PE signature.
        if (fs.Seek(0x3C, SeekOrigin.Begin) != 0x3C)
          return BIN_VERIFY_RES.READ_ELFANEW_FAIL;

        if (fs.Read(elfanew_buf, 0, 4) != 4)
          return BIN_VERIFY_RES.READ_ELFANEW_FAIL;

        uint elfanew = BitConverter.ToUInt32(elfanew_buf, 0);

        byte[] ep_buf = new byte[4]; // DataWidth of DWORD
        // AddressOfEntryPoint sits 0x28 past the PE signature: 4 signature bytes, 20 file header
        // bytes, then 16 bytes into the optional header. Seeking past the end succeeds on a
        // FileStream, so a truncated file is caught by the short Read that follows.
        if (fs.Seek(elfanew + 0x28, SeekOrigin.Begin) != elfanew + 0x28)
          return BIN_VERIFY_RES.READ_EPADDR_FAIL;

        if (fs.Read(ep_buf, 0, 4) != 4)
          return BIN_VERIFY_RES.READ_EPADDR_FAIL;

        uint ep_raddr = BitConverter.ToUInt32(ep_buf, 0);

        // The entry point recorded in the signed payload must equal the value read from the file
        // itself.
        if (ep_raddr != SignatureInfo.addr_of_ep)
          return BIN_VERIFY_RES.INCORRECT_EPADDR;
      }
      return BIN_VERIFY_RES.SUCCESS;
    }
    private SignInfo FindAndRecoverSign(FileStream fs)
    {
      // The signature's file offset is stored as a 64-bit integer at 0x1C, and the 512-byte
      // signature is read from that offset.
      byte[] sign_off_buf = new byte[8]; // DataWidth of QWORD
      byte[] sign = new byte[signature_size];

      if (fs.Seek(0x1c, SeekOrigin.Begin) != 0x1c)
      {
        return null;
      }

      if (fs.Read(sign_off_buf, 0, 8) != 8)
      {
        return null;
      }

      long sign_off = BitConverter.ToInt64(sign_off_buf, 0);
      if (fs.Seek(sign_off, SeekOrigin.Begin) != sign_off)
      {
        return null;
      }

      if (fs.Read(sign, 0, signature_size) != signature_size)
      {
        return null;
      }

      // Recover returns null on a wrong key length or bad padding. A payload of any length other
      // than 44 bytes is also rejected here, before SignInfo parses it.
      byte[] signature = RSA4096.Recover(Modulous, Exponent, sign);

      if (signature == null || signature.Length != sign_info_size)
      {
        return null;
      }

      return new SignInfo(signature);
    }
  }
}
