namespace ValriDex
{
    static class ITunesHelperFactory
    {
        /// <summary>
        /// The library XML file when it has been parsed, else the iTunes application itself.
        /// </summary>
        public static IiTunesHelper GetHelper()
        {
            if (iTunesXmlReader.INSTANCE.ItunesXmlExists())
            {
                return iTunesXmlReader.INSTANCE;
            }
            return new iTunesHelper();
        }
    }
}
