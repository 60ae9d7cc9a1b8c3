/*
 * Handles the user-defined text frame, whose data holds a description followed by a value. The
 * first decoded string goes to description and the second to Text. Both are written back as UTF-16
 * strings separated by the usual terminator.
 */
using System.IO;

namespace MetaData.MPEG.ID3v2.Frames
{
	/// <summary>
	/// User defined text information frame ("TXXX").
	/// </summary>
	class UserTextInformation: TextInformation
	{
		#region Fields (1)

		protected string description;

		#endregion Fields

		#region Methods (3)

		// Protected Methods (3) 

		protected override void ReadContent(AudioFileInfo file)
		{
			byte[] data = ReadData(file);
			var strings = DecodeStrings((EncodingType)data[0], data, 1);
			if (strings.Length > 0)
				description = strings[0];
			if (strings.Length > 1)
				content = strings[1];
		}

		protected override void WriteContent(Stream stream)
		{
			stream.WriteByte(0x01);
			WriteEncodedStrings(stream, new[] { description, content });
		}

		#endregion Methods
	}
}
