using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace MetaData.MPEG.ID3v2
{
	/// <summary>
	/// ID3v2 frame.
	/// </summary>
	abstract class Frame
	{
		#region Enumerations (1)

		/// <summary>
		/// Frame flags.
		/// </summary>
		[Flags]
		protected enum Flags: short
		{
			/* Status Flags  %0abc0000 */
			/** Should be ignored when the tag size is altered. */
			TAG_DISCARD = (1 << 14),
			/** Should be removed if the file is altered. */
			FILE_DISCARD = (1 << 13),
			/** The frame is meant to be read only. */
			READ_ONLY = (1 << 12),

			/* Format Flags  %0h00kmnp */
			/** If set the frame belongs to a defined group. If any frame
			 * has an unknown group id the reader should ignore all frames
			 * with the same groud id. */
			GROUP_INFO = (1 << 6),
			/** If set the frame is compressed with Zlib/Deflate. */
			COMPRESSED = (1 << 3),
			/** If set the frame is encrypted, and the output will merely
			 * be the contents. Thus the frames size will stand unchanged.
			 * Not supported. */
			ENCRYPTED = (1 << 2),
			/** If set unsync has been applied to the contents. It needs to
			 * be stripped before use. */
			UNSYNCHED = (1 << 1),
			/** If set a data length indicator has been added to the frame. */
			DATA_LEN_ID = (1 << 0)
		}

		#endregion Enumerations (1)

		#region Fields (4)

		internal const uint HEADER_SIZE = 10;

		private string id;
		private uint size;
		private Flags flags;

		#endregion Fields

		#region Methods (7)

		// Protected Methods (4) 

		/// <summary>
		 /// Reads frame content.
		 /// </summary>
		protected byte[] ReadData(AudioFileInfo file)
		{
			if (size > file.Buffer.Length || !file.ReadBlock((int)size) || file.BufferLen != size)
				throw (new Exception("Cannot read the ID3v2 frame content!"));
			// read the whole data
			var data = new byte[size];
			Array.Copy(file.Buffer, data, size);
			// check for un-synchronization
			if ((flags & Flags.UNSYNCHED) != 0)
				data = DeUnsync(data);
			// check for compression
			if ((flags & Flags.COMPRESSED) != 0)
				data = Decompress(data);
			return data;
		}

		protected abstract void ReadContent(AudioFileInfo file);
		protected abstract void WriteContent(Stream stream);

		// Private Methods (3) 

		private void ReadHeader(AudioFileInfo file, Header header)
		{
			// v2.2: 3 bytes
			// v2.3 - v2.4: 6 bytes.
			uint length = (header.Version > 2) ? 6u : 3u;
			var data = file.Buffer;
			if (!file.ReadBlock((int)length) ||
				file.BufferLen != length)
				throw (new Exception("Cannot read the ID3v2 frame header!"));
			// data size
			// v2.2: 3 bytes, no flags.
			if (header.Version == 2) {
				size = ((uint)data[0]) << (2 * 8) | ((uint)data[1]) << 8 | (uint)data[2];
				flags = 0;
				if (header.IsCompressed)
					flags |= Flags.COMPRESSED;
			}
			else {
				// v2.3 and v2.4: 4 bytes, flags.
				size = Utils.DecodeSynchedInt(data, 0, 4, header.Version);
				switch (header.Version) {
				case 3:
					flags = (Flags)((data[4] << 7) |
						((data[5] >> 4) & 0xC) | ((data[5] << 1) & 0x40));
					break;
				case 4:
					flags = (Flags)((data[4] << 8) | data[5]);
					break;
				}
			}
		}

		/// <summary>
		/// Reverses the synchronisation potection scheme.
		/// </summary>
		/// <param name="data">Data to be un-complicated.</param>
		/// <returns>Data frame without synchronisatio ncomplications.</returns>
		private static byte[] DeUnsync(byte[] data)
		{
			var result = new byte[data.Length];
			int j = 0;
			bool lastWasFF = false;
			for (int i = 0; i < data.Length; i++) {
				byte b = data[i];
				switch (b) {
				case 0x00:
					if (lastWasFF) {
						result[j++] = 0xFF;
						lastWasFF = false;
					}
					else
						result[j++] = 0x00;
					continue;
				case 0xFF:
					if (lastWasFF)
						result[j++] = 0xFF;
					else
						lastWasFF = true;
					continue;
				default:
					if (lastWasFF) {
						result[j++] = 0xFF;
						lastWasFF = false;
					}
					result[j++] = data[i];
					break;
				}
			}
			if (lastWasFF)
				result[j++] = 0xFF; // if ends with 0xFF, let it stay

			// strip unused
			data = new byte[j];
			Array.Copy(result, data, j);
			return data;
		}

		private static byte[] Decompress(byte[] data)
		{
			MemoryStream mem = null;
			DeflateStream deflate = null;
			if (data.Length < 6)
				throw (new Exception("Cannot read the ID3v2 frame content!"));
			// 4 bytes big-endian uncompressed data length, then zlib data: a 2-byte header
			// before the deflate stream
			uint length = 
				((uint)data[0] << 8 * 3) | ((uint)data[1] << 8 * 2) |
				((uint)data[2] << 8) | data[3];
			var result = new MemoryStream();
			var chunk = new byte[4096];
			try
			{
				mem = new MemoryStream(data, 6, data.Length - 6);
				deflate = new DeflateStream(mem, CompressionMode.Decompress);
				long remaining = length;
				int read;
				while (remaining > 0 &&
					(read = deflate.Read(chunk, 0, (int)Math.Min(chunk.Length, remaining))) > 0) {
					result.Write(chunk, 0, read);
					remaining -= read;
				}
				data = result.ToArray();
			}
			finally
			{
				if (deflate != null)
					deflate.Close();
				if (mem != null)
					mem.Close();
				result.Close();
			}
			return data;
		}

		// Internal Methods (2) 

		/// <summary>
		/// Saves the frame to stream.
		/// </summary>
		/// <param name="stream">Where to save.</param>
		internal void Write(Stream stream)
		{
			var data = new MemoryStream();
			var tmp = new byte[6];
			
			WriteContent(data);

			// frame headers
			Array.Copy(Utils.EncodeSynchedInt((uint)data.Length, Header.OUTPUT_VERSION), tmp, 4);
			tmp[4] = (byte) (((int) flags >> 7) & 0xE0);
			// the content is written uncompressed, so the compression flag is dropped
			tmp[5] = (byte) ((((int) flags & 0x4) << 4 | ((int) flags & 0x40) >> 1) & 0xE0);

			// save to file
			stream.Write(Encoding.UTF8.GetBytes(id), 0, id.Length);
			stream.Write(tmp, 0, tmp.Length);
			data.WriteTo(stream);
			data.Close();
		}

		/// <summary>
		/// Reads the frame from file.
		/// </summary>
		/// <param name="file">File.</param>
		/// <param name="header">Header.</param>
		internal void Read(AudioFileInfo file, Header header)
		{
			ReadHeader(file, header);
			ReadContent(file);
		}

		#endregion
		#region Properties (3)

		// Internal Properties (3) 

		internal string ID {
			get { return id; }
			set { id = value; }
		}

		/// <summary>
		/// Frame size.
		/// </summary>
		internal uint Size {
			get { return size; }
		}

		/// <summary>
		/// True if this frame's content should not be discarded
		/// on tag information change.
		/// </summary>
		internal bool PreserveOnTagChange {
			get
			{
				return (flags & Flags.TAG_DISCARD) == 0;
			}
		}

		#endregion
	}
}
