// Stand-in for the LZMA SDK (SevenZip, SevenZip.Compression.LZMA): raw LZMA Encoder / Decoder,
// handing on to SharpCompress (LzmaStream, LzmaEncoderProperties).
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip
{
	public interface ICodeProgress
	{
		void SetProgress(long inSize, long outSize);
	}

	public enum CoderPropID
	{
		DefaultProp = 0, DictionarySize, UsedMemorySize, Order, BlockSize, PosStateBits, LitContextBits, LitPosBits,
		NumFastBytes, MatchFinder, MatchFinderCycles, NumPasses, Algorithm, NumThreads, EndMarker
	}
}

namespace SevenZip.Compression.LZMA
{
	public class Encoder
	{
		const int ChunkSize = 1 << 16;
		int dictionarySize = 1 << 22;
		int numFastBytes = 32;
		bool endMarker;
		byte[] written;

		// Only the dictionary size, fast bytes and end marker are passed on; SharpCompress always uses lc=3, lp=0, pb=2.
		public void SetCoderProperties(CoderPropID[] propIDs, object[] properties)
		{
			// Other IDs are ignored and no value is range-checked, whereas the LZMA SDK encoder
			// throws InvalidParamException for these.
			for (int i = 0; i < propIDs.Length; i++)
			{
				if (propIDs[i] == CoderPropID.DictionarySize) dictionarySize = Convert.ToInt32(properties[i]);
				else if (propIDs[i] == CoderPropID.NumFastBytes) numFastBytes = Convert.ToInt32(properties[i]);
				else if (propIDs[i] == CoderPropID.EndMarker) endMarker = (bool)properties[i];
			}
		}

		// lc/lp/pb byte (3, 0, 2 -> 0x5D) and the little-endian dictionary size; Code checks they match the encoder's own.
		public void WriteCoderProperties(Stream outStream)
		{
			written = new byte[] { 0x5D, (byte)dictionarySize, (byte)(dictionarySize >> 8), (byte)(dictionarySize >> 16), (byte)(dictionarySize >> 24) };
			outStream.Write(written, 0, 5);
		}

		public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
		{
			long outStart = outStream.CanSeek ? outStream.Position : 0;
			long inTotal = 0;
			var buffer = new byte[ChunkSize];
			using (var lzma = new LzmaStream(new LzmaEncoderProperties(endMarker, dictionarySize, numFastBytes), false, outStream))
			{
				if (written != null && !((ReadOnlySpan<byte>)written).SequenceEqual(lzma.Properties))
					throw new InvalidOperationException("LZMA properties written do not match the encoder's");
				while (inSize < 0 || inTotal < inSize)
				{
					int n = inStream.Read(buffer, 0, inSize < 0 ? ChunkSize : (int)Math.Min(ChunkSize, inSize - inTotal));
					if (n == 0)
						break;
					lzma.Write(buffer, 0, n);
					inTotal += n;
					if (progress != null)
						progress.SetProgress(inTotal, outStream.CanSeek ? outStream.Position - outStart : 0);
				}
			}
			if (progress != null)
				progress.SetProgress(inTotal, outStream.CanSeek ? outStream.Position - outStart : 0);
		}
	}

	public class Decoder
	{
		byte[] properties;

		public void SetDecoderProperties(byte[] properties)
		{
			// The bytes are stored unchecked, whereas the SDK decoder parses them here and throws
			// InvalidParamException when they are too short or out of range.
			this.properties = properties;
		}

		// Decodes exactly outSize bytes; running out of input first throws.
		public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
		{
			long inStart = inStream.CanSeek ? inStream.Position : 0;
			long outTotal = 0;
			var buffer = new byte[1 << 16];
			var lzma = new LzmaStream(properties, inStream, inSize, outSize);
			// A negative outSize decodes nothing here, whereas the SDK decoder treats it as
			// unknown and reads up to the end marker.
			while (outTotal < outSize)
			{
				int n = lzma.Read(buffer, 0, (int)Math.Min(buffer.Length, outSize - outTotal));
				if (n == 0)
					throw new Exception("LZMA data ended after " + outTotal + " of " + outSize + " bytes");
				outStream.Write(buffer, 0, n);
				outTotal += n;
				if (progress != null)
					progress.SetProgress(inStream.CanSeek ? inStream.Position - inStart : 0, outTotal);
			}
			if (progress != null)
				progress.SetProgress(inStream.CanSeek ? inStream.Position - inStart : 0, outTotal);
		}
	}
}
