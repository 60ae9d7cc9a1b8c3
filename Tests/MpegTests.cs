using System;
using System.IO;
using System.Linq;
using System.Text;
using MetaData;
using Xunit;

namespace Tests
{
	/// <summary>
	/// MP3 files: none.mp3 is CBR 32 kbps 44100 Hz stereo audio, both.mp3 the same audio with an
	/// ID3v2 and a different ID3v1 tag, vbr.mp3 a VBR file with a Xing header.
	/// </summary>
	public class MpegTests
	{
		static string DataPath(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
		}

		/// <summary>
		/// A copy of a test data file in the temporary folder, with the same extension.
		/// </summary>
		internal static string Copy(string name)
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(name));
			File.Copy(DataPath(name), path);
			return path;
		}

		internal static byte[] Data(string name)
		{
			return File.ReadAllBytes(DataPath(name));
		}

		static byte[] Last128(string file)
		{
			byte[] data = File.ReadAllBytes(file);
			return data.Skip(data.Length - 128).ToArray();
		}

		/// <summary>
		/// none.mp3 followed by the given ID3v1 block.
		/// </summary>
		static AudioFileInfo WithID3v1(byte[] block)
		{
			string path = Copy("none.mp3");
			File.WriteAllBytes(path, Data("none.mp3").Concat(block).ToArray());
			return FileInfoFactory.CreateInfo(path);
		}

		/// <summary>
		/// A copy of none.mp3 with the given bytes in front.
		/// </summary>
		static string Before(params byte[][] parts)
		{
			string path = Copy("none.mp3");
			File.WriteAllBytes(path, parts.SelectMany(p => p).Concat(Data("none.mp3")).ToArray());
			return path;
		}

		/// <summary>
		/// An ID3v2 tag of the given version and header flags; a body under 16 KiB reads the same
		/// in every version.
		/// </summary>
		static byte[] ID3v2(int version, byte flags, params byte[][] body)
		{
			byte[] data = body.SelectMany(b => b).ToArray();
			return new byte[] { 0x49, 0x44, 0x33, (byte)version, 0, flags, 0, 0, (byte)(data.Length >> 7), (byte)(data.Length & 0x7f) }
				.Concat(data).ToArray();
		}

		/// <summary>
		/// A version 2.3 or 2.4 frame of under 128 bytes with the given second flags byte.
		/// </summary>
		static byte[] Frame(string id, byte flags, params byte[] content)
		{
			return Encoding.ASCII.GetBytes(id).Concat(new byte[] { 0, 0, 0, (byte)content.Length, 0, flags }).Concat(content).ToArray();
		}

		/// <summary>
		/// Text in encoding 0, ISO-8859-1.
		/// </summary>
		static byte[] Latin1(string text)
		{
			return new byte[] { 0 }.Concat(Encoding.ASCII.GetBytes(text)).ToArray();
		}

		[Fact]
		public void ReadsID3v2FirstAndID3v1WithoutIt()
		{
			using (var info = FileInfoFactory.CreateInfo(Copy("both.mp3")))
			{
				Assert.Equal(new object[] { "V2 Artist", "V2 Album", "V2 Title", 2002, 5, "Pop", "v2 comment" },
					new object[] { info.Artist, info.Album, info.Title, info.Year, info.TrackNumber, info.Genre, info.Comment });
			}
			using (var info = WithID3v1(Last128(Copy("both.mp3"))))
			{
				Assert.Equal(new object[] { "V1 Artist", "V1 Album", "V1 Title", 2001, 3, "Jazz", "v1 comment", -1, "" },
					new object[] { info.Artist, info.Album, info.Title, info.Year, info.TrackNumber, info.Genre, info.Comment, info.BPM, info.Lyrics });
			}
		}

		[Fact]
		public void ReadsCbrAndXingVbrAudioProperties()
		{
			using (var info = FileInfoFactory.CreateInfo(Copy("both.mp3")))
			{
				Assert.Equal(new object[] { 32, 2, 44100, false }, new object[] { info.BitRate, info.Channels, info.SampleRate, info.IsVBR });
			}
			using (var info = FileInfoFactory.CreateInfo(Copy("vbr.mp3")))
			{
				Assert.True(info.IsVBR);
				Assert.InRange(info.BitRate, 40, 56);
				Assert.Equal(44100, info.SampleRate);
			}
		}

		[Fact]
		public void SavesTagsAndKeepsAudio()
		{
			string path = Copy("none.mp3");
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				info.Artist = "Artist"; info.Album = "Album"; info.Title = "Title"; info.Year = 2024; info.TrackNumber = 9;
				info.BPM = 120; info.Genre = "Blues"; info.Comment = "Comment"; info.Lyrics = "Lyrics";
				info.SaveMetaData();
			}
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				Assert.Equal(new object[] { "Artist", "Album", "Title", 2024, 9, 120, "Blues", "Comment", "Lyrics" },
					new object[] { info.Artist, info.Album, info.Title, info.Year, info.TrackNumber, info.BPM, info.Genre, info.Comment, info.Lyrics });
				// the UTF-16 text frames are not taken for the first audio frame
				Assert.Equal(new object[] { 32, 44100 }, new object[] { info.BitRate, info.SampleRate });
			}
			byte[] saved = File.ReadAllBytes(path), audio = Data("none.mp3");
			Assert.Equal("ID3\u0003", Encoding.ASCII.GetString(saved, 0, 4));
			int v2Size = (saved[6] << 21) | (saved[7] << 14) | (saved[8] << 7) | saved[9];
			Assert.Equal(audio, saved.Skip(10 + v2Size).Take(audio.Length).ToArray());
			Assert.Equal(10 + v2Size + audio.Length + 128, saved.Length);
			Assert.Equal("TAG", Encoding.ASCII.GetString(saved, saved.Length - 128, 3));
			// UTF-16 text (encoding 1) starts with a byte order mark, so other readers read it right
			int artist = Encoding.ASCII.GetString(saved).IndexOf("TPE1");
			Assert.Equal(new byte[] { 1, 0xff, 0xfe, (byte)'A', 0 }, saved.Skip(artist + 10).Take(5).ToArray());
		}

		[Fact]
		public void StripsBothTags()
		{
			string path = Copy("both.mp3");
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				info.StripMetaData();
			}
			Assert.Equal(Data("none.mp3"), File.ReadAllBytes(path));
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				Assert.Equal("", info.Title);
			}
		}

		[Fact]
		public void ChoosesTheReaderByExtension()
		{
			string path = Copy("none.mp3");
			File.Move(path, path + ".MP3");
			using (var info = FileInfoFactory.CreateInfo(path + ".MP3"))
			{
				Assert.Equal(44100, info.SampleRate);
			}
			Assert.Null(FileInfoFactory.CreateInfo("song.wav"));
		}

		[Fact]
		public void ReadsID3v1BlockRules()
		{
			byte[] block = Last128(Copy("both.mp3"));
			// a comment of 30 characters leaves no room for a track number
			for (int i = 97; i < 127; i++)
				block[i] = (byte)'c';
			block[127] = 200;
			using (var info = WithID3v1(block))
			{
				Assert.Equal(new string('c', 30), info.Comment);
				Assert.Equal(-1, info.TrackNumber);
				Assert.Equal("", info.Genre);
			}
		}

		[Fact]
		public void WritesID3v1BlockRules()
		{
			string path = Copy("none.mp3");
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				info.Title = new string('t', 40);
				info.Genre = "jazz";
				info.TrackNumber = 12;
				info.SaveMetaData();
			}
			byte[] block = Last128(path);
			Assert.Equal(new string('t', 30), Encoding.ASCII.GetString(block, 3, 30));
			Assert.Equal(new byte[] { 0, 12, 8 }, block.Skip(125).ToArray());
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				info.Genre = "Made Up";
				info.SaveMetaData();
			}
			Assert.Equal(255, Last128(path)[127]);
		}

		/// <summary>
		/// Single frame headers with Layer III, 8 kbps and mono: MPEG 2.5 at 11025 Hz, and MPEG 2
		/// at 22050 Hz with a Xing header of 10 frames in 7200 bytes (720 bytes a frame).
		/// </summary>
		[Fact]
		public void ReadsMpeg2And25Headers()
		{
			string path = Copy("none.mp3");
			File.WriteAllBytes(path, new byte[] { 0xff, 0xe3, 0x10, 0xc0 }.Concat(new byte[400]).ToArray());
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				Assert.Equal(new object[] { 11025, 1, 8 }, new object[] { info.SampleRate, info.Channels, info.BitRate });
			}
			byte[] data = new byte[7200];
			new byte[] { 0xff, 0xf3, 0x10, 0xc0 }.CopyTo(data, 0);
			Encoding.ASCII.GetBytes("Xing").CopyTo(data, 13);
			data[20] = 1;
			data[24] = 10;
			File.WriteAllBytes(path, data);
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				Assert.Equal(new object[] { 22050, true, 220 }, new object[] { info.SampleRate, info.IsVBR, info.BitRate });
			}
		}

		[Fact]
		public void ReadsCompressedFramesAndSavesThemReadable()
		{
			// the uncompressed length, then zlib's compress of Latin1("Compressed Title")
			byte[] compressed = { 0, 0, 0, 17, 0x78, 0x9c, 0x63, 0x70, 0xce, 0xcf, 0x2d, 0x28, 0x4a, 0x2d, 0x2e, 0x4e,
				0x4d, 0x51, 0x08, 0xc9, 0x2c, 0xc9, 0x49, 0x05, 0x00, 0x35, 0x25, 0x06, 0x38 };
			string path = Before(ID3v2(3, 0, Frame("TIT2", 0x80, compressed)));
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				Assert.Equal("Compressed Title", info.Title);
				info.Artist = "Artist";
				info.SaveMetaData();
			}
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				Assert.Equal(new[] { "Artist", "Compressed Title" }, new[] { info.Artist, info.Title });
			}
		}

		[Fact]
		public void SkipsExtendedHeaders()
		{
			// version 2.3 counts the bytes after the size field, version 2.4 the whole header
			byte[] v3 = { 0, 0, 0, 6, 0, 0, 0, 0, 0, 0 }, v4 = { 0, 0, 0, 6, 1, 0 };
			using (var info = FileInfoFactory.CreateInfo(Before(ID3v2(3, 0x40, v3, Frame("TIT2", 0, Latin1("Three"))))))
			{
				Assert.Equal("Three", info.Title);
			}
			using (var info = FileInfoFactory.CreateInfo(Before(ID3v2(4, 0x40, v4, Frame("TIT2", 0, Latin1("Four"))))))
			{
				Assert.Equal("Four", info.Title);
			}
		}

		[Fact]
		public void ReadsAndSavesVersion22And24Tags()
		{
			// version 2.2: 6-byte frame headers, no padding, TT2, TCP (no later counterpart), and TYE
			// mapped to TDRC
			byte[] v22 = { 0x54, 0x54, 0x32, 0, 0, 3, 0, 0x54, 0x74, 0x54, 0x43, 0x50, 0, 0, 2, 0, 0x31,
				0x54, 0x59, 0x45, 0, 0, 5, 0, 0x31, 0x39, 0x39, 0x39 };
			string path = Before(ID3v2(2, 0, v22));
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				Assert.Equal(new object[] { "Tt", 1999 }, new object[] { info.Title, info.Year });
				info.SaveMetaData();
			}
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				Assert.Equal(new object[] { "Tt", 1999 }, new object[] { info.Title, info.Year });
			}
			// a comment in big-endian UTF-16, description "d", then "comment", each terminated
			byte[] comment = new byte[] { 2, 0x65, 0x6e, 0x67 }.Concat(Encoding.BigEndianUnicode.GetBytes("d\0comment\0")).ToArray();
			path = Before(ID3v2(4, 0, Frame("TDRC", 0, Latin1("2005-06-07")), Frame("COMM", 0, comment)));
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				Assert.Equal(new object[] { "comment", 2005 }, new object[] { info.Comment, info.Year });
				info.SaveMetaData();
			}
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				Assert.Equal(2005, info.Year);
				info.Year = 2010;
				Assert.Equal(2010, info.Year);
				info.SaveMetaData();
			}
			Assert.DoesNotContain("TDRC", Encoding.ASCII.GetString(File.ReadAllBytes(path)));
		}

		[Fact]
		public void SaveFailuresReachTheCallerAndLeaveTheFile()
		{
			// an empty frame ends reading, so the album after it is not read
			string path = Before(ID3v2(3, 0, Frame("TIT2", 0, Latin1("Title")), Frame("TPE1", 0), Frame("TALB", 0, Latin1("Album"))));
			byte[] before = File.ReadAllBytes(path);
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				info.Title = "New";
				Assert.Throws<IOException>(() => info.SaveMetaData());
			}
			Assert.Equal(before, File.ReadAllBytes(path));
			// a leftover temporary file
			path = Copy("none.mp3");
			File.WriteAllText(path + ".mp3cattmp", "");
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				info.Title = "Saved";
				Assert.Throws<IOException>(() => info.SaveMetaData());
				File.Delete(path + ".mp3cattmp");
				info.SaveMetaData();
			}
			using (var info = FileInfoFactory.CreateInfo(path))
			{
				Assert.Equal("Saved", info.Title);
			}
		}

		/// <summary>
		/// The file is read in blocks of 512 KiB.
		/// </summary>
		[Fact]
		public void FindsTheID3v2TagAcrossBlocksButNotPastTheFirstFrame()
		{
			byte[] tag = ID3v2(3, 0, Frame("TIT2", 0, Latin1("Found")));
			using (var info = FileInfoFactory.CreateInfo(Before(new byte[524288 - 2], tag)))
			{
				Assert.Equal("Found", info.Title);
			}
			byte[] frame = new byte[524288];
			new byte[] { 0xff, 0xfb, 0x90, 0x00 }.CopyTo(frame, 0);
			using (var info = FileInfoFactory.CreateInfo(Before(frame, tag)))
			{
				Assert.Equal("", info.Title);
			}
		}
	}
}
