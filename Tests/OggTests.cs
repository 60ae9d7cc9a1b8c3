/*
 * Tests reading, saving and stripping Ogg Vorbis comments on temporary copies of tagged.ogg. Pages
 * walks a file page by page, checking each page's checksum and collecting its sequence number.
 * AssertPagesInSequence then requires the numbers 0, 1, 2 and so on, which a rewrite must keep
 * even after pages are added or removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MetaData;
using Xunit;

namespace Tests
{
	/// <summary>
	/// tagged.ogg: mono 22050 Hz Ogg Vorbis with artist, title, album, date, track number, genre
	/// and comment.
	/// </summary>
	public class OggTests
	{
		/// <summary>
		/// The page numbers of an Ogg file, each page's checksum checked on the way.
		/// </summary>
		static List<int> Pages(string file)
		{
			byte[] data = File.ReadAllBytes(file);
			var numbers = new List<int>();
			for (int pos = 0; pos < data.Length;)
			{
				Assert.Equal("OggS", Encoding.ASCII.GetString(data, pos, 4));
				// Byte 26 holds the segment count, and the header is 27 bytes plus one lacing byte
				// per segment. The body is the sum of those lacing bytes, e.g. 255, 255, 10 gives
				// 27 + 3 + 520 = 550.
				int segments = data[pos + 26], length = 27 + segments;
				for (int i = 0; i < segments; i++)
					length += data[pos + 27 + i];
				byte[] page = data.Skip(pos).Take(length).ToArray();
				uint stored = BitConverter.ToUInt32(page, 22);
				// The stored checksum covers the page with its own four bytes zeroed, so they are
				// cleared before recomputing.
				page[22] = page[23] = page[24] = page[25] = 0;
				// Ogg's CRC-32: polynomial 0x04c11db7, processed most significant bit first,
				// starting at 0 with no final inversion.
				uint crc = 0;
				foreach (byte b in page)
				{
					crc ^= (uint)b << 24;
					for (int i = 0; i < 8; i++)
						crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04c11db7 : crc << 1;
				}
				Assert.Equal(stored, crc);
				// The page sequence number sits at offset 18.
				numbers.Add(BitConverter.ToInt32(page, 18));
				pos += length;
			}
			return numbers;
		}

		static void AssertPagesInSequence(string file)
		{
			var pages = Pages(file);
			Assert.Equal(Enumerable.Range(0, pages.Count), pages);
		}

		[Fact]
		public void ReadsCommentsAndAudioProperties()
		{
			using (var info = FileInfoFactory.CreateInfo(MpegTests.Copy("tagged.ogg")))
			{
				Assert.Equal(new object[] { "Ogg Artist", "Ogg Album", "Ogg Title", 2003, 4, "Rock", "ogg comment" },
					new object[] { info.Artist, info.Album, info.Title, info.Year, info.TrackNumber, info.Genre, info.Comment });
				Assert.Equal(new object[] { 1, 22050 }, new object[] { info.Channels, info.SampleRate });
				Assert.InRange(info.BitRate, 16, 64);
			}
		}

		[Fact]
		public void SavesCommentsAndKeepsTheStream()
		{
			string path = MpegTests.Copy("tagged.ogg");
			int pages = Pages(path).Count;
			// a comment longer than a page moves the audio pages back
			string comment = new string('c', 70000);
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				// Non-ASCII letters check that the comments round-trip as UTF-8.
				info.Artist = "Björk Guðmundsdóttir";
				info.Year = 2024;
				info.Comment = comment;
				info.SaveMetaData();
			}
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				Assert.Equal(new object[] { "Björk Guðmundsdóttir", 2024, comment, "Ogg Title", 22050 },
					new object[] { info.Artist, info.Year, info.Comment, info.Title, info.SampleRate });
			}
			AssertPagesInSequence(path);
			Assert.True(Pages(path).Count > pages);
		}

		[Fact]
		public void StripsComments()
		{
			string path = MpegTests.Copy("tagged.ogg");
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				info.StripMetaData();
			}
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				Assert.Equal(new object[] { "", "", "", 0, 22050 }, new object[] { info.Artist, info.Title, info.Comment, info.Year, info.SampleRate });
			}
			AssertPagesInSequence(path);
		}

		[Fact]
		public void LeavesAFileThatIsNotOggVorbis()
		{
			string path = MpegTests.Copy("none.mp3");
			File.Move(path, path + ".ogg");
			using (var info = FileInfoFactory.CreateInfo(path + ".ogg"))
			{
				// The renamed MP3 reads as empty and zero, and saving must leave its bytes
				// untouched.
				Assert.Equal(new object[] { "", 0, 0 }, new object[] { info.Title, info.BitRate, info.SampleRate });
				info.Title = "Title";
				info.SaveMetaData();
			}
			Assert.Equal(MpegTests.Data("none.mp3"), File.ReadAllBytes(path + ".ogg"));
		}
	}
}
