using System;
using System.IO;

namespace MetaData
{
    /// <summary>
    /// Chooses the reader from the file extension alone, ignoring case. Unsupported extensions
    /// return null.
    /// </summary>
    public class FileInfoFactory
    {
        private static FileInfoFactory instance;

        #region Instantiation
        private FileInfoFactory()
        {
        }

        private static FileInfoFactory GetInstance()
        {
            if (instance == null)
            {
                instance = new FileInfoFactory();
            }

            return instance;
        }
        #endregion

        private static AudioFileInfo GetInfoInstance(string file)
        {
            AudioFileInfo info;

            // The extension is matched case-insensitively. Files without an extension hit the
            // default case.
            switch (Path.GetExtension(file).ToLower())
            {
                case ".mp2":
                case ".mp3":
                    {
                        // The constructor reads the file at once, so open and parse errors surface
                        // here.
                        info = new MPEG.MPEGFileInfo(file);
                    }
                    break;
                case ".ogg":
                    {
                        info = new Vorbis.OggFileInfo(file);
                    }
                    break;

                default:
                     info = null;
                    break;
            }

            return info;
        }

        /// <summary>
        /// Creates AudioFileInfo object from a given
        /// full path to a file. If the file type is unknown null is returned.
        /// </summary>
        /// <param name="file">Path to the file. The path should be fully qualified.</param>
        /// <returns>An AudioFileInfo with appropriate reader instantiated. null, if
        /// the file type is not supported.</returns>
        public static AudioFileInfo CreateInfo(String file)
        {
            GetInstance();

            return GetInfoInstance(file);
        }
    }
}
