/*
 * Reads and writes the fixed 128-byte tag block found at the end of an MP3 file. The byte-array
 * constructor slices fixed offsets into fields through GetText, and Write reverses this with
 * PutText into a zeroed buffer that it sends out in a single call. Genre moves between a byte and
 * a name through the static table: GetGenre maps a number to its name when reading, and Write
 * searches the table by name. Year and track number use -1 for "absent", and Write leaves any
 * non-positive value as zero bytes.
 */
using System;
using System.IO;
using System.Text;

namespace MetaData.MPEG.ID3v1
{
    /// <summary>
    /// The 128-byte ID3v1 (and ID3v1.1) block at the end of an MP3 file. Text is Latin-1, padded
    /// with zeros; a zero in the comment's 29th byte puts the track number in its 30th.
    /// </summary>
    internal class Tag
    {
        internal const int BLOCK_SIZE = 128;
        /// <summary>
        /// Write copies these three bytes to the start of the block; the constructor does not check
        /// them.
        /// </summary>
        internal static byte[] ID = { (byte)'T', (byte)'A', (byte)'G' };

        static readonly Encoding latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// A name's position in this table is the genre byte, both for GetGenre and for Write's
        /// search, so reordering the entries changes what is read from and written to files.
        /// </summary>
        static readonly string[] genres = {
            "Blues", "Classic Rock", "Country", "Dance", "Disco", "Funk", "Grunge", "Hip-Hop",
            "Jazz", "Metal", "New Age", "Oldies", "Other", "Pop", "R&B", "Rap", "Reggae", "Rock",
            "Techno", "Industrial", "Alternative", "Ska", "Death Metal", "Pranks", "Soundtrack",
            "Euro-Techno", "Ambient", "Trip-Hop", "Vocal", "Jazz+Funk", "Fusion", "Trance",
            "Classical", "Instrumental", "Acid", "House", "Game", "Sound Clip", "Gospel", "Noise",
            "AlternRock", "Bass", "Soul", "Punk", "Space", "Meditative", "Instrumental Pop",
            "Instrumental Rock", "Ethnic", "Gothic", "Darkwave", "Techno-Industrial", "Electronic",
            "Pop-Folk", "Eurodance", "Dream", "Southern Rock", "Comedy", "Cult", "Gangsta",
            "Top 40", "Christian Rap", "Pop/Funk", "Jungle", "Native American", "Cabaret",
            "New Wave", "Psychadelic", "Rave", "Showtunes", "Trailer", "Lo-Fi", "Tribal",
            "Acid Punk", "Acid Jazz", "Polka", "Retro", "Musical", "Rock & Roll", "Hard Rock",
            "Folk", "Folk-Rock", "National Folk", "Swing", "Fast Fusion", "Bebob", "Latin",
            "Revival", "Celtic", "Bluegrass", "Avantgarde", "Gothic Rock", "Progressive Rock",
            "Psychedelic Rock", "Symphonic Rock", "Slow Rock", "Big Band", "Chorus",
            "Easy Listening", "Acoustic", "Humour", "Speech", "Chanson", "Opera", "Chamber Music",
            "Sonata", "Symphony", "Booty Bass", "Primus", "Porn Groove", "Satire", "Slow Jam",
            "Club", "Tango", "Samba", "Folklore", "Ballad", "Power Ballad", "Rhythmic Soul",
            "Freestyle", "Duet", "Punk Rock", "Drum Solo", "A capella", "Euro-House", "Dance Hall",
            "Goa", "Drum & Bass", "Club-House", "Hardcore", "Terror", "Indie", "BritPop",
            "Negerpunk", "Polsk Punk", "Beat", "Christian Gangsta Rap", "Heavy Metal",
            "Black Metal", "Crossover", "Contemporary Christian", "Christian Rock", "Merengue",
            "Salsa", "Thrash Metal", "Anime", "JPop", "Synthpop"
        };

        string title = "";
        string artist = "";
        string album = "";
        string comment = "";
        string genre = "";
        /// <summary>
        /// -1 means no value; Write stores only positive years and track numbers.
        /// </summary>
        int year = -1;
        int trackNumber = -1;

        internal Tag()
        {
        }

