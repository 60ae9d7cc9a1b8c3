/*
 * Reads and writes a frame that holds a list of strings. Every string after the encoding byte is
 * decoded into people, and on save they are written back as UTF-16 with encoding byte 1.
 */
using System.IO;

namespace MetaData.MPEG.ID3v2.Frames
{
	/// <summary>
	/// Involved people list frame.
	/// </summary>
	class InvolvedPeopleList: TextInformation
	{
		#region Fields (1)

		private string[] people;

		#endregion Fields

		#region Methods (3)

		// Protected Methods (3) 

		protected override void ReadContent(AudioFileInfo file)
		{
			var data = ReadData(file);
			people = DecodeStrings((EncodingType)data[0], data, 1);
		}

		protected override void WriteContent(Stream stream)
		{
			stream.WriteByte(0x01);
			WriteEncodedStrings(stream, people);
		}

		#endregion Methods
	}
}
