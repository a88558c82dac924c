using System.Collections.Generic;

namespace ObdeVo
{
    /// <summary>
    /// Which element carries the Id to sign, for each document that this library signs.
    /// </summary>
    public static class SchemaXML
    {
        /// <summary>
        /// Root element of the document -> element whose Id the signature refers to.
        /// </summary>
        public static Dictionary<string, string> TagAssinatura = new Dictionary<string, string>();

        public static void CriarListaIDXML()
        {
            TagAssinatura.Clear();
            TagAssinatura.Add("NFe", "infNFe");
        }
    }
}
