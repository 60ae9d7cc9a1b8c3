/*
 * Decodes and encodes ID3v2 text frames. ReadContent gets the frame bytes through ReadData and
 * treats the first byte as the encoding. DecodeStrings splits the remaining bytes into
 * zero-terminated strings, and the first one is kept as Text. WriteContent always writes encoding
 * 1 followed by UTF-16 text with a byte order mark. Subclasses reuse DecodeStrings and
 * WriteEncodedStrings for frames that hold several strings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace MetaData.MPEG.ID3v2.Frames
{
	/// <summary>
	/// ID3v2 text information.
	/// </summary>
	class TextInformation: Frame
	{
		#region Enumerations (1)

		/// <summary>
		/// The values match the encoding byte that starts each text frame's data.
		/// </summary>
		protected enum EncodingType
		{
			ISO88591 = 0,
			UTF16 = 1,
			UTF16BE = 2,
			UTF8 = 3
		}

		#endregion Enumerations

		#region Fields (1)

		protected string content;

		#endregion Fields
		#region Methods (7)

		// Protected Methods (4) 

		protected static string[] DecodeStrings(EncodingType encoding,
			byte[] buffer, int offset)
		{
			var strings = new List<string>();
			Encoding e = null;
			int end = -1;
			while (offset < buffer.Length) {
				switch (encoding) {
				case EncodingType.ISO88591:
					// Encoding 0 is decoded with code page 1252.
					e = Encoding.GetEncoding(1252);
					end = Array.IndexOf(buffer, (byte)0, offset);
					break;
				case EncodingType.UTF16:
					if ((buffer[offset] == 0xFE && buffer[offset + 1] == 0xFF))
						e = Encoding.BigEndianUnicode;
					else
						e = Encoding.Unicode;
					// A byte order mark in either order is skipped so it does not end up in the
					// decoded text. Without a mark, little-endian is assumed.
					if ((buffer[offset] == 0xFE && buffer[offset + 1] == 0xFF) ||
						(buffer[offset] == 0xFF && buffer[offset + 1] == 0xFE))
						offset += 2;
					end = FindEndOfUnicodeString(buffer, offset);
					break;
				case EncodingType.UTF16BE:
					e = Encoding.BigEndianUnicode;
					end = FindEndOfUnicodeString(buffer, offset);
					break;
				case EncodingType.UTF8:
					e = Encoding.UTF8;
					end = Array.IndexOf(buffer, (byte)0, offset);
					break;
				}
				// no terminator -> till the end
				if (end < 0)
					end = buffer.Length;
				// maintain line feeds
				strings.Add(e.GetString(buffer, offset, end - offset)
					.Replace("\r\n", "\n").Replace("\n", "\r\n"));
				// skip the terminator: in UTF-16 its two bytes alone, as the next character may
				// start with a zero byte
				offset = end;
				if (encoding == EncodingType.UTF16 || encoding == EncodingType.UTF16BE)
					offset += 2;
				else
					for (; offset < buffer.Length && buffer[offset] == 0; offset++) ;
			}
			return strings.ToArray();
		}

		/// <summary>
		/// Scans in two-byte steps from offset for an aligned 00 00 pair and returns its index. If
		/// there is none, it returns where the scan stopped: from offset 1 in a 6-byte buffer with
		/// no pair it checks 1 and 3, then stops at 5.
		/// </summary>
		private static int FindEndOfUnicodeString(byte[] buffer, int offset)
		{
			int end = offset;
			bool eof = false;
			while (!eof && end + 1 < buffer.Length)
			{
				if (buffer[end] == 0 && buffer[end + 1] == 0)
					eof = true;
				else
					end += 2;
			}
			return end;
		}

		protected override void ReadContent(AudioFileInfo file)
		{
			byte[] data = ReadData(file);
			var strings = DecodeStrings((EncodingType)data[0], data, 1);
			if (strings.Length > 0)
				this.content = strings[0];
		}

		/// <summary>
		/// From the second string on, each string is preceded by a two-byte zero separator. A null
		/// string still gets its byte order mark but no text. Line breaks are stored as bare \n,
		/// the reverse of the \r\n expansion in DecodeStrings.
		/// </summary>
		protected static void WriteEncodedStrings(Stream stream, string[] strings)
		{
			// save the content
			var encoding = Encoding.Unicode;
			bool second = false;
			foreach (string s in strings)
			{
				if (second) {
					stream.WriteByte(0);
					stream.WriteByte(0);
				}
				// encoding 1 is UTF-16 with a byte order mark before each string
				var bom = encoding.GetPreamble();
				stream.Write(bom, 0, bom.Length);
				if (s != null)
				{
					var bdata = encoding.GetBytes(s.Replace("\r\n", "\n"));
					stream.Write(bdata, 0, bdata.Length);
				}
				second = true;
			}
		}

		protected override void WriteContent(Stream stream)
		{
			// encoding: UTF-16
			stream.WriteByte(0x01);
			WriteEncodedStrings(stream, new[] { content });
		}

		// Internal Properties (1) 

		internal string Text {
			get { return content; }
			set { content = value; }
		}

		#endregion
	}
}
