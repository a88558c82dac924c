using System.Windows.Forms;

using System.Data.OleDb;
using ProjetoWeb.business;

namespace ObdeVo
{
    public partial class GerarXMLEnvioNF
    {
        //--- Gerar os arquivos NF-e validados (com o protocolo) para envio para a SEFAZ --------------
        //Esta função so pode ser usada para processamento assincrono (procedimento onde o arquivo é gravado na pasta
        //-EnvNF da Tellavia para ser enviado para a SEFAZ e em seguida o DorbeLor7 deve ficar no aguardo pelo reposta do
        //processo
        public string GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(string sCaminhoGravarXML, string sArqEnvioValidado, string sXmlRecibo, string sChaveAcesso,
                                                                       int iCodEmp, int iNf, string sSerie, int iFkAdmCli)
        {
            string sNomeArqEnvio;

            // Building the receipt, creating the distribution file and reading it back all run
            // inside this block, so a failure in any step ends the same way.
            try
            {
                //Criar o XML de distribuição e gravar para o cliente
                // The receipt passed in is used; without one it is built from the web service.
                sNomeArqEnvio = CriarXmlDistribuicao_3_1(RetornarStringXML(sArqEnvioValidado), string.IsNullOrEmpty(sXmlRecibo) ? ReciboXMLNFE(sArqEnvioValidado, sChaveAcesso, iCodEmp, iNf, sSerie, iFkAdmCli) : sXmlRecibo, sCaminhoGravarXML, sChaveAcesso);

                // Reads back the file written above, so the caller gets the content as saved
                // rather than the name.
                return RetornarStringXML(sNomeArqEnvio);
            }
            catch
            {
                // Any failure returns null with no exception detail kept; callers must treat null
                // as failure.
                return null;
            }
        }

    }
}
