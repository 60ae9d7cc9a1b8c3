/*
 * Adds a three-byte language code and a description string to a text frame. ReadContent takes the
 * encoding from byte 0 and the language from bytes 1-3, then decodes the description and the
 * content from byte 4. WriteContent writes encoding byte 1, the language and both strings.
 */
using System;
using System.Text;
using System.IO;

namespace MetaData.MPEG.ID3v2.Frames
{
    internal class LocalizedText : TextInformation
    {

        protected override void ReadContent(AudioFileInfo file)
        {
            byte[] data = ReadData(file);

            string[] strings = DecodeStrings((EncodingType)data[0], data, 4);
            Array.Copy(data, 1, lang, 0, 3);
            if (strings.Length > 0)
            {
                descr = strings[0];
            }

            if (strings.Length > 1)
            {
                this.content = strings[1];
            }
        }

        protected override void WriteContent(Stream stream)
        {
            stream.WriteByte(1);

            stream.Write(lang, 0, lang.Length);
            WriteEncodedStrings(stream, new string[] { descr, content });
        }


        #region Language and description extension to TextInformation
        private byte[] lang = new byte[3];
        private string descr;

        internal string Descr
        {
            get
            {
                return descr;
            }
            set 
            {
                descr = value;
            }
        }

        internal string Language
        {
            set
            {
                // Pads with three spaces, then cuts to three characters, so "en" becomes "en " and
                // "engl" becomes "eng"; a null value gives three spaces.
                lang = Encoding.ASCII.GetBytes((value + "   ").Substring(0, 3));
            }
        }

        #endregion
    }
}
