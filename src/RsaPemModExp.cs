/*
 * Extracts an RSA modulus and public exponent, as unsigned big-endian byte arrays, from PEM text
 * read from a file or passed as a string. The first header found picks the route:
 * SubjectPublicKeyInfo, PKCS#1 RSAPublicKey, or X.509 certificate. DecodePem turns that block into
 * DER, and a small forward-only DerReader walks it. A certificate is not parsed field by field:
 * each 0x30 byte inside tbsCertificate is tried as the start of a SubjectPublicKeyInfo until one
 * parses. A missing file yields a pair of nulls, while malformed content throws.
 */
using System;
using System.IO;
using System.Text;

namespace NrBinVerify
{
	public static class RsaPemModExp
	{
		public static (byte[] Modulus, byte[] Exponent) Read(string pemOrCertPath)
		{
			// A missing path gives (null, null) instead of an exception, so callers must check for
			// nulls; read and parse errors still throw.
			if (!File.Exists(pemOrCertPath))
			{
				return (null, null);
			}

			var pemText = File.ReadAllText(pemOrCertPath);
			return ReadFromString(pemText);
		}

		public static (byte[] Modulus, byte[] Exponent) ReadFromString(string pem)
		{
			if (pem == null) throw new ArgumentNullException(nameof(pem));

			// BOM/CRLF 处理
			pem = pem.TrimStart('\uFEFF').Replace("\r", "");

			// 1) 通用 SubjectPublicKeyInfo
			if (pem.Contains("-----BEGIN PUBLIC KEY-----"))
			{
				// Headers are tested in this order, so text holding both a PUBLIC KEY block and a
				// CERTIFICATE block yields the public key.
				var der = DecodePem(pem, "-----BEGIN PUBLIC KEY-----", "-----END PUBLIC KEY-----");
				return ReadSubjectPublicKeyInfoDer(der);
			}

			// 2) PKCS#1 RSAPublicKey
			if (pem.Contains("-----BEGIN RSA PUBLIC KEY-----"))
			{
				var der = DecodePem(pem, "-----BEGIN RSA PUBLIC KEY-----", "-----END RSA PUBLIC KEY-----");
				return ReadRsaPublicKeyDer(der);
			}

			// 3) X.509 证书（含 CERTIFICATE）
			if (pem.Contains("-----BEGIN CERTIFICATE-----"))
			{
				var certDer = DecodePem(pem, "-----BEGIN CERTIFICATE-----", "-----END CERTIFICATE-----");
				return ReadRsaFromX509CertificateDer(certDer);
			}

			throw new FormatException("Unsupported PEM header. Expected PUBLIC KEY / RSA PUBLIC KEY / CERTIFICATE.");
		}

		// ---------- 解析 SubjectPublicKeyInfo：SEQUENCE { AlgorithmIdentifier, BIT STRING(RSAPublicKey) } ----------
		private static (byte[] Modulus, byte[] Exponent) ReadSubjectPublicKeyInfoDer(byte[] der)
		{
			var r = new DerReader(der);

			// SubjectPublicKeyInfo
			r.ExpectTag(0x30);
			// The outer length is discarded and never compared with what the inner elements
			// consume, so trailing bytes after the BIT STRING are not examined.
			_ = r.ReadLength();

			// AlgorithmIdentifier (通常是 rsaEncryption + NULL)
			r.ExpectTag(0x30);
			// ExpectTag already consumed the 0x30, so SkipCurrentValue reads only the length and
			// jumps over the content; the algorithm OID is not inspected here.
			r.SkipCurrentValue(); // 跳过整个算法标识

			// BIT STRING
			var bitString = r.ReadBitString(); // byte[] with first byte = unusedBits

			// An empty BIT STRING has no unused-bits byte to drop; otherwise content 00 30 82 01
			// 0A … becomes 30 82 01 0A ….
			if (bitString.Length < 1)
				throw new FormatException("Invalid BIT STRING in SubjectPublicKeyInfo.");

			// 第一个字节是未使用位数（RSA 一般为 0），直接跳过
			var rsaDer = new byte[bitString.Length - 1];
			Buffer.BlockCopy(bitString, 1, rsaDer, 0, rsaDer.Length);

			// 解析内部的 RSAPublicKey
			return ReadRsaPublicKeyDer(rsaDer);
		}

