using System;
using System.IO;
using SevenZip;
using SevenZip.Compression.LZMA;

public class LzmaUtil {
	private class CodeProgress : ICodeProgress {
		private int _inSizeReal;
		private int _outSizeReal;
		private Action<int, int, int, int> _progressCallback;

		public CodeProgress(int inSizeReal, int outSizeReal, Action<int, int, int, int> progressCallback) {
			_inSizeReal = inSizeReal;
			_outSizeReal = outSizeReal;
			_progressCallback = progressCallback;
		}

		/// <summary>
		/// Passes the coder's own counts through, together with the fixed real sizes.
		/// </summary>
		public void SetProgress(long inSize, long outSize) {
			// Let coder to calculate the real sizes (avoid exprienced 3062 != 3063 exception 
			// in Decoder.Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress) -> if (nowPos64 != outSize) -> throw)
			_progressCallback((int)inSize, _inSizeReal, (int)outSize, _outSizeReal);
		}
	}
	/// <summary>
	/// Encoded output is the 5-byte LZMA properties, then an 8-byte little-endian length, then the
	/// compressed data. Decoding expects the same layout.
	/// </summary>
	public static void Do(string iPath, string oPath, bool encode, int dictionarySizeBits, Action<int, int, int, int> progressCallback = null) {
		using (var inStream = new FileStream(iPath, FileMode.Open, FileAccess.Read)) {
			using (var outStream = new FileStream(oPath, FileMode.Create, FileAccess.Write)) {
				Do(inStream, outStream, encode, dictionarySizeBits, progressCallback);
			}
		}
	}
	public static byte[] Do(byte[] inBytes, bool encode, int dictionarySizeBits, Action<int, int, int, int> progressCallback = null) {
		using (var inStream = new MemoryStream(inBytes)) {
			using (var outStream = new MemoryStream()) {
				Do(inStream, outStream, encode, dictionarySizeBits, progressCallback);
				return outStream.ToArray();
			}
		}
	}
	public static void Do(Stream inStream, Stream outStream, bool encode, int dictionarySizeBits, Action<int, int, int, int> progressCallback = null) {

		ICodeProgress codeProgress = null;
		if (encode) {

			// http://sourceforge.net/projects/sevenzip/
			// man 7z:
			//
			//  -mx=N: Set compression level: 
			//     -mx=0 (copy): No compression, Fastest compression, low compression.
			//     -mx=1 (fast): Use "fast" method with 32 KB dictionary; 
			//     -mx=5 (normal): Default compression level. Such parameter set is optimal for ordinary files.
			//     -mx=7 (maximum): Maximum compression level.
			//     -mx=9 (ultra): Ultra compression level. Usually it's not recommend to use this mode, 
			//     because 7-Zip works much slower with same compression ratio.
			//     Levels x1 , 3 , x7 and x9 use same method with 32 KB dictionary.
			// 
			// Dictionary: 
			//     m1=LZMA: LZMA:1: The 7-Zip default is 64 KB for fast (fb=32) methods and 1 - 32 MB for normal, 
			//     maximum and ultra methods.
			//
			//  bytes.Length: 9646
			//  default		-> 13,126 (up 36.094% )
			//  type: normal -> 9,334 (down 3.237%)	even if we set d 32
			//  type: max	-> 9,270 (down 3.901%)	even if we set d 32
			//  type: ultra	-> 9,270 (down 3.901%)	even if we set d 32
			//  d: 8		-> 9,854 (up 2.157%)
			//  d: 16		-> 9,502 (down 1.503%)
			//  d: 32		-> 9,334 (down 3.237%)
			//  d: 64		-> 9,270 (down 3.901%)

			var useTypeSmallDictionary = false;
			//-mx=0 Requested dictionary size 33554432 (2^25) is greater than the maximum 2097152
			var dictionarySize = 1 << 21;
			var matchFinder = "bt4"; // middle speed & small size. 19%, 102kb/s
			var matchFinderDefined = false;
			var decreaseDictionarySize = 0;

			if (dictionarySizeBits > 0) {
				//MUST <= 30 (1<<30=1024MB=1GB)
				dictionarySize = 1 << dictionarySizeBits;
				useTypeSmallDictionary = true;
			}
			if (!useTypeSmallDictionary) {
				// With no dictionarySizeBits given, the 2^21 default above is always replaced by 8
				// MB (8388608).
				dictionarySize = 8388608 - decreaseDictionarySize; 
			}

			var fastBytes = 2;//[5, 273]         //32;
			var litContextBits = 3;//[0, 8]       //3; // for normal files
			var litPosBits = 0;//[0, 4]         //0;
			var posStateBits = 2;//[0, 4]        //2;
			var thisPassSize = 128;//            //0;
			var endTag = false;

			// This must stay in the same order as properties. fastBytes sits in the Algorithm slot
			// and thisPassSize in the NumFastBytes slot.
			var propIDs = new[] {
				CoderPropID.DictionarySize,
				CoderPropID.PosStateBits, 
				CoderPropID.LitContextBits, 
				CoderPropID.LitPosBits, 
				CoderPropID.Algorithm,
				CoderPropID.NumFastBytes,
				CoderPropID.MatchFinder,
				CoderPropID.EndMarker
			};
			var properties = new object[] {
				dictionarySize, 
				posStateBits, 
				litContextBits, 
				litPosBits, 
				fastBytes, 
				thisPassSize, 
				matchFinder, 
				endTag
			};

			// It's important
			var coder = new Encoder();
			coder.SetCoderProperties(propIDs, properties);
			coder.WriteCoderProperties(outStream);

			// Only the bytes from the current position onward are encoded.
			var inSizeReal = inStream.Length - inStream.Position;
			var fileSize = inSizeReal;
			for (int i = 0; i < 8; i++) {
				outStream.WriteByte((Byte)(fileSize >> (8 * i)));
			}

			if (progressCallback != null) {
				// -1 because the output size is unknown before encoding.
				codeProgress = new CodeProgress((int)inSizeReal, -1, progressCallback);
				codeProgress.SetProgress(0, 0);
			}
			coder.Code(inStream, outStream, -1, -1, codeProgress);
		} else { // Decode
			// Reads the header written by the encode branch.
			byte[] properties = new byte[5];
			if (inStream.Read(properties, 0, 5) != 5) {
				throw new Exception("input .lzma is too short");
			}
			var decoder = new SevenZip.Compression.LZMA.Decoder();
			decoder.SetDecoderProperties(properties);
			long outSizeReal = 0;
			for (int i = 0; i < 8; i++) {
				int v = inStream.ReadByte();
				if (v < 0) {
					throw new Exception("Can't Read 1");
				}
				outSizeReal |= ((long)(Byte)v) << (8 * i);
			}

			if (progressCallback != null) {
				var inSizeReal = (int)(inStream.Length - inStream.Position);
				codeProgress = new CodeProgress(inSizeReal, (int)outSizeReal, progressCallback);
				codeProgress.SetProgress(0, 0);
			}
			// Decoding stops once outSizeReal bytes have been produced.
			decoder.Code(inStream, outStream, inStream.Length - inStream.Position, outSizeReal, codeProgress);
		}
	}
}
