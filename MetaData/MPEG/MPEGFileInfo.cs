using System;
using System.IO;

namespace MetaData.MPEG
{
    /// <summary>
    /// Reads the ID3v1 tag at the end of the file, the ID3v2 tag at the first "ID3" match and the
    /// first MPEG frame header. Setters write to both tags, so a later save keeps them in step.
    /// </summary>
    internal class MPEGFileInfo : AudioFileInfo
    {
        private ID3v1.Tag id3v1Tag;
        private long id3v2Offset;
        private ID3v2.Tag id3v2Tag;
        private bool hasV1Tag;
        private bool hasV2Tag;

        public MPEGFileInfo(String file)
            : base(file)
        {
            // ReadID3v1 restores the position it found, and FindID3v2 seeks to 0 itself, so the
            // order of these reads only matters for ReadAudioProperties, which starts after the
            // ID3v2 tag.
            ReadID3v1();
            ReadID3v2();
            ReadAudioProperties();
        }

        public override string Artist
        {
            // ID3v2 takes priority when present. Without it the value comes from ID3v1, which may
            // be an empty default tag.
            get { return hasV2Tag ? id3v2Tag.Artist : id3v1Tag.Artist; }
            set { id3v1Tag.Artist = value; id3v2Tag.Artist = value; }
        }

        public override string Album
        {
            get { return hasV2Tag ? id3v2Tag.Album : id3v1Tag.Album; }
            set { id3v1Tag.Album = value; id3v2Tag.Album = value; }
        }

        public override string Title
        {
            get { return hasV2Tag ? id3v2Tag.Title : id3v1Tag.Title; }
            set { id3v1Tag.Title = value; id3v2Tag.Title = value; }
        }

        public override int Year
        {
            get { return hasV2Tag ? id3v2Tag.Year : id3v1Tag.Year; }
            set { id3v1Tag.Year = value; id3v2Tag.Year = value; }
        }

        public override int TrackNumber
        {
            get { return hasV2Tag ? id3v2Tag.TrackNumber : id3v1Tag.TrackNumber; }
            set { id3v1Tag.TrackNumber = value; id3v2Tag.TrackNumber = value; }
        }

        public override int BPM
        {
            // ID3v1 has no tempo field, so -1 marks "unknown" when there is no ID3v2 tag. The
            // setter only touches ID3v2 for the same reason.
            get { return hasV2Tag ? id3v2Tag.BPM : -1; }
            set { id3v2Tag.BPM = value; }
        }

        public override string Genre
        {
            get { return hasV2Tag ? id3v2Tag.Genre : id3v1Tag.Genre; }
            set { id3v1Tag.Genre = value; id3v2Tag.Genre = value; }
        }

        public override string Comment
        {
            get { return hasV2Tag ? id3v2Tag.Comment : id3v1Tag.Comment; }
            set { id3v1Tag.Comment = value; id3v2Tag.Comment = value; }
        }

        public override string Lyrics
        {
            // Lyrics exist only in ID3v2. Without that tag the empty string is returned, not null.
            get { return hasV2Tag ? id3v2Tag.Lyrics : ""; }
            set { id3v2Tag.Lyrics = value; }
        }

        /// <summary>
        /// Where the audio starts: right after the ID3v2 tag and any bytes in front of it, or at
        /// byte 0 without a tag.
        /// </summary>
        private long AudioOffset
        {
            get { return hasV2Tag ? id3v2Offset + id3v2Tag.OriginalSize : 0; }
        }
        #region Writing metadata
        public override void SaveMetaData()
        {
            // The temporary file sits next to the original, so the final File.Move stays on the
            // same volume.
            const String suffix = ".mp3cattmp";
            if (ReadOnly)
            {
                return;
            }
            
            String tmpFile = file + suffix;

            FileStream outStream = null;
            bool tmpCreated = false;
            try
            {
                // CreateNew throws if a leftover temp file exists. That IOException reaches the
                // caller, and the original file stays untouched.
                outStream = new FileStream(tmpFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1048576, FileOptions.SequentialScan);
                // Set only after this call has created the file, so the finally block never
                // deletes a file this call did not create, and cleared once the old file is gone.
                tmpCreated = true;


                //              WRITE ID3v2
                id3v2Tag.Write(outStream);

                //              WRITE MP3 DATA
                CopyAudioData(outStream);

                //              WRITE ID3v1 
                id3v1Tag.Write(outStream);


                //CLOSE NEW FILE
                outStream.Close();
                // Cleared so the finally block does not close the stream a second time.
                outStream = null;

                //CLOSE OLD FILE
                stream.Close();


                //DELETE THE OLD FILE AND RENAME THE NEW
                File.Delete(file);
                // The old file is deleted before the move, because File.Move fails when the target
                // exists. A failure between the two steps leaves only the temp file, which is kept.
                tmpCreated = false;
                File.Move(tmpFile, file);

                // Reopens and rereads the tags so offsets, sizes and the hasV1Tag/hasV2Tag flags
                // describe the file as it was just rewritten.
                OpenStream();
                //read ID3v1
                ReadID3v1();
                //read ID3v2
                ReadID3v2();
            }
            catch (IOException )
            {
                // The failure reaches the caller; a stream closed on the way is reopened while the
                // file is there.
                if (!stream.CanRead && File.Exists(file))
                {
                    OpenStream();
                }
                throw;
            }
            finally
            {
                // Runs on both success and failure. On success outStream is null and the temp file
                // has already been renamed, so nothing is removed.
                if (outStream != null)
                {
                    outStream.Close();
                }
                if (tmpCreated && File.Exists(tmpFile))
                {
                    File.Delete(tmpFile);
                }
            }
        }