		// ---------- 解析 RSAPublicKey：SEQUENCE { modulus INTEGER, publicExponent INTEGER } ----------
		private static (byte[] Modulus, byte[] Exponent) ReadRsaPublicKeyDer(byte[] rsaDer)
		{
			var r = new DerReader(rsaDer);
			r.ExpectTag(0x30);
			_ = r.ReadLength();

			// A 2048-bit modulus stored as 257 bytes starting 00 C3 comes back as 256 bytes
			// starting C3.
			var n = r.ReadIntegerUnsignedBytes(); // modulus，自动去掉前导 0x00（若有）
			var e = r.ReadIntegerUnsignedBytes(); // exponent

			return (n, e);
		}

		// ---------- 解析 X.509 Certificate：Certificate -> tbsCertificate -> subjectPublicKeyInfo ----------
		private static (byte[] Modulus, byte[] Exponent) ReadRsaFromX509CertificateDer(byte[] certDer)
		{
			var r = new DerReader(certDer);

			// Certificate ::= SEQUENCE { tbsCertificate, signatureAlgorithm, signature }
			r.ExpectTag(0x30);
			_ = r.ReadLength();

			// tbsCertificate ::= SEQUENCE { version[0] (可选), serialNumber, signature, issuer,
			//                               validity, subject, subjectPublicKeyInfo, ...}
			r.ExpectTag(0x30);
			// Reading exactly tbsLen bytes keeps signatureAlgorithm and signature, which follow
			// tbsCertificate, out of the search.
			var tbsLen = r.ReadLength();

			// 在 tbsBytes 里搜索第一个符合 SubjectPublicKeyInfo 的 SEQUENCE
			// 最简单做法：尝试多次偏移，直接交给 ReadSubjectPublicKeyInfoDer 验证；成功即停。
			return FindAndParseSubjectPublicKeyInfo(r.ReadBytes(tbsLen));
		}

		/// <summary>
		/// Each offset holding 0x30 gets a copy of the bytes from there to the end, and the copy is
		/// handed to the SPKI parser. Any exception, such as a wrong tag from an issuer Name
		/// sequence, just moves the scan on, and the first parse with a non-empty modulus wins.
		/// </summary>
		private static (byte[] Modulus, byte[] Exponent) FindAndParseSubjectPublicKeyInfo(byte[] tbsBytes)
		{
			// 在 tbsBytes 里逐偏移尝试解析 SubjectPublicKeyInfo
			// 简化方式：每次把起点移动 1 字节，交给 DerReader 试读
			for (int i = 0; i < tbsBytes.Length; i++)
			{
				// 快速预筛：跳过明显不可能的起始字节
				if (tbsBytes[i] != 0x30) continue; // SEQUENCE 必须从 0x30 开始

				try
				{
					var sliceLen = tbsBytes.Length - i;
					var slice = new byte[sliceLen];
					Buffer.BlockCopy(tbsBytes, i, slice, 0, sliceLen);

					var parsed = ReadSubjectPublicKeyInfoDer(slice);
					if (parsed.Modulus != null && parsed.Modulus.Length > 0)
						return parsed;
				}
				catch
				{
					// 忽略：继续尝试下一个偏移
				}
			}

			// Reached when no 0x30 offset parses as an SPKI with a non-empty modulus.
			throw new FormatException("Failed to locate RSA SubjectPublicKeyInfo inside certificate.");
		}

		// ---------- 基础 DER 读取工具 ----------
		private sealed class DerReader
		{
			/// <summary>
			/// Each read advances the cursor _p through _d, and reading past the end throws
			/// EndOfStreamException.
			/// </summary>
			private readonly byte[] _d;
			private int _p;
			public DerReader(byte[] data) { _d = data ?? throw new ArgumentNullException(nameof(data)); _p = 0; }
			public int Position => _p;

