namespace MetaData.MPEG.ID3v2
{
    /// <summary>
    /// Implements Id3v2 footer header
    /// </summary>
    internal class Footer : Header
    {

    }
}
