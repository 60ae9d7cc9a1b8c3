/*
 * Holds a four-byte MPEG audio frame header as one 32-bit word and reads each field by shifting
 * and masking it. SetData loads the word, and IsValid rejects reserved or unusable field values.
 * Bitrate and Frequency then map the version, layer, bitrate and frequency fields through the
 * static tables. MPEGFileInfo calls SetData at successive buffer offsets until IsValid passes.
 */
using System;

namespace MetaData.MPEG
{
    internal class MPEGHeader
    {
        /// <summary>
        /// The header word, with the first byte in bits 31-24. It stays 0 until SetData runs, and
        /// IsValid fails on it because the frame sync bits are clear.
        /// </summary>
        uint data;

        #region Bitrate tables MPEG1 LayerI, MPEG1 LayerII, MPEG2, MPEG2.5 LayerI and LayerII, 
        //MPEG1 LayerIII, MPEG2, MPEG2.5 LayerIII)
        static readonly int[][][] bitrateTable = { 
                                            new int[][]{
                                                new int[]{0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96,112, 128, 144, 160, 0},
                                                new int[]{0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96,112, 128, 144, 160, 0},
                                                new int[]{0, 32, 48, 56, 64, 80, 96,112, 128, 144, 160, 176, 192, 224, 256, 0}
                                            },
                                            new int[][]{
                                                new int[]{0, 32, 40, 48, 56, 64, 80, 96,112, 128, 160, 192, 224, 256, 320, 0},
                                                new int[]{0, 32, 48, 56, 64, 80, 96,112, 128, 160, 192, 224, 256, 320, 384, 0},
                                                new int[]{0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448, 0}
                                            }
                                        };
        #endregion

        #region Frequency table MPEG1 MPEG2 and MPEG2.5
        /// <summary>
        /// Rows are indexed by the raw VersionIndex, with the reserved index 1 all zeros, and
        /// columns by FrequencyIndex; VersionIndex 3 with FrequencyIndex 0 gives 44100.
        /// </summary>
        static readonly int[][] frequencyTable ={
                                            new int[]{11025, 12000, 8000},
                                            new int[3],
                                            new int[]{22050, 24000, 16000 },
                                            new int[]{44100, 48000, 32000 }
                                      };
        #endregion

        /// <summary>
        /// Packs four bytes from offset, so offset+3 must lie inside the array. For example, FF FB
        /// 90 64 becomes 0xFFFB9064, which the getters split into sync 0x7ff, version 3, layer
        /// index 1, bitrate index 9, frequency index 0 and mode 1.
        /// </summary>
        internal void SetData(byte[] data, int offset)
        {
            this.data = (uint)(
                        ( data[offset++] << 24 ) | 
                        ( data[offset++] << 16 ) |
                        ( data[offset++] << 8 ) |
                        ( data[offset++] ) );
        }

        /// <summary>
        /// These tests also keep the lookups in range: layer index 0 would wrap LayerIndex - 1 in
        /// Bitrate, and frequency index 3 runs past a frequencyTable row. Bitrate and Frequency
        /// belong after a passing IsValid.
        /// </summary>
        internal bool IsValid()
        {
            //total validation of the header is not performed
            return 
                (this.FrameSync & 0x7ff) == 0x7ff //11111111 111xxxxx
                && (this.VersionIndex & 0x3) != 1 // xxxxxxxx xxx01xxx
                && (this.LayerIndex & 0x3) != 0 // xxxxxxxx xxxxx00x
                && (this.BitrateIndex & 0xf) != 0 // xxxxxxxx xxxxxxxx xxxx0000 xxxxxxxx
                && (this.BitrateIndex & 0xf) != 0xf // xxxxxxxx xxxxxxxx xxxx1111 xxxxxxxx
                && (this.FrequencyIndex & 0x3) != 3 // xxxxxxxx xxxxxxxx xxxxxx11 xxxxxxxx
                && (this.EmphasisIndex & 0x3) != 2; // xxxxxxxx xxxxxxxx xxxxxxxx xxxxxx10
        }

        internal uint FrameSync
        {
            get
            {
                // The top 11 bits; all of them set marks a frame start.
                return (data >> 21 & 0x7ff);
            }
        }

        #region Version index
        /// <summary>
        /// raw version index
        /// </summary>
        internal uint VersionIndex
        {
            get
            {
                // Bits 20-19, kept raw because frequencyTable is indexed by them directly and
                // Bitrate uses only the low bit.
                return (data >> 19 & 0x03);
            }

        }
        #endregion

        #region Layer index
        internal uint LayerIndex
        {
            get
            {
                return (data >> 17 & 0x03);
            }
        }

        internal int Layer
        {
            get
            {
                // Layer indexes 1, 2 and 3 give layers 3, 2 and 1.
                return 4 - (int)LayerIndex;
            }
        }
        #endregion

        #region Protection bit
        internal bool Protected
        {
            get
            {
                return ((data >> 16 & 0x1) == 1);
            }
        }
        #endregion

        #region Bitrate
        private uint BitrateIndex
        {
            get
            {
                // Bits 15-12; indexes 0 and 15 hit the zero entries at both ends of each table
                // row, and IsValid refuses both.
                return (data >> 12 & 0x0F);
            }
        }

        internal int Bitrate
        {
            get
            {
                // VersionIndex & 1 picks the group (1 for index 3, 0 for indexes 0 and 2),
                // LayerIndex - 1 picks the row, and BitrateIndex picks the entry. The 0xFFFB9064
                // example gives group 1, row 0, entry 9: 128.
                return bitrateTable[VersionIndex & 0x1][LayerIndex - 1][BitrateIndex];
            }
        }
        #endregion

        #region Frequency
        uint FrequencyIndex
        {
            get
            {
                return (data >> 10 & 0x03);
            }
        }

        internal int Frequency
        {
            get
            {
                return frequencyTable[VersionIndex][FrequencyIndex];
            }

        }
        #endregion

        #region Padding bit
        internal bool Padding
        {
            get
            {
                return ((data >> 9 & 0x1) == 1);
            }
        }
        #endregion

        #region Private bit
        internal bool Private
        {
            get
            {
                return ((data >> 8 & 0x1) == 1);
            }
        }
        #endregion

        #region Channel mode
        internal uint ModeIndex
        {
            get
            {
                return (data >> 6 & 0x03);
            }
        }

        internal string Mode
        {
            get
            {
                // ModeIndex 0 reaches the default branch.
                switch (ModeIndex)
                {
                    case 0x1:
                        return "Joint Stereo";
                    case 0x2:
                        return "Dual Channel";
                    case 0x3:
                        return "Single Channel";
                    default:
                        return "Stereo";
                }
            }
        }

        internal int Channels
        {
            get
            {
                // Only mode 3 gives one channel; modes 0, 1 and 2 give two.
                return ModeIndex != 0x3 ? 2 : 1;
            }
        }
        #endregion

        #region Mode extension (only Joint Channel mode)
        uint ModeExtIndex
        {
            get
            {
                return (data >> 4  & 0x03);
            }
        }
        #endregion

        #region Copyright
        internal bool Copyrighted
        {
            get
            {
                return ((data >> 3 & 0x1) == 1);
            }
        }
        #endregion

        #region Original
        internal bool Original
        {
            get
            {
                return ((data >> 2 & 0x1) == 1);
            }
        }
        #endregion

        #region Emphasis
        uint EmphasisIndex
        {
            get
            {
                return (data & 0x03);
            }
        }
        #endregion
    }
}