        /// <summary>
        /// Copies everything after the old ID3v2 tag to the end of the file. If the file had an
        /// ID3v1 tag, the output is then cut back by one block so the fresh ID3v1 tag replaces the
        /// old one.
        /// </summary>
        private void CopyAudioData(Stream outStream)
        {
            Seek(AudioOffset);
            while (ReadBlock())
            {
                outStream.Write(buffer, 0, bufferLen);
            }

            if (hasV1Tag)
            {
                // Trims the trailing copy of the old ID3v1 block that was just written. This
                // assumes at least BLOCK_SIZE bytes were copied.
                outStream.Seek(-ID3v1.Tag.BLOCK_SIZE, SeekOrigin.Current);
                outStream.SetLength(outStream.Position);
            }
        }

        #endregion

        #region Strip metadata
        /// <summary>
        /// Strips in place on the open stream, ID3v2 first. StripID3v2 only copies up to end of
        /// file, so the ID3v1 tag still sits at the end afterwards and StripID3v1 can cut it from
        /// there.
        /// </summary>
        public override void StripMetaData()
        {
            if (ReadOnly)
            {
                return;
            }

            if (hasV2Tag)
            {
                StripID3v2();
            }

            if (hasV1Tag)
            {
                StripID3v1();
            }
        }

        private void StripID3v1()
        {
            // Truncates the file to the position just before the last BLOCK_SIZE bytes.
            stream.Seek(-ID3v1.Tag.BLOCK_SIZE, SeekOrigin.End);
            stream.SetLength(stream.Position);

            hasV1Tag = false;
            this.id3v1Tag = new MPEG.ID3v1.Tag();
        }

        /// <summary>
        /// Shifts the rest of the file forward over the tag, block by block, then truncates.
        /// Because outPos never passes inPos, a block is never overwritten before it has been read.
        /// </summary>
        private void StripID3v2()
        {
            long outPos = 0;
            // Also removes any data in front of the tag, since everything before id3v2Offset +
            // OriginalSize is dropped.
            long inPos = AudioOffset;

            Seek(inPos);

            while (ReadBlock())
            {
                Seek(outPos);
                stream.Write(buffer, 0, bufferLen);
                inPos += bufferLen;
                outPos += bufferLen;

                Seek(inPos);
            }

            stream.SetLength(outPos);
            // -1 matches the "not found" value of FindID3v2.
            this.id3v2Offset = -1;
            hasV2Tag = false;
            this.id3v2Tag=new ID3v2.Tag();
        }
        #endregion


        #region Tag analysis

        private void ReadID3v1()
        {
            SavePos();
            this.Seek(-ID3v1.Tag.BLOCK_SIZE, SeekOrigin.End);
            // The block counts as a tag only if a full BLOCK_SIZE block was read and ID3v1.Tag.ID
            // starts at byte 0 of it. Files shorter than one block fail the read and get an empty
            // tag.
            if (ReadBlock(ID3v1.Tag.BLOCK_SIZE) && bufferLen == ID3v1.Tag.BLOCK_SIZE && FindIdentifier(ID3v1.Tag.ID, 0) == 0)
            {
                this.id3v1Tag = new ID3v1.Tag(buffer);
                hasV1Tag = true;
            }
            else
            {
                this.id3v1Tag = new ID3v1.Tag();
            }
            RestorePos();
        }

