namespace ObdeVo
{
    /// <summary>
    /// Folders of the application, read from its settings.
    /// </summary>
    public static class ConfiguracaoApp
    {
        /// <summary>
        /// The folder where documents to send are saved.
        /// </summary>
        public static string vPastaXMLEnvio = Properties.Settings.Default.vPastaXMLEnvio;
    }
}
