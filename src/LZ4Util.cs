/*
 * Compresses or decompresses data with LZ4, prefixing compressed output with the original length
 * as four little-endian bytes so decoding can size its buffer. The file overload reads the whole
 * input, runs the array overload and writes its result.
 */
using System;
using System.IO;
using UnityEngine;
using LZ4ps;

public class LZ4Util
{
    public static void Do(string iPath, string oPath, bool encode)
    {
        byte[] fromFile = File.ReadAllBytes(iPath);
        var tToFile = Do(fromFile, encode);

        File.WriteAllBytes(oPath, tToFile);
    }

    public static byte[] Do(byte[] inBytes, bool encode)
    {
        // Null or empty input returns null instead of a header-only array.
        if (inBytes == null || inBytes.Length == 0)
            return null;
        try
        {
            if (encode)
            {
                var encodeData = LZ4Codec.Encode32(inBytes, 0, inBytes.Length);
                byte[] tResult = new byte[4 + encodeData.Length];

                // Stores the length low byte first; length 300 gives 44, 1, 0, 0.
                for (int i = 0; i < 4; i++)
                {
                    int right = i * 8;
                    tResult[i] = (byte)((inBytes.Length >> right) & 255);
                }
                Array.Copy(encodeData, 0, tResult, 4, encodeData.Length);

                return tResult;
            }
            else
            {
                //解前4byte是原本byte長度
                int tSrcLen = 0;
                // Reads bytes 3 down to 0, reversing the encoder's order; 44, 1, 0, 0 becomes
                // 1*256+44 = 300.
                for (int i = 3; i >= 0; i--)
                {
                    tSrcLen = (tSrcLen << 8) + inBytes[i];
                }

                return LZ4Codec.Decode32(inBytes, 4, inBytes.Length - 4, tSrcLen);
            }
        }
        catch (System.Exception ex)
        {
            // Any exception is logged, and the method then returns null.
            Debug.Log(ex.StackTrace + ex.Message);
        }

        return null;
    }
}
