namespace ObdeVo
{
    /// <summary>
    /// File-name suffixes of the documents to send.
    /// </summary>
    public static class ExtXml
    {
        public const string Nfe = "-NFe.xml";
    }
}
