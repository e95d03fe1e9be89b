/*
 * Encrypts and decrypts strings or byte arrays with AES-128 (Rijndael with 128-bit key and block)
 * in CBC mode with PKCS7 padding, keyed by a hex string. EncryptEx can pass the plaintext through
 * LzmaUtil.Do before encrypting, append the IV when ExposeIV is set, and pass the whole result
 * through LzmaUtil.Do again. DecryptEx undoes these steps in reverse order. The string overloads
 * wrap the byte overloads with UTF-8 and Base64, and GetDefaultKey supplies a per-device key.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public class BasicCrypto
{
	/// <summary>
	/// When true, each ciphertext ends with its IV followed by one byte holding the IV length. Both
	/// directions read this flag, so data written under one setting cannot be read under the other.
	/// </summary>
	protected static bool ExposeIV = true;

	public static byte[] HexStringToBytes(string hex)
	{
		// An odd trailing character is ignored, so "abc" yields the single byte 0xab.
		int length = hex.Length / 2;
		int hexLength = length * 2;
		byte[] bytes = new byte[length];
		for (int i = 0; i < hexLength; i++)
		{
			char chr = hex[i];
			int nibble;
			if (chr >= '0' && chr <= '9')
			{
				nibble = chr - '0';
			}
			else
			{
				// OR-ing with a space (0x20) lowercases 'A'–'F', so 'B' and 'b' both give 11.
				nibble = (chr | ' ') - 'a' + 10;
			}
			// Even indexes hold the high nibble, so "3f" gives 0x30 | 0x0f = 0x3f.
			if ((i & 1) == 0)
			{
				nibble <<= 4;
			}
			bytes[i / 2] = (byte)(bytes[i / 2] | nibble);
		}
		return bytes;
	}

	public static string BytesToHexString(byte[] bytes)
	{
		StringBuilder stringBuilder = new StringBuilder();
		for (int i = 0; i < bytes.Length; i++)
		{
			// "x2" writes two lowercase digits per byte, which HexStringToBytes reads back
			// unchanged.
			stringBuilder.Append(bytes[i].ToString("x2"));
		}
		return stringBuilder.ToString();
	}

	public static string Decrypt(string key, string enc)
	{
		return BasicCrypto.DecryptEx(key, enc, 0, 0);
	}

	public static byte[] DecryptEx(string key, byte[] encBytes, int compressSrcDicsBits, int compressEncDicsBits)
	{
		byte[] keyBytes = BasicCrypto.HexStringToBytes(key);
		byte[] expandedData = encBytes;

        // The outer LzmaUtil step runs first because EncryptEx applies it last, after the IV has
        // been appended.
        if (compressEncDicsBits > 0)
        {
            expandedData = LzmaUtil.Do(expandedData, false, 0, null);
        }

        byte[] iV = null;
		if (BasicCrypto.ExposeIV)
		{
			// The last byte gives the IV length. For a 33-byte input with 16 there, bytes 0–15 are
			// cipher, bytes 16–31 are the IV, and byte 32 is the length.
			int ivLength = expandedData[expandedData.Length - 1];
			int length = expandedData.Length - 1 - ivLength;
			iV = new byte[ivLength];
			Array.Copy(expandedData, length, iV, 0, ivLength);
			byte[] cipherBytes = new byte[length];
			Array.Copy(expandedData, 0, cipherBytes, 0, length);
			expandedData = cipherBytes;
		}
		RijndaelManaged rijndaelManaged = new RijndaelManaged();
		try
		{
			rijndaelManaged.KeySize = 128;
			rijndaelManaged.BlockSize = 128;
			rijndaelManaged.Key = keyBytes;
			if (BasicCrypto.ExposeIV)
			{
				rijndaelManaged.IV = iV;
			}
			rijndaelManaged.Mode = CipherMode.CBC;
			rijndaelManaged.Padding = PaddingMode.PKCS7;
			ICryptoTransform cryptoTransform = rijndaelManaged.CreateDecryptor();
			try
            {
                // A wrong key or corrupted data makes the padding check fail here with a
                // CryptographicException.
                byte[] plainBytes = cryptoTransform.TransformFinalBlock(expandedData, 0, expandedData.Length);

                if (compressSrcDicsBits > 0)
                {
                    plainBytes = LzmaUtil.Do(plainBytes, false, 0, null);
                }

                return plainBytes;
			}
			finally
			{
				if (cryptoTransform != null)
				{
					cryptoTransform.Dispose();
				}
			}
		}
		finally
		{
			if (rijndaelManaged != null)
			{
				rijndaelManaged.Dispose();
			}
		}
	}

	public static string DecryptEx(string key, string enc, int compressSrcDicsBits, int compressEncDicsBits)
	{
		// The input must be Base64, as produced by the string EncryptEx.
		byte[] encBytes = Convert.FromBase64String(enc);
		byte[] bytes = BasicCrypto.DecryptEx(key, encBytes, compressSrcDicsBits, compressEncDicsBits);
		return Encoding.UTF8.GetString(bytes);
	}

	public static string Encrypt(string key, string src)
	{
		return BasicCrypto.EncryptEx(key, src, 0, 0);
	}

	public static byte[] EncryptEx(string key, byte[] srcBytes, int compressSrcDicsBits, int compressEncDicsBits)
	{
		byte[] keyBytes = BasicCrypto.HexStringToBytes(key);
		if (compressSrcDicsBits > 0)
		{
			srcBytes = LzmaUtil.Do(srcBytes, true, compressSrcDicsBits, null);
		}
		RijndaelManaged rijndaelManaged = new RijndaelManaged();
		try
		{
			rijndaelManaged.KeySize = 128;
			rijndaelManaged.BlockSize = 128;
			rijndaelManaged.Key = keyBytes;
			// A fresh random IV is made on each call, so encrypting the same input twice gives
			// different output.
			rijndaelManaged.GenerateIV();
			rijndaelManaged.Mode = CipherMode.CBC;
			rijndaelManaged.Padding = PaddingMode.PKCS7;
			ICryptoTransform cryptoTransform = rijndaelManaged.CreateEncryptor();
			try
			{
				byte[] encBytes = cryptoTransform.TransformFinalBlock(srcBytes, 0, srcBytes.Length);
				if (BasicCrypto.ExposeIV)
				{
					// The layout is [ciphertext][IV][IV length byte], which DecryptEx parses from
					// the end.
					byte[] withIV = new byte[encBytes.Length + rijndaelManaged.IV.Length + 1];
					Array.Copy(encBytes, 0, withIV, 0, encBytes.Length);
					Array.Copy(rijndaelManaged.IV, 0, withIV, encBytes.Length, rijndaelManaged.IV.Length);
					withIV[withIV.Length - 1] = (byte)rijndaelManaged.IV.Length;
					encBytes = withIV;
				}
				if (compressEncDicsBits > 0)
				{
					encBytes = LzmaUtil.Do(encBytes, true, compressEncDicsBits, null);
				}
				return encBytes;
			}
			finally
			{
				if (cryptoTransform != null)
				{
					cryptoTransform.Dispose();
				}
			}
		}
		finally
		{
			if (rijndaelManaged != null)
			{
				rijndaelManaged.Dispose();
			}
		}
	}

	public static string EncryptEx(string key, string src, int compressSrcDicsBits, int compressEncDicsBits)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(src);
		byte[] encBytes = BasicCrypto.EncryptEx(key, bytes, compressSrcDicsBits, compressEncDicsBits);
		return Convert.ToBase64String(encBytes);
	}

	public static string GetDefaultKey()
	{
		// The key is the MD5 of the device identifier in hex: 32 characters, or 16 bytes for
		// AES-128. Data encrypted with it decrypts only where the same identifier is reported.
		string deviceUniqueIdentifier = SystemInfo.deviceUniqueIdentifier;
		MD5CryptoServiceProvider mD5CryptoServiceProvider = new MD5CryptoServiceProvider();
		try
		{
			byte[] hash = mD5CryptoServiceProvider.ComputeHash(Encoding.UTF8.GetBytes(deviceUniqueIdentifier));
			return BasicCrypto.BytesToHexString(hash);
		}
		finally
		{
			if (mD5CryptoServiceProvider != null)
			{
				mD5CryptoServiceProvider.Dispose();
			}
		}
	}
}
