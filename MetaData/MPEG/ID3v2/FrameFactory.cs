/*
 * Turns an ID3v2 frame ID into a frame reader object. One lazily created instance holds a table
 * from three-character v2.2 IDs to four-character IDs. CreateFrame first translates a v2.2 ID
 * through that table, then picks the frame type from the resulting ID and stores that ID on the
 * frame. The constructor is private, so callers go through GetInstance before calling CreateFrame.
 */
using System;
using System.Collections.Generic;

namespace MetaData.MPEG.ID3v2
{
    internal class FrameFactory
    {
        #region Maintenance utilities
        /// <summary>
        /// Lazily created with no locking. Concurrent first calls may each construct an instance.
        /// </summary>
        static private FrameFactory instance;
        /// <summary>
        /// Filled once by the constructor and only read after that. Keys are v2.2 IDs and values
        /// are four-character IDs.
        /// </summary>
        private readonly Dictionary<string, string> v2IDMap = new Dictionary<string, string>();

        private FrameFactory()
        {
            InitV2IDMap();
        }

        private void InitV2IDMap()
        {
            v2IDMap["BUF"] = "RBUF";
            v2IDMap["CNT"] = "PCNT";
            v2IDMap["COM"] = "COMM";
            v2IDMap["CRA"] = "AENC";
            v2IDMap["ETC"] = "ETCO";
            v2IDMap["GEO"] = "GEOB";
            // IPL maps to TIPL, which starts with "T", so CreateFrame builds a TextInformation for
            // it. Only an ID that is literally "IPLS" reaches InvolvedPeopleList.
            v2IDMap["IPL"] = "TIPL";
            v2IDMap["MCI"] = "MCDI";
            v2IDMap["MLL"] = "MLLT";
            v2IDMap["PIC"] = "APIC";
            v2IDMap["POP"] = "POPM";
            v2IDMap["REV"] = "RVRB";
            v2IDMap["SLT"] = "SYLT";
            v2IDMap["STC"] = "SYTC";
            v2IDMap["TAL"] = "TALB";
            v2IDMap["TBP"] = "TBPM";
            v2IDMap["TCM"] = "TCOM";
            v2IDMap["TCO"] = "TCON";
            v2IDMap["TCR"] = "TCOP";
            // TDA, TRD and TYE all map to TDRC, so once mapped, these three v2.2 frames share one
            // ID.
            v2IDMap["TDA"] = "TDRC";
            v2IDMap["TDY"] = "TDLY";
            v2IDMap["TEN"] = "TENC";
            v2IDMap["TFT"] = "TFLT";
            v2IDMap["TKE"] = "TKEY";
            v2IDMap["TLA"] = "TLAN";
            v2IDMap["TLE"] = "TLEN";
            v2IDMap["TMT"] = "TMED";
            v2IDMap["TOA"] = "TOPE";
            v2IDMap["TOF"] = "TOFN";
            v2IDMap["TOL"] = "TOLY";
            v2IDMap["TOR"] = "TDOR";
            v2IDMap["TOT"] = "TOAL";
            v2IDMap["TP1"] = "TPE1";
            v2IDMap["TP2"] = "TPE2";
            v2IDMap["TP3"] = "TPE3";
            v2IDMap["TP4"] = "TPE4";
            v2IDMap["TPA"] = "TPOS";
            v2IDMap["TPB"] = "TPUB";
            v2IDMap["TRC"] = "TSRC";
            v2IDMap["TRD"] = "TDRC";
            v2IDMap["TRK"] = "TRCK";
            v2IDMap["TSS"] = "TSSE";
            v2IDMap["TT1"] = "TIT1";
            v2IDMap["TT2"] = "TIT2";
            v2IDMap["TT3"] = "TIT3";
            v2IDMap["TXT"] = "TEXT";
            v2IDMap["TXX"] = "TXXX";
            v2IDMap["TYE"] = "TDRC";
            v2IDMap["UFI"] = "UFID";
            v2IDMap["ULT"] = "USLT";
            v2IDMap["WAF"] = "WOAF";
            v2IDMap["WAR"] = "WOAR";
            v2IDMap["WAS"] = "WOAS";
            v2IDMap["WCM"] = "WCOM";
            v2IDMap["WCP"] = "WCOP";
            v2IDMap["WPB"] = "WPUB";
            v2IDMap["WXX"] = "WXXX";
        }
        #endregion

        #region Singleton
        /// <summary>
        /// Returns the FrameFactory instance
        /// <para/>
        /// Creates it if it didn't exist already
        /// </summary>
        internal static FrameFactory GetInstance()
        {
            if (instance == null)
            {
                instance = new FrameFactory();
            }

            return instance;
        }
        #endregion

        /// <summary>
        /// Creates an instance of the appropriate
        /// reader according to the frame id
        /// </summary>
        /// <returns>
        /// Frame 
        /// </returns>
        internal Frame CreateFrame(string id)
        {
            // map version 2.2 frame ids
            if (id.Length == 3 && v2IDMap.ContainsKey(id))
            {
                // For example, "TT2" becomes "TIT2" and then a TextInformation. A three-character
                // ID missing from the map stays unchanged: "TZZ" still becomes a text frame, and
                // "ZZZ" becomes an Unknown.
                id = v2IDMap[id];
            }

            Frame frame;
            // Every ID starting with "T" is treated as text, and TXXX gets its own
            // description-aware type.
            if (id.StartsWith("T"))
            {
                // Equals is an ordinal, case-sensitive comparison, so only an upper-case "TXXX"
                // gets the user text type.
                if (id.Equals("TXXX"))
                {
                    //user defined text
                    frame = new Frames.UserTextInformation();
                }
                else
                {
                    //basic text
                    frame = new Frames.TextInformation();
                }
            }

            else
            {
                switch (id)
                {

                    case "COMM":
                    case "USLT":
                        {
                            //localized text
                            frame = new Frames.LocalizedText();
                        }
                        break;

                    case "IPLS":
                        {
                            frame = new Frames.InvolvedPeopleList();
                        }
                        break;

                    // Unrecognised IDs get an Unknown frame rather than null, so every path
                    // assigns frame before the ID is set below.
                    default:
                        {
                            frame = new Frames.Unknown();
                        }
                        break;
                }
            }


            // The frame keeps the translated ID, so a v2.2 frame reports its four-character form.
            frame.ID = id;
            return frame;
        }
    }
}