        private void ReadID3v2()
        {
            id3v2Offset = FindID3v2();
            // This header read is only a presence check. The Tag constructor seeks back to
            // id3v2Offset and reads the header itself.
            if (id3v2Offset >= 0 && ReadBlock(ID3v2.Header.SIZE))
            {
                this.id3v2Tag = new ID3v2.Tag(this, id3v2Offset);
                hasV2Tag = true;
            }
            else
            {
                this.id3v2Tag = new ID3v2.Tag();
            }
        }

        /// <summary>
        /// Find the ID3v2 identifier "ID3" in the data
        /// <para/>IMPORTANT: the last three bytes of the file may not be read!
        /// </summary>
        /// <returns>The index of the first occurence of the identifier "ID3"
        /// <para/> -1 if it is not found.</returns>
        private long FindID3v2()
        {
            bool searching = true;
            bool found = false;
            bool end_of_synch;
            long pos = 0;
            int id_offset = 0;

            SavePos();
            this.Seek(0);
            end_of_synch = false;
            while (!found && searching && ReadBlock())
            {
                // The previous block ended in 0xff, so the sync continues at byte 0 of this block.
                if (end_of_synch && IsEndOfSynch(buffer[0]))
                {
                    searching = false;
                }
                else
                {
                    // id_offset carries how many identifier bytes were already matched at the end
                    // of the previous block. FindIdentifier then begins matching at that position
                    // in the identifier, and the match goes on only at byte 0 of this block;
                    // otherwise the search starts over.
                    int id_index = FindIdentifier(ID3v2.Header.ID, id_offset);
                    if (id_offset > 0 && id_index != 0)
                    {
                        id_offset = 0;
                        id_index = FindIdentifier(ID3v2.Header.ID, 0);
                    }
                    end_of_synch = false;

                    if (id_index >= 0)
                    {
                        // The bytes matched: those carried over, and those from the match to the
                        // end of the block. A full identifier needs at least ID.Length of them.
                        // Otherwise the match is partial and continues in the next block.
                        int carried = id_offset;
                        id_offset += bufferLen - id_index;
                        if (id_offset >= ID3v2.Header.ID.Length)
                        {
                            pos += id_index - carried;
                            found = true;
                        }
                    }
                    else
                    {
                        id_index = 0;
                        // Every run of 0xff bytes is followed by a check of the next byte for a
                        // frame sync. A run that ends the block sets end_of_synch instead.
                        while (id_index < bufferLen && (id_index = Array.IndexOf<byte>(buffer, 0xff, id_index)) >= 0)
                        {
                            //go through all bytes with value 0xff, stopping at the byte after them
                            while (id_index < bufferLen && buffer[id_index] == 0xff) id_index++;
                            if (id_index < bufferLen)
                            {
                                if (IsEndOfSynch(buffer[id_index]))
                                {
                                    //no ID3 in this syncword. There may be no more in the file then
                                    searching = false;
                                }
                            }
                            else
                            {
                                //0xff is the last byte in the block
                                end_of_synch = true;
                            }

                            if (!searching)
                            {
                                break;
                            }
                        }
                    }
                }

                if (!found)
                {
                    // pos keeps the absolute file offset of the current block's start. It advances
                    // only while the identifier is not found.
                    pos += bufferLen;
                }
            }


            RestorePos();

            if (!found)
            {
                //not found
                return -1;
            }

            return pos;

        }

        /// <summary>
        /// Finds the identifier in the buffer
        /// </summary>
        /// <returns>The index of the identifier, -1 if it is not found.</returns>
        private int FindIdentifier(byte[] id, int idOffset)
        {
            int pos = -1;
            bool found = false;
            do
            {
                int oldOffset = idOffset;

                pos = Array.IndexOf<byte>(buffer, id[idOffset], pos + 1);
                if (pos >= 0)
                {
                    int i = pos + 1;
                    found = true;
                    // Stops at the buffer end, so a prefix of the identifier at the tail is
                    // reported as a match.
                    while (i < bufferLen && ++idOffset < id.Length && found)
                    {
                        if (id[idOffset] != buffer[i++])
                        {
                            found = false;
                        }
                    }
                }

                if (!found)
                {
                    // The failed attempt moved idOffset forward, so it is reset before the next
                    // candidate.
                    idOffset = oldOffset;
                }

            } while (!found && pos >= 0);

            if (!found)
            {
                return -1;
            }
            else
            {
                return pos;
            }
        }

        /// <summary>
        /// True for a byte with its top 3 bits set that is not 0xff. After a 0xff this marks an
        /// 11-bit frame sync. Excluding 0xff lets a run of sync bytes continue.
        /// </summary>
        private static bool IsEndOfSynch(byte b)
        {
            //the first part is the extra check for 4 sync bytes as seen in ID3v230 4.2.
            return (b != 0xff) && ((b & 0xe0) == 0xe0);
        }

