using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MetaData.MPEG.ID3v2
{
    /// <summary>
    /// Holds the frames of one ID3v2 tag, grouped by frame ID. Frames that share an ID are kept in
    /// the order they were read, and getters use only the first.
    /// </summary>
    internal class Tag
    {
        readonly long tagOffset;
        /// <summary>
        /// The total on-disk size of the tag as read, header included. The file is rewritten and
        /// stripped from the byte right after offset + this size.
        /// </summary>
        uint originalSize;
        /// <summary>
        /// The error that ended reading early, if any; Write then refuses, so that a save does not
        /// drop the frames that were not read.
        /// </summary>
        Exception readError;

        readonly Dictionary<string, List<Frame>> frames = new Dictionary<string, List<Frame>>();
        readonly Header header = new Header();
        
        internal Tag()
        {

        }

        internal Tag(AudioFileInfo file, long offset)
        {
            this.tagOffset = offset;
            Read(file);
        }

        #region Basic
        internal uint OriginalSize
        {
            get { return this.originalSize; }
        }
        #endregion

        #region Metadata
        #region Getters
        internal String Artist
        {
            get
            {
                return GetTextValue("TPE1");
            }
            set
            {
                SetTextFrame("TPE1", value);
            }
        }

        internal String Album
        {
            get
            {
                return GetTextValue("TALB");
            }
            set
            {
                SetTextFrame("TALB", value);
            }
        }

        internal String Title
        {
            get
            {
                return GetTextValue("TIT2");
            }
            set
            {
                SetTextFrame("TIT2", value);
            }
        }

        internal int TrackNumber
        {
            get
            {
                string v = GetTextValue("TRCK");
                // "3/12" gives 3. An empty or non-numeric first part gives -1.
                string[] strings = v.Split('/');

                int r = -1;
                if (strings[0].Length > 0)
                {
                    if (!Int32.TryParse(strings[0], out r))
                    {
                        r = -1;
                    }
                }
                return r;
            }
            set
            {
                SetTextFrame("TRCK", value.ToString());
            }
        }

        internal int Year
        {
            get
            {
                // Version 4 and the IDs mapped from version 2.2 store the date in TDRC, so only its
                // first 4 characters are parsed as the year. A tag saved from version 4 keeps its
                // TDRC frame.
                string v = GetTextValue(frames.ContainsKey("TDRC") ? "TDRC" : "TYER");

                int r = -1;
                if (v.Length > 0)
                {
                    if (!Int32.TryParse(v.Substring(0, Math.Min(4, v.Length)), out r))
                    {
                        r = -1;
                    }
                }
                return r;
            }
            set
            {
                // Always writes TYER, the frame of the version 2.3 tags that Write produces, and
                // drops a TDRC frame, so the two cannot disagree.
                frames.Remove("TDRC");
                SetTextFrame("TYER", value.ToString());
            }
        }

        internal int BPM
        {
            get
            {
                string v = GetTextValue("TBPM");

                int r;
                if (!Int32.TryParse(v, out r))
                {
                    r = -1;
                }

                return r;
            }
            set
            {
                SetTextFrame("TBPM", value.ToString());
            }
        }

        internal String Genre
        {
            get
            {
                string v = GetTextValue("TCON");

                // Version 4 may store a bare genre number. Older versions use "(n)" with an
                // optional refinement after it, and "((" escapes a literal parenthesis.
                if (header.Version == 4)
                {
                    int cnt;
                    if (Int32.TryParse(v, out cnt))
                    {
                        v = ID3v1.Tag.GetGenre(cnt);
                    }
                }
                else
                {
                    if (v != null && v.StartsWith("(") && !v.StartsWith("(("))
                    {
                        //id3v1 compatibility
                        int end = v.IndexOf(")");
                        if (end >= 2)
                        {
                            int cnt;
                            string genre = "";
                            if (Int32.TryParse(v.Substring(1, end - 1), out cnt))
                            {
                                genre = ID3v1.Tag.GetGenre(cnt);
                            }
                            // An unknown genre number falls back to the text after ")". For
                            // example, "(999)Foo" gives "Foo" when GetGenre returns "".
                            v = genre == "" ? v.Substring(end + 1) : genre;
                        }
                    }
                }

                return v;
            }
            set
            {
                SetTextFrame("TCON", value);
            }
        }

        internal String Comment
        {
            get
            {
                return GetTextValue("COMM");
            }
            set
            {
                SetLocalizedTextFrame("COMM", value, "Comment");
            }
        }

        internal String Lyrics
        {
            get
            {
                return GetTextValue("USLT");
            }
            set
            {
                SetLocalizedTextFrame("USLT", value, "Unsynchronized lyrics");
            }
        }

        private string GetTextValue(string frameID)
        {
            string res = "";

            if (frames.ContainsKey(frameID))
            {
                List<Frame> frms = frames[frameID];
                if (frms.Count > 0)
                {
                    // Every frame stored under a given ID is assumed to be a TextInformation.
                    // CreateFrame gives that type to all IDs starting with "T" and to COMM and
                    // USLT.
                    Frames.TextInformation f = (Frames.TextInformation)frms[0];
                    if (f.Text != null)
                    {
                        res = f.Text;
                    }
                }
            }

            return res;
        }
        #endregion
        #region Setters

        /// <summary>
        /// Creates a standard text information frame.
        /// <para/>
        /// If the frame with the required id already exists, it will be removed!
        /// </summary>
        /// <param name="frameID">
        /// A string specifying the frame name
        /// </param>        
        /// <param name="text">
        /// The string to be written to the frame
        /// </param>
        /// <returns>
        /// The newly created TextInformation object
        /// </returns>
        private Frames.TextInformation SetTextFrame(string frameID, string text)
        {
            // Replaces every existing frame with this ID by one new frame, so duplicates read from
            // the file are dropped.
            Frames.TextInformation tmp = (Frames.TextInformation)FrameFactory.GetInstance().CreateFrame(frameID);
            tmp.Text = text;

            List<Frame> lst;
            if (!frames.TryGetValue(tmp.ID, out lst))
            {
                lst = new List<Frame>();
                frames[tmp.ID] = lst;
            }

            lst.Clear();
            lst.Add(tmp);

            return tmp;
        }

        /// <summary>
        /// Creates a standard text information frame with the language and description information.
        /// <para/>
        /// If the frame with the required id already exists, it will be removed!
        /// </summary>
        /// <param name="frameID">
        /// A string specifying the frame name
        /// </param>
        /// <param name="text">
        /// The string the be put in the content field
        /// </param>
        /// <param name="descr">
        /// The string to be put as the description
        /// field of the frame
        /// </param>
        private void SetLocalizedTextFrame(string frameID, string text, string descr)
        {
            Frames.LocalizedText f = (Frames.LocalizedText)SetTextFrame(frameID, text);
            f.Descr = descr;
            // The language is taken from the current thread culture at the time of setting, not
            // from the file.
            f.Language = System.Threading.Thread.CurrentThread.CurrentCulture.ThreeLetterISOLanguageName;
        }
        #endregion
        #endregion

        #region Tag read/write
        /// <summary>
        /// Read the tag header and tag frames
        /// </summary>
        internal void Read(AudioFileInfo file)
        {
            // Any parse error ends reading. Frames read so far are kept, and originalSize keeps
            // whatever value it had already reached; the error is kept for Write.
            try
            {
                file.Seek(tagOffset);
                header.Read(file);
                
                //original size is 10 bytes more for the header and additional
                //10 bytes if footer is present
                originalSize = header.TotalSize;

                // The size includes the 10-byte header. Anything smaller is corrupt, and the check
                // also keeps the unsigned subtraction below from wrapping around.
                if (originalSize < Header.SIZE)
                {
                    throw new Exception("Invalid ID3v2 tag size!");
                }

                //residualSize is the size of frame+padding part of the tag
                uint residualSize = originalSize - Header.SIZE;

                if (header.HasExtendedHeader)
                {
                    ExtendedHeader xh = new ExtendedHeader();
                    xh.Read(file, header.Version);
                    if (xh.Size > residualSize)
                    {
                        throw new Exception("Invalid ID3v2 extended header size!");
                    }
                    residualSize -= xh.Size;
                }

                if (header.HasFooter)
                {
                    if (residualSize < Footer.SIZE)
                    {
                        throw new Exception("Invalid ID3v2 tag size!");
                    }
                    residualSize -= Footer.SIZE;
                }
            
                ReadFrames(file, residualSize);
            }
            catch (Exception e)
            {
                readError = e;
            }
        }

        private void ReadFrames(AudioFileInfo file, uint left)
        {
            byte[] buffer = file.Buffer;

            // Version 2.2 frame IDs are 3 characters long. Later versions use 4. A frame header
            // (ID, size and, from 2.3 on, flags) takes 6 bytes in 2.2 and 10 later.
            int frameInfoLen = (header.Version > 2) ? 4 : 3;
            uint frameHeaderLen = (header.Version > 2) ? Frame.HEADER_SIZE : 6u;

            FrameFactory frameFactory = FrameFactory.GetInstance();

            // Anything shorter than a frame header is padding.
            while (left >= frameHeaderLen)
            {
                //the frame ID is enough to determine the frame type
                if (!file.ReadBlock(frameInfoLen) || file.BufferLen != frameInfoLen)
                {
                    throw new Exception("Cannot read the ID3v2 frame!");
                }

                // A zero byte where a frame ID should start marks the start of padding.
                if (buffer[0] == 0)
                {
                    left = 0; //end of frame section
                }
                else
                {

                    Frame frame = frameFactory.CreateFrame(Encoding.ASCII.GetString(buffer, 0, frameInfoLen));
                    frame.Read(file, this.header);

                    //join same frames
                    List<Frame> tmplst;
                    if (!frames.TryGetValue(frame.ID, out tmplst))
                    {
                        tmplst = new List<Frame>();
                        frames[frame.ID] = tmplst;
                    }
                    tmplst.Add(frame);

                    //size of frame header + size of frame data
                    if (frame.Size > left - frameHeaderLen)
                    {
                        left = 0; //frame exceeds the tag
                    }
                    else
                    {
                        left -= (frameHeaderLen + frame.Size);
                    }
                }
            }

        }

        /// <summary>
        /// Write the tag header and tag frames
        /// <para/>
        /// </summary>
        internal void Write(Stream stream)
        {
            if (readError != null)
            {
                throw new IOException("The ID3v2 tag was not read whole, so it is not rewritten.", readError);
            }

            // The frames are buffered first because the header needs their total size before it
            // can be written.
            MemoryStream framesStream = new MemoryStream();

            //get the frame datas
            foreach (KeyValuePair<string, List<Frame>> frms in frames)
            {
                foreach (Frame frame in frms.Value)
                {
                    bool dontSave = false;

                    if (frms.Key.Equals("TRCK"))
                    {
                        //do not save unset track info
                        if (TrackNumber == 255)
                        {
                            dontSave = true;
                        }
                    }
                    else 
                    if (frms.Key.Equals("TBPM"))
                    {
                        //do not save invalid bpm
                        if (BPM <= 0)
                        {
                            dontSave = true;
                        }
                    }
                    else 
                    if (frms.Key.Equals("TDRC"))
                    {
                        //do not save invalid year
                        if (Year <= 0)
                        {
                            dontSave = true;
                        }
                    }
                    else
                    if (frms.Key.Length != 4)
                    {
                        //a version 2.2 ID with no later counterpart has no place in the 2.3 tag
                        dontSave = true;
                    }


                    if (!dontSave)
                    {
                        frame.Write(framesStream);
                    }
                }
            }


            //write the header
            header.Write(stream, (int)framesStream.Length);

            //write frame data
            framesStream.WriteTo(stream);

            framesStream.Close();
        }
        #endregion
    }
}
