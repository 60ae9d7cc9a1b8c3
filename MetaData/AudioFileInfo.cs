using System;
using System.IO;

namespace MetaData
{
	/// <summary>
	/// Audio file information reader.
	/// </summary>
	public abstract class AudioFileInfo: IDisposable
	{
		#region Fields (8)

		private long offset;
		private readonly bool readOnly;

		protected string file;
		protected long fileSize;
		protected FileStream stream;
		/// <summary>
		/// One 512 KiB buffer (524288 bytes) is reused by every read; bufferLen holds how much of
		/// it the last ReadBlock filled.
		/// </summary>
		protected byte[] buffer = new byte[1024 * 512];
		protected int bufferLen;

		protected int channels;
		protected int bitRate;
		protected int sampleRate;
		protected bool vbr;
		protected int length;

		#endregion Fields

		#region Constructors (1)

		internal AudioFileInfo(string file)
		{
			// get the file info
			var info = new FileInfo(file);
			// Must be set before OpenStream, which picks read-only or read-write access from it.
			this.readOnly = info.IsReadOnly;
			this.fileSize = info.Length;
			this.file = file;

			// open the stream
			OpenStream();
		}
		#endregion Constructors

		#region Destructors (1)

		public void Dispose()
		{
			if (stream != null)
				stream.Close();
		}

		#endregion Destructors

		#region Properties (13)

		/// <summary>
		/// Artist name.
		/// </summary>
		public abstract string Artist { get; set; }

		/// <summary>
		/// Album name.
		/// </summary>
		public abstract string Album { get; set; }

		/// <summary>
		/// Song title.
		/// </summary>
		public abstract string Title { get; set; }

		/// <summary>
		/// Release year.
		/// </summary>
		public abstract int Year { get; set; }

		/// <summary>
		/// Track number.
		/// </summary>
		public abstract int TrackNumber { get; set; }

		/// <summary>
		/// Beats per minute.
		/// </summary>
		public abstract int BPM { get; set; }

		/// <summary>
		/// Comment text.
		/// </summary>
		public abstract string Comment { get; set; }

		/// <summary>
		/// Genre name.
		/// </summary>
		public abstract string Genre { get; set; }

		/// <summary>
		/// Song lyrics.
		/// </summary>
		public abstract string Lyrics { get; set; }

		/// <summary>
		/// Bitrate in kbps.
		/// 0 means that it is undetermined error.
		/// </summary>
		public int BitRate {
			get { return bitRate; }
		}

		/// <summary>
		/// Number of channels in the file.
		/// </summary>
		public int Channels {
			get { return channels; }
		}

		protected bool ReadOnly {
			get { return readOnly; }
		}

		/// <summary>
		/// Length in seconds.
		/// </summary>
		public int Length {
			get { return length; }
		}

		/// <summary>
		/// True if bit rate might vary.
		/// </summary>
		public bool IsVBR {
			get { return vbr; }
		}

		/// <summary>
		/// Sample rate in Hz.
		/// </summary>
		public int SampleRate {
			get { return sampleRate; }
		}

		internal byte[] Buffer {
			get { return buffer; }
		}

		internal int BufferLen {
			get { return bufferLen; }
		}

		#endregion Properties

		#region Methods (17)

		/// <summary>
		/// Saves the meta data to file.
		/// </summary>
		public abstract void SaveMetaData();

		/// <summary>
		/// Removes all meta data.
		/// </summary>
		public abstract void StripMetaData();

		internal bool ReadBlock()
		{
			// Read may return fewer bytes than requested, so callers must use BufferLen, not
			// Buffer.Length. Returns false only at end of stream.
			bufferLen = stream.Read(buffer, 0, buffer.Length);
			return (bufferLen > 0);
		}

		internal bool ReadBlock(int len)
		{
			// A len above 524288 exceeds the buffer and makes Read throw.
			bufferLen = stream.Read(buffer, 0, len);
			return (bufferLen > 0);
		}

		internal void SavePos()
		{
			// Only one position is kept, so a second SavePos overwrites the first and saves cannot
			// nest.
			offset = stream.Position;
		}

		internal void RestorePos()
		{
			stream.Seek(offset, SeekOrigin.Begin);
		}

		internal void Seek(long pos)
		{
			stream.Seek(pos, SeekOrigin.Begin);
		}

		internal void Seek(long pos, SeekOrigin origin)
		{
			stream.Seek(pos, origin);
		}

		protected void OpenStream()
		{
			// Read-only files are opened without write access so the open does not fail.
			// FileShare.Read admits other readers but keeps writers out while the stream is open.
			if (readOnly)
				stream = new FileStream(file, FileMode.Open, FileAccess.Read,
					FileShare.Read, 1024 * 1024);
			else
				stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite,
					FileShare.Read, 1024 * 1024);
		}

		#endregion
	}
}
