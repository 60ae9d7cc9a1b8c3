/*
 * Reads and writes the Vorbis comments of an Ogg file through native vcedit and libvorbis calls
 * rather than the base class stream. ReadMetaData fills a dictionary keyed by upper-case field
 * names and copies the bitrate, channel count and sample rate from the stream info. The tag
 * properties read from and write to that dictionary. SaveMetaData and StripMetaData reopen the
 * file natively and write a copy with replaced or cleared comments to a temporary file. Only when
 * that write succeeds does the copy replace the original.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace MetaData.Vorbis
{
	/// <summary>
	/// OGG file information.
	/// </summary>
	class OggFileInfo: AudioFileInfo
	{
		#region Fields (1)

		/// <summary>
		/// Keys are the text before the first '=' in upper case. Because later entries overwrite
		/// earlier ones, a repeated field name keeps only its last value.
		/// </summary>
		private readonly Dictionary<string, string> comments = new Dictionary<string, string>();

		#endregion Fields

		#region Structures (2)

		/// <summary>
		/// Managed mirrors of native structures, filled through Marshal.PtrToStructure; their field
		/// order has to follow the native layout.
		/// </summary>
		private struct vorbis_comment
		{
			internal IntPtr user_comments;
			internal IntPtr comment_lengths;
			internal int comments;
			[MarshalAs(UnmanagedType.LPStr)]
			internal string vendor;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		private struct vorbis_info
		{
			internal int version;
			internal int channels;
			internal int rate;
			internal int bitrate_upper;
			internal int bitrate_nominal;
			internal int bitrate_lower;
			internal int bitrate_window;
			internal IntPtr codec_setup;
		}
		
		/// <summary>
		/// Only the first four pointer fields of the native state are mapped; vi is the one used,
		/// to read stream info.
		/// </summary>
		private struct vorbis_state
		{
			internal IntPtr oy;	// ogg_sync_state
			internal IntPtr os; // ogg_stream_state
			internal IntPtr vc;	// vorbis_comment
			internal IntPtr vi; // vorbis_info 
		}
		
		#endregion Structures

		#region DllImports (6)

		[DllImport("vorbiscomment.dll")]
		private static extern IntPtr vcedit_new_state();

		[DllImport("vorbiscomment.dll", CharSet = CharSet.Ansi)]
		private static extern int vcedit_open(IntPtr state, string file);

		[DllImport("vorbiscomment.dll")]
		private static extern IntPtr vcedit_comments(IntPtr state);

		[DllImport("vorbiscomment.dll", CharSet = CharSet.Ansi)]
		private static extern int vcedit_write(IntPtr state, string file);

		[DllImport("vorbiscomment.dll")]
		private static extern void vcedit_clear(IntPtr state);

		[DllImport("libvorbis.dll")]
		private static extern void vorbis_comment_add_tag(IntPtr vc, [MarshalAs(UnmanagedType.LPStr)] string tag,
			byte[] value);

		[DllImport("libvorbis.dll")]
		private static extern void vorbis_comment_clear(IntPtr comments);

		#endregion

		#region Constructors (1)

		public OggFileInfo(string file): base(file)
		{
			// After this the base stream is null, so stream-based members such as ReadBlock and
			// Seek cannot be used on this object; all file access goes through the native calls.
			stream.Close();
			stream = null;
			ReadMetaData();
		}

		#endregion Constructors

		#region Properties (9)

		public override string Artist {
			get {
				if (!comments.ContainsKey("ARTIST"))
					return "";
				return comments["ARTIST"];
			}
			set { comments["ARTIST"] = value; }
		}

		public override string Album {
			get {
				if (!comments.ContainsKey("ALBUM"))
					return "";
				return comments["ALBUM"];
			}
			set { comments["ALBUM"] = value; }
		}

		public override string Comment {
			get {
				if (!comments.ContainsKey("COMMENT"))
					return "";
				return comments["COMMENT"];
			}
			set { comments["COMMENT"] = value; }
		}

		public override string Genre {
			get {
				if (!comments.ContainsKey("GENRE"))
					return "";
				return comments["GENRE"];
			}
			set { comments["GENRE"] = value; }
		}

		public override string Title {
			get {
				if (!comments.ContainsKey("TITLE"))
					return "";
				return comments["TITLE"];
			}
			set { comments["TITLE"] = value; }
		}

		public override int TrackNumber {
			get {
				int result;
				// A missing or non-numeric value yields 0.
				if (!comments.ContainsKey("TRACKNUMBER") || !int.TryParse(comments["TRACKNUMBER"], out result))
					return 0;
				return result;
			}
			set { comments["TRACKNUMBER"] = value.ToString(); }
		}

		/// <summary>
		/// BPM and Lyrics are not stored as comments: BPM always reads -1, Lyrics always reads
		/// empty, and setting either has no effect.
		/// </summary>
		public override int BPM {
			get { return -1; }
			set
			{}
		}

		public override string Lyrics {
			get { return ""; }
			set 
			{}
		}

		public override int Year {
			get {
				// Only a plain integer parses; any other form, such as a full date string, yields
				// 0.
				var data = comments.ContainsKey("DATE") ? comments["DATE"] : "";
				if (!int.TryParse(data, out var result))
					result = 0;
				return result;
			}
			set { comments["DATE"] = value.ToString(); }
		}

		#endregion Properties

		#region Methods (5)

		private void ReadMetaData()
		{
			// open via library
			var state = vcedit_new_state();
			comments.Clear();
			if (vcedit_open(state, file) >= 0) {
				var vc = (vorbis_comment)Marshal.PtrToStructure(vcedit_comments(state), typeof(vorbis_comment));

				// get vorbis data for bitrate
				var stateData = (vorbis_state)Marshal.PtrToStructure(state, typeof(vorbis_state));
				var vi = (vorbis_info)Marshal.PtrToStructure(stateData.vi, typeof(vorbis_info));

				// get all the comments
				var data = vc.user_comments;

				// The nominal bitrate is in bits per second and is converted to kbps, so 192000
				// gives 192.
				bitRate = vi.bitrate_nominal / 1000;
				// VBR is reported when an upper or lower bound is set and differs from the nominal
				// rate. For example, an upper bound of 256000 with a nominal 192000 counts as VBR.
				// Bounds of 0 or below are ignored.
				vbr = (vi.bitrate_upper > 0 && vi.bitrate_nominal != vi.bitrate_upper) ||
					(vi.bitrate_lower > 0 && vi.bitrate_nominal != vi.bitrate_lower);
				channels = vi.channels;
				sampleRate = vi.rate;

				// split by '='
				for (int i = 0; i < vc.comments; i++) {
					// comment_lengths is read as an array of 32-bit ints, while user_comments is
					// walked as an array of pointers that advances by IntPtr.Size per entry.
					var bytes = new byte[Marshal.ReadInt32(vc.comment_lengths, i * 4)];
					Marshal.Copy(Marshal.ReadIntPtr(data), bytes, 0, bytes.Length);
					var comment = Encoding.UTF8.GetString(bytes);
					// The split limit of 2 keeps any further '=' in the value, so "TITLE=a=b"
					// gives TITLE and "a=b". Entries without any '=' are dropped.
					var parts = comment.Split(new[] { '=' }, 2);
					if (parts.Length == 2)
						comments[parts[0].ToUpper()] = parts[1];
					data = new IntPtr(data.ToInt64() + IntPtr.Size); // next comment
				}
			}
			// The native state is cleared whether or not the open succeeded.
			vcedit_clear(state);
		}
		
		public override void SaveMetaData()
		{
			var saved = false;
			var state = vcedit_new_state();
			string tmpFile = file + "._tmp";
			if (vcedit_open(state, file) >= 0)
			{
				// set new comments
				var cmt = vcedit_comments(state);
				// Existing comments are cleared first, so only the dictionary entries end up in
				// the written file.
				vorbis_comment_clear(cmt);   // new comments
				foreach (var kvp in comments) {
					// store as UTF-8
					var data = Encoding.UTF8.GetBytes(kvp.Value);
					// Each value is passed as a zero-terminated UTF-8 byte array, while the key is
					// marshalled as an ANSI string.
					var zdata = new byte[data.Length + 1];
					zdata[data.Length] = 0; // null termination
					Array.Copy(data, zdata, data.Length);
					vorbis_comment_add_tag(cmt, kvp.Key, zdata);
				}
				saved = vcedit_write(state, tmpFile) >= 0;
			}
			vcedit_clear(state);
			if (saved)
			{
				// The original is replaced only after vcedit_write reported success; if it failed,
				// the original file stays as it was.
				File.Delete(file);
				File.Move(tmpFile, file);
			}
		}

		public override void StripMetaData()
		{
			var state = vcedit_new_state();
			string tmpFile = file + "._tmp";
			bool saved = false;
			if (vcedit_open(state, file) >= 0)
			{
				vorbis_comment_clear(vcedit_comments(state));
				saved = vcedit_write(state, tmpFile) >= 0;
			}
			vcedit_clear(state);
			if (saved)
			{
				File.Delete(file);
				File.Move(tmpFile, file);
				// The dictionary is emptied only once the stripped copy has replaced the original,
				// so the tag properties match the file on disk.
				comments.Clear();
			}
		}

		#endregion
	}
}
