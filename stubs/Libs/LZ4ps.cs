// Stand-in for LZ4ps: raw LZ4 block encode / decode, handing on to K4os.Compression.LZ4.
using System;

namespace LZ4ps
{
	public static class LZ4Codec
	{
		public static byte[] Encode32(byte[] input, int inputOffset, int inputLength)
		{
			var buffer = new byte[K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(inputLength)];
			int length = K4os.Compression.LZ4.LZ4Codec.Encode(input, inputOffset, inputLength, buffer, 0, buffer.Length);
			if (length < 0)
				throw new Exception("LZ4 encode failed");
			var result = new byte[length];
			Array.Copy(buffer, result, length);
			return result;
		}

		public static byte[] Decode32(byte[] input, int inputOffset, int inputLength, int outputLength)
		{
			var result = new byte[outputLength];
			int length = K4os.Compression.LZ4.LZ4Codec.Decode(input, inputOffset, inputLength, result, 0, outputLength);
			if (length != outputLength)
				throw new Exception("LZ4 block is corrupt or does not decode to " + outputLength + " bytes");
			return result;
		}
	}
}
