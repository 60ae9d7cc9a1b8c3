/*
 * Looks for a "Xing" tag at a given offset in the file's read buffer. If the tag's flags mark a
 * frame count, the count is read. IsValid records whether the tag was found, and Frames stays -1
 * when no count is present.
 */
using System;
using System.Text;

namespace MetaData.MPEG
{
	/// <summary>
	/// Xing header for MP3 VBR.
	/// </summary>
	class XingHeader
	{
		#region Fields (5)

		private const int FRAMES_FLAG = 0x0001;
		private const int BYTES_FLAG = 0x0002;
		private const int TOC_FLAG = 0x0004;
		private const int VBR_SCALE_FLAG = 0x0008;

		private int frames = -1;
		private bool valid;

		#endregion Fields

		#region Properties (2)

		internal int Frames {
			get { return frames; }
		}

		internal bool IsValid {
			get { return valid; }
		}

		#endregion Properties

		#region Methods (2)

		internal bool Load(AudioFileInfo file, int offset)
		{
			// "Xing" tag, flags and frame count: 3 big-endian 32 bit values
			byte[] data = new byte[3 * 4];
			bool result = false;

			// When the 12 bytes run past the buffered data, the rest is taken from the next block
			// read. That read replaces the buffer contents, so the caller's Buffer holds new data
			// afterwards.
			if (offset + data.Length < file.BufferLen)
				Array.Copy(file.Buffer, offset, data, 0, data.Length);
			else {
				int boundary = file.BufferLen - offset;
				Array.Copy(file.Buffer, offset, data, 0, boundary);
				file.ReadBlock();
				Array.Copy(file.Buffer, 0, data, boundary, data.Length - boundary);
			}
			if (Encoding.ASCII.GetString(data, 0, 4) == "Xing") {
				int flags = GetInt(data, 4);
				if ((flags & FRAMES_FLAG) != 0)
					frames = GetInt(data, 8);
				result = true;
			}
			valid = result;
			return result;
		}

		/// <summary>
		/// Reads a big-endian 32-bit value: the bytes 00 00 01 2C give 300.
		/// </summary>
		private static int GetInt(byte[] data, int offset)
		{
			return (data[offset++] << 3 * 8) +
				(data[offset++] << 2 * 8) + (data[offset++] << 8) + data[offset];
		}

		#endregion Methods
	}
}
