using System;

namespace MetaData.MPEG.ID3v2
{
    /// <summary>
    /// Implements an ID3v2 extended header
    /// </summary>
    internal class ExtendedHeader
    {
        private uint size;

        /// <summary>
        /// Gets the size of the extended header.
        /// The presence and contents of this header 
        /// are stilled yet unsupported, but the size is read
        /// so the header is passed.
        /// </summary>
        internal uint Size
        {
            get
            {
                return size;
            }
        }

        /// <summary>
        /// Reads the 6-byte start of the extended header, then skips the rest of it. Size counts the
        /// whole header, those 6 bytes included.
        /// </summary>
        internal void Read(AudioFileInfo file, int version)
        {
            byte[] buffer = file.Buffer;
            if (!file.ReadBlock(6) || file.BufferLen != 6)
            {
                throw new Exception("Cannot read the ID3v2 extended header!");
            }

            //length of the extended header: v2.3 leaves out its 4 size bytes, v2.4 counts them
            size = Utils.DecodeSynchedInt(buffer, 0, 4, version) + (version > 3 ? 0u : 4u);
            file.Seek(size - 6, System.IO.SeekOrigin.Current);
        }
    }
}
