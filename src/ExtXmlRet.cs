namespace ObdeVo
{
    /// <summary>
    /// File-name suffixes of the documents returned with their receipt.
    /// </summary>
    public static class ExtXmlRet
    {
        public const string ProcNFe = "-procNFe.xml";
    }
}
