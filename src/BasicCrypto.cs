using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public class BasicCrypto
{
	protected static bool ExposeIV = true;

	public BasicCrypto()
	{
	}

	public static byte[] HexStringToBytes(string hex)
	{
		int length = hex.Length / 2;
		int length1 = length * 2;
		byte[] num = new byte[length];
		for (int i = 0; i < length1; i++)
		{
			char chr = hex[i];
			int num1;
			if (chr >= '0' && chr <= '9')
			{
				num1 = chr - 48;
			}
			else
			{
				num1 = (chr | ' ') - 97 + 10;
			}
			if ((i & 1) == 0)
			{
				num1 <<= 4;
			}
			num[i / 2] = (byte)(num[i / 2] | num1);
		}
		return num;
	}

	public static string BytesToHexString(byte[] bytes)
	{
		StringBuilder stringBuilder = new StringBuilder();
		for (int i = 0; i < (int)bytes.Length; i++)
		{
			byte num = bytes[i];
			stringBuilder.Append(num.ToString("x2"));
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

        if (compressEncDicsBits > 0)
        {
            expandedData = LzmaUtil.Do(expandedData, false, 0, null);
        }

        byte[] iV = null;
		if (BasicCrypto.ExposeIV)
		{
			int num = expandedData[(int)expandedData.Length - 1];
			int length = (int)expandedData.Length - 1 - num;
			iV = new byte[num];
			Array.Copy(expandedData, length, iV, 0, num);
			byte[] numArray = new byte[length];
			Array.Copy(expandedData, 0, numArray, 0, length);
			expandedData = numArray;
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
                byte[] numArray1 = cryptoTransform.TransformFinalBlock(expandedData, 0, (int)expandedData.Length);

                if (compressSrcDicsBits > 0)
                {
                    numArray1 = LzmaUtil.Do(numArray1, false, 0, null);
                }

                return numArray1;
			}
			finally
			{
				if (cryptoTransform != null)
				{
					((IDisposable)cryptoTransform).Dispose();
				}
			}
		}
		finally
		{
			if (rijndaelManaged != null)
			{
				((IDisposable)rijndaelManaged).Dispose();
			}
		}
	}

	public static string DecryptEx(string key, string enc, int compressSrcDicsBits, int compressEncDicsBits)
	{
		byte[] numArray = Convert.FromBase64String(enc);
		byte[] bytes = BasicCrypto.DecryptEx(key, numArray, compressSrcDicsBits, compressEncDicsBits);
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
			rijndaelManaged.GenerateIV();
			rijndaelManaged.Mode = CipherMode.CBC;
			rijndaelManaged.Padding = PaddingMode.PKCS7;
			ICryptoTransform cryptoTransform = rijndaelManaged.CreateEncryptor();
			try
			{
				byte[] numArray = cryptoTransform.TransformFinalBlock(srcBytes, 0, (int)srcBytes.Length);
				if (BasicCrypto.ExposeIV)
				{
					byte[] length = new byte[(int)numArray.Length + (int)rijndaelManaged.IV.Length + 1];
					Array.Copy(numArray, 0, length, 0, (int)numArray.Length);
					Array.Copy(rijndaelManaged.IV, 0, length, (int)numArray.Length, (int)rijndaelManaged.IV.Length);
					length[(int)length.Length - 1] = (byte)((int)rijndaelManaged.IV.Length);
					numArray = length;
				}
				if (compressEncDicsBits > 0)
				{
					numArray = LzmaUtil.Do(numArray, true, compressEncDicsBits, null);
				}
				return numArray;
			}
			finally
			{
				if (cryptoTransform != null)
				{
					((IDisposable)cryptoTransform).Dispose();
				}
			}
		}
		finally
		{
			if (rijndaelManaged != null)
			{
				((IDisposable)rijndaelManaged).Dispose();
			}
		}
	}

	public static string EncryptEx(string key, string src, int compressSrcDicsBits, int compressEncDicsBits)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(src);
		byte[] numArray = BasicCrypto.EncryptEx(key, bytes, compressSrcDicsBits, compressEncDicsBits);
		return Convert.ToBase64String(numArray);
	}

	public static string GetDefaultKey()
	{
		string deviceUniqueIdentifier = SystemInfo.deviceUniqueIdentifier;
		MD5CryptoServiceProvider mD5CryptoServiceProvider = new MD5CryptoServiceProvider();
		try
		{
			byte[] numArray = mD5CryptoServiceProvider.ComputeHash(Encoding.UTF8.GetBytes(deviceUniqueIdentifier));
			return BasicCrypto.BytesToHexString(numArray);
		}
		finally
		{
			if (mD5CryptoServiceProvider != null)
			{
				((IDisposable)mD5CryptoServiceProvider).Dispose();
			}
		}
	}
}