			public int PeekTag() { if (_p >= _d.Length) throw new EndOfStreamException(); return _d[_p]; }

			public void ExpectTag(int tag)
			{
				var t = ReadByte();
				if (t != tag) throw new FormatException($"Unexpected tag 0x{t:X2}, expected 0x{tag:X2}");
			}

			public int ReadByte()
			{
				if (_p >= _d.Length) throw new EndOfStreamException();
				return _d[_p++];
			}

			public int ReadLength()
			{
				int first = ReadByte();
				// In short form the byte is the length itself, e.g. 0x45 gives 69. In long form,
				// 82 01 0A gives 2 octets and 0x010A = 266.
				if ((first & 0x80) == 0) return first; // short form
				int octets = first & 0x7F;
				// Zero octets (indefinite length) is rejected, and a cap of four octets keeps the
				// accumulated length within an int.
				if (octets == 0 || octets > 4) throw new FormatException("Invalid DER length.");
				int acc = 0;
				for (int i = 0; i < octets; i++) acc = (acc << 8) | ReadByte();
				return acc;
			}

			/// <summary>
			/// Unlike a full TLV skip, this expects the caller to have read the tag already.
			/// </summary>
			public void SkipCurrentValue()
			{
				// 读取长度并跳过整个 TLV 值
				var len = ReadLength();
				_p += len;
				if (_p > _d.Length) throw new EndOfStreamException();
			}

			public void SkipNextTlv()
			{
				ReadByte(); // tag
				var len = ReadLength();
				_p += len;
				if (_p > _d.Length) throw new EndOfStreamException();
			}

			/// <summary>
			/// The returned content still begins with the unused-bits byte.
			/// </summary>
			public byte[] ReadBitString()
			{
				ExpectTag(0x03);
				var len = ReadLength();
				// BIT STRING 的第一个字节是 unused bits count
				return ReadBytes(len);
			}

			public byte[] ReadIntegerUnsignedBytes()
			{
				ExpectTag(0x02);
				var len = ReadLength();
				var raw = ReadBytes(len);

				// RSA modulus/exponent 是非负整数；若最高位为 1，需要前置 0x00
				// 我们将结果标准化为去掉可能的前导 0x00
				if (raw.Length > 1 && raw[0] == 0x00)
				{
					var trimmed = new byte[raw.Length - 1];
					Buffer.BlockCopy(raw, 1, trimmed, 0, trimmed.Length);
					return trimmed;
				}
				return raw;
			}
			public byte[] ReadBytes(int len)
			{
				if (len < 0 || _p + len > _d.Length) throw new EndOfStreamException();
				var b = new byte[len];
				Buffer.BlockCopy(_d, _p, b, 0, len);
				_p += len;
				return b;
			}
		}

		// ---------- PEM 解码 ----------
		private static byte[] DecodePem(string pem, string begin, string end)
		{
			int b = pem.IndexOf(begin, StringComparison.Ordinal);
			int e = pem.IndexOf(end, StringComparison.Ordinal);
			// Only the first begin marker and the first end marker are used, so text with several
			// blocks decodes just the first.
			if (b < 0 || e < 0 || e <= b) throw new FormatException("Invalid PEM boundaries.");
			b += begin.Length;
			var base64 = pem.Substring(b, e - b);

			// 清理空白
			var sb = new StringBuilder(base64.Length);
			foreach (var ch in base64)
			{
				// Line breaks, spaces and any other characters outside the base64 alphabet are
				// dropped. Convert.FromBase64String still throws FormatException if the remaining
				// length or padding is invalid.
				if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') ||
					(ch >= '0' && ch <= '9') || ch == '+' || ch == '/' || ch == '=')
					sb.Append(ch);
			}
			return Convert.FromBase64String(sb.ToString());
		}
	}
}
