// Stand-in for the maker's wsNFe web service, which cannot be had here. It listens on 127.0.0.1
// and answers the SOAP call ListGnfeControl with the control row of that company, invoice, series
// and client from the project's database (header -> chave_acesso -> control), or with no result
// when there is none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using ProjetoWeb.business;
using ProjetoWeb.controller;

namespace WsNFeStub
{
    public class Servidor
    {
        private const string Ns = "http://tempuri.org/";
        private readonly HttpListener _listener = new HttpListener();

        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://127.0.0.1:8089/";
            new Servidor().Iniciar(prefixo);
            Console.WriteLine("wsNFe stand-in listening on " + prefixo + "; Enter stops it.");
            Console.ReadLine();
        }

        public void Iniciar(string prefixo)
        {
            _listener.Prefixes.Add(prefixo);
            _listener.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        public void Parar()
        {
            _listener.Close();
        }

        private void Atender()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = _listener.GetContext(); }
                catch (Exception) { return; }

                XmlDocument pedido = new XmlDocument();
                pedido.Load(contexto.Request.InputStream);
                XmlNamespaceManager nsm = new XmlNamespaceManager(pedido.NameTable);
                nsm.AddNamespace("t", Ns);
                XmlNode chamada = pedido.SelectSingleNode("//t:ListGnfeControl", nsm);

                GNFE_NF_Header filtro = new GNFE_NF_Header();
                filtro.cod_empresa = int.Parse(chamada.SelectSingleNode("t:iCodEmp", nsm).InnerText);
                filtro.numr_nf = int.Parse(chamada.SelectSingleNode("t:iNf", nsm).InnerText);
                filtro.numr_serie = chamada.SelectSingleNode("t:sSerieNF", nsm).InnerText;
                filtro.fk_adm_cli = int.Parse(chamada.SelectSingleNode("t:iFkAdmCli", nsm).InnerText);
                List<GNFE_NF_Header> headers = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(filtro);
                List<GNFE_NF_Control> controles = new List<GNFE_NF_Control>();
                if (headers.Count > 0 && !string.IsNullOrEmpty(headers[0].chave_acesso))
                {
                    GNFE_NF_Control filtroControle = new GNFE_NF_Control();
                    filtroControle.chave_acesso = headers[0].chave_acesso;
                    controles = GNFE_NF_ControlFacade.Instance.ListGNFE_NF_Control(filtroControle);
                }

                contexto.Response.ContentType = "text/xml; charset=utf-8";
                using (XmlWriter w = XmlWriter.Create(contexto.Response.OutputStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    w.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
                    w.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
                    w.WriteStartElement("ListGnfeControlResponse", Ns);
                    if (controles.Count > 0)
                    {
                        GNFE_NF_Control c = controles[0];
                        w.WriteStartElement("ListGnfeControlResult", Ns);
                        w.WriteElementString("cod_acao", Ns, c.cod_acao);
                        w.WriteElementString("data_process", Ns, XmlConvert.ToString(c.data_process, XmlDateTimeSerializationMode.Unspecified));
                        w.WriteElementString("numr_protocolo", Ns, c.numr_protocolo);
                        w.WriteElementString("situacao", Ns, c.situacao);
                        w.WriteElementString("versao_aplic", Ns, c.versao_aplic);
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                contexto.Response.Close();
            }
        }
    }
}
