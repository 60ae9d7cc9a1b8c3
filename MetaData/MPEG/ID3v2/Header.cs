using System;
using System.IO;

namespace MetaData.MPEG.ID3v2
{
	/// <summary>
	 /// ID3v2 file header.
	 /// 
	 /// ID3v2/file identifier   "ID3"
	 /// ID3v2 version           $04 00
	 /// ID3v2 flags             %abcd0000
	 /// ID3v2 size              4 * %0xxxxxxx
	 /// </summary>
	class Header
	{
		#region Enumerations (1)

		/// <summary>
		 /// Flags in the ID3 header.
		 /// </summary>
		[Flags]
		private enum Flags: byte
		{
			/// <summary>
			 /// Indicates whether or not unsynchronisation is applied
			 /// on all frames.
			 /// </summary>
			 UNSYNCH = 0x80,
			 /// <summary>
			 /// The presence of the extended header.
			 /// In version 2.3 the same as COMPRESSION.
			 /// </summary>
			 EXT_HEADER = 0x40,
			 /// <summary>
			 /// Indicates wether or not compression is used.
			 /// This option is invalid in v2.4 as it is obsoleted
			 /// by the frame flags.
			 /// </summary>
			 COMPRESSION = 0x40,
			 /// <summary>
			 /// Indicates if the tag is in experimental stage.
			 /// </summary>
			 EXPERIMENTAL = 0x20,
			 /// <summary>
			 /// Indicates that a footer is present at the very end of the
			 /// tag. That is after the padding, if any.
			 /// </summary>
			 FOOTER = 0x10
		}

		#endregion Enumerations

		#region Fields (4)

		internal const int SIZE = 10;
		internal static byte[] ID = { (byte)'I', (byte)'D', (byte)'3' };
		internal const int OUTPUT_VERSION = 3; // 2.3.0

		private short version;
		private short revision;
		private Flags flags;

		private uint size; // excluding main header & footer

		#endregion
		#region Properties (4)

		/// <summary>
		 /// Total size of the ID3v2 tag represented in this structure.
		 /// </summary>
		 internal uint TotalSize {
			get {
				var result = Header.SIZE + size;
				if ((flags & Flags.FOOTER) != 0)
					result += Footer.SIZE;
				return result;
			}
		}

		internal short Version {
			get { return version; }
		}

		internal bool HasExtendedHeader {
			 get {
				 return version > 2 && (flags & Flags.EXT_HEADER) != 0;
			 }
		 }

		/// <summary>
		 /// True if the header's flags indicate compression.
		 /// </summary>
		internal bool IsCompressed {
			 get {
				// no flag for v2.3.0 or greater
				 return version == 2 && (flags & Flags.COMPRESSION) != 0;
			 }
		}

		 /// <summary>
		 /// True if there's a footer.
		 /// </summary>
		 internal bool HasFooter {
			get { return (flags & Flags.FOOTER) != 0; }
		 }

		#endregion
		#region Methods (2)

		/// <summary>
		 /// Reads the data into the header structure.
		 /// </summary>
		 /// <param name="file">File to read from.</param>
		internal void Read(AudioFileInfo file)
		{
			// check
			bool ok = file.ReadBlock(Header.SIZE) && file.BufferLen == Header.SIZE;
			byte[] data = file.Buffer;
			if (!ok)
				throw (new Exception("Cannot read the ID3v2 header."));
			// ID3
			// version.revision
			version = data[3];
			revision = data[4];
			flags = (Flags)data[5];
			size = Utils.DecodeSynchedInt(data, 6, 4, 4);
		}

		internal void Write(Stream stream, int size)
		{
			// construct new header
			var data = new byte[Header.SIZE];
			Array.Copy(Header.ID, data, Header.ID.Length); // "ID3"
			data[3] = Header.OUTPUT_VERSION; // v2.3 = 0x03
			data[4] = 0x00;
			// no flags
			data[5] = 0x00;
			// size
			Array.Copy(Utils.EncodeSynchedInt((uint)size, 4), 0, data, 6, 4);
			stream.Write(data, 0, data.Length);
		}

		 #endregion
	}
}