        /// <summary>
        /// Finds the first valid frame header and then looks for a Xing VBR header at the layout
        /// offset inside that frame. Sets no audio data if no header is found.
        /// </summary>
        private void ReadAudioProperties()
        {
            //find the start of the first real frame
            MPEGHeader header = new MPEGHeader();
            int frameIndex = 0;
            SavePos();
            // Text frames hold bytes such as the UTF-16 mark FF FE that pass for a frame header.
            Seek(AudioOffset);

            while (!header.IsValid() && ReadBlock())
            {

                // Stops 4 bytes before the block end, because SetData reads 4 bytes. When the loop
                // exits with a valid header, frameIndex is one past the header start.
                for (frameIndex = 0; !header.IsValid() && frameIndex < bufferLen - 4; frameIndex++)
                {
                    header.SetData(buffer, frameIndex);
                }

                if (!header.IsValid() && bufferLen > 4)
                {
                    //to ensure long frame sync words not to be lost
                    Seek(-4, SeekOrigin.Current);
                }
            }

            //check for xing vbr header
            if (header.IsValid())
            {
                // frameIndex is one past the header start, so adding 3 lands right after the
                // 4-byte header.
                XingHeader xing = new XingHeader();

                //moves the index after the frame header
                frameIndex += 3;


                if (header.VersionIndex == 0x3)
                {
                    //xing vbr offset (first MPEG version)
                    frameIndex += (header.ModeIndex == 0x3) ? (17) : (32);
                }
                else
                {
                    //mpeg2 and mpeg 2.5
                    frameIndex += (header.ModeIndex == 0x3) ? (9) : (17);
                }


                // The Xing offset may fall past this block, so the next block is read and the
                // offset is rebased onto it.
                if (frameIndex >= bufferLen)
                {
                    int blockLen = bufferLen;
                    if (ReadBlock())
                    {
                        frameIndex -= blockLen;
                    }
                }
                xing.Load(this, frameIndex);

                SetData(header, xing);
            }

            RestorePos();
        }

        #region Audio properties
        /// <summary>
        /// Calculate information about the audio.
        /// </summary>
        /// <param name="header"></param>
        /// <param name="xing"></param>
        private void SetData(MPEGHeader header, XingHeader xing)
        {
            this.bitRate = GetBitRate(header, xing);
            this.vbr = xing.IsValid;
            // Duration in seconds = bits / (kbit/s * 1000). For example, 4,000,000 bytes at 128
            // kbit/s gives 8*4000000/1000/128 = 250. A zero bitrate gives length 0 and avoids a
            // division by zero.
            this.length = (bitRate != 0) ? (int)(8 * fileSize / 1000 / bitRate) : 0;

            this.channels = header.Channels;
            this.sampleRate = header.Frequency;
        }

        private int GetBitRate(MPEGHeader header, XingHeader xing)
        {
            int rate;
            if (xing.IsValid)
            {
                float bytesPerFrame;
                float frames = GetNumberOfFrames(header, xing);
                if (frames != 0)
                {
                    bytesPerFrame = fileSize / frames;
                }
                else
                {
                    bytesPerFrame = 0.0f;
                }

                // Inverts frame length = coefficient * bitrate * 1000 / frequency, with
                // coefficient 12, 144, or 72 for the half-length Layer III frames of MPEG 2 and
                // 2.5. For example, 417 bytes per frame at 44100 Hz with 144 gives
                // 417*44100/144000 = 127.
                rate = (int)(bytesPerFrame * header.Frequency / (1000.0 *
                    (header.LayerIndex == 0x3 ? 12.0 : header.LayerIndex == 0x1 && header.VersionIndex != 0x3 ? 72.0 : 144.0)));

            }
            else
            {
                rate = header.Bitrate;
            }

            return rate;
        }

        private int GetNumberOfFrames(MPEGHeader header, XingHeader xing)
        {
            if (xing.IsValid)
            {
                return xing.Frames;
            }
            else
            {
                // Without Xing, this estimates the frame count from file size / frame length,
                // using the constant bitrate of the header.
                float frameLength = 0.0f;

                if (header.Frequency != 0)
                {
                    frameLength = header.LayerIndex == 0x3 ? 12 : 144;
                    frameLength *= (float)(1000.0 * header.Bitrate) / header.Frequency;
                }

                return frameLength == 0.0f ? 0 : (int)(fileSize / frameLength);
            }
        }
        #endregion
        #endregion
    }
}
