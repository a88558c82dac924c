/*
 * SOAP client for the wsNFe service. ListGnfeControl sends the company, invoice, series and client
 * codes as a wrapped document-literal request in the namespace given in the attributes, and
 * returns the deserialised GNFE_NF_Control. The endpoint URL comes from the application settings
 * at construction. This GNFE_NF_Control is a separate XML-serialisable class with no access key,
 * distinct from the one in ProjetoWeb.business.
 */
#pragma warning disable 1591

namespace ObdeVo.br.com.jallemex.nfe {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="wsNFeSoap", Namespace="http://tempuri.org/")]
    public partial class wsNFe : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public wsNFe() {
            // Changing the settings value affects only clients created afterwards; an existing
            // client keeps its Url unless it is reassigned.
            this.Url = global::ObdeVo.Properties.Settings.Default.ObdeVo_br_com_jallemex_nfe_wsNFe;
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ListGnfeControl", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public GNFE_NF_Control ListGnfeControl(int iCodEmp, int iNf, string sSerieNF, int iFkAdmCli) {
            object[] results = this.Invoke("ListGnfeControl", new object[] {
                        iCodEmp,
                        iNf,
                        sSerieNF,
                        iFkAdmCli});
            // results[0] is the method's single return value; when the response holds no result
            // element it deserialises to null, so callers must expect null.
            return ((GNFE_NF_Control)(results[0]));
        }
    }
    
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class GNFE_NF_Control {
        
        public string cod_acao { get; set; }
        
        public System.DateTime data_process { get; set; }
        
        public string numr_protocolo { get; set; }
        
        public string situacao { get; set; }
        
        public string versao_aplic { get; set; }
    }
}
