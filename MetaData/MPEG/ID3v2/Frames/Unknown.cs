/*
 * Keeps a frame's content as the raw bytes from ReadData and writes those same bytes back, without
 * decoding them.
 */
using System.IO;

namespace MetaData.MPEG.ID3v2.Frames
{
    internal class Unknown : Frame
    {
        protected override void ReadContent(AudioFileInfo file)
        {
            data = ReadData(file);
        }

        byte[] data;
        protected override void WriteContent(Stream stream)
        {
            stream.Write(data, 0, data.Length);
        }
    }
}
