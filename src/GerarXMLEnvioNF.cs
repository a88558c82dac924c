#pragma warning disable 1591
using ProjetoWeb.controller;
using System.Xml;
using ProjetoWeb.business;
using System.Windows.Forms;

namespace ObdeVo
{  
    public partial class GerarXMLEnvioNF
    {
        
        //Declaração dos componetes recebidos pela a classe
        private XmlDocument xmldoc;
        /// <summary>
        /// Shared by the partial class's other parts; the node being built within xmldoc.
        /// </summary>
        private XmlNode xmlnode;
        /// <summary>
        /// File path for the generated XML.
        /// </summary>
        private string _xmlpath;
    }
}