        /// <summary>
        /// Reads the block that starts at byte 0 of the array, "TAG" included.
        /// </summary>
        internal Tag(byte[] block)
        {
            this.title = GetText(block, 3, 30);
            this.artist = GetText(block, 33, 30);
            this.album = GetText(block, 63, 30);
            // The year field is 4 characters, and trimmed text such as "19" parses as 19. TryParse
            // sets the out value to 0 on failure, so the reset to -1 is needed to keep "absent"
            // distinct from zero.
            if (!Int32.TryParse(GetText(block, 93, 4), out this.year))
            {
                this.year = -1;
            }
            // The track byte must also be non-zero. When it is zero, the full 30 bytes are read,
            // and their trailing zeros are trimmed anyway. For example, byte 125 = 0 and byte 126
            // = 12 give track 12 and a 28-byte comment.
            if (block[125] == 0 && block[126] != 0)
            {
                // ID3v1.1: the last comment byte holds the track number.
                this.comment = GetText(block, 97, 28);
                this.trackNumber = block[126];
            }
            else
            {
                this.comment = GetText(block, 97, 30);
            }
            // Byte 255, or any number past the end of the table, gives "".
            this.genre = GetGenre(block[127]);
        }

        internal string Title
        {
            get { return this.title; }
            set { this.title = value ?? ""; }
        }

        internal string Artist
        {
            get { return this.artist; }
            set { this.artist = value ?? ""; }
        }

        internal string Album
        {
            get { return this.album; }
            set { this.album = value ?? ""; }
        }

        internal string Comment
        {
            get { return this.comment; }
            set { this.comment = value ?? ""; }
        }

        /// <summary>
        /// The genre's name; "" when the number is not in the list.
        /// </summary>
        internal string Genre
        {
            get { return this.genre; }
            set { this.genre = value ?? ""; }
        }

        internal int Year
        {
            get { return this.year; }
            set { this.year = value; }
        }

        internal int TrackNumber
        {
            get { return this.trackNumber; }
            set { this.trackNumber = value; }
        }

        /// <summary>
        /// The standard genre name for a number, "" for a number outside the list.
        /// </summary>
        internal static string GetGenre(int number)
        {
            // The range check makes negative numbers and numbers past the table give "" instead of
            // throwing.
            return number >= 0 && number < genres.Length ? genres[number] : "";
        }

        /// <summary>
        /// Writes the 128-byte block. Text is cut to its field; a genre not in the list is
        /// written as 255, and a track number is written only when it fits a byte.
        /// </summary>
        internal void Write(Stream stream)
        {
            // A new array is zero-filled, so fields left unwritten are zero padding that GetText
            // trims away when the block is read back.
            byte[] block = new byte[BLOCK_SIZE];
            Array.Copy(ID, block, ID.Length);
            PutText(block, 3, 30, this.title);
            PutText(block, 33, 30, this.artist);
            PutText(block, 63, 30, this.album);
            // A year of 0 or -1 leaves the field as zeros. A year longer than 4 digits is cut by
            // PutText, so 12345 is written as "1234".
            if (this.year > 0)
            {
                PutText(block, 93, 4, this.year.ToString());
            }
            // Track 12 leaves byte 125 zero, since the comment is cut to 28 bytes, and puts 12 in
            // byte 126, matching the reader's check. A track of 0, below 0, or 256 and above gets
            // the full 30-byte comment instead.
            if (this.trackNumber > 0 && this.trackNumber < 256)
            {
                PutText(block, 97, 28, this.comment);
                block[126] = (byte)this.trackNumber;
            }
            else
            {
                PutText(block, 97, 30, this.comment);
            }
            // The comparison ignores case, so "jazz" finds index 8; a name that is not found gives
            // -1, which becomes 255.
            int number = Array.FindIndex(genres, g => String.Equals(g, this.genre, StringComparison.OrdinalIgnoreCase));
            block[127] = (byte)(number >= 0 ? number : 255);
            stream.Write(block, 0, block.Length);
        }

        private static string GetText(byte[] block, int offset, int length)
        {
            // Trailing spaces are trimmed along with the zeros, so a value that ends in spaces
            // loses them when it is read back.
            return latin1.GetString(block, offset, length).TrimEnd('\0', ' ');
        }

        private static void PutText(byte[] block, int offset, int length, string text)
        {
            byte[] data = latin1.GetBytes(text);
            // Text longer than the field is cut without a terminator; a value that exactly fills
            // the field also has no zero after it, which the reader handles because it reads a
            // fixed length.
            Array.Copy(data, 0, block, offset, Math.Min(data.Length, length));
        }
    }
}
