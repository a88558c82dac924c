/*
 * Partial helpers of GerarXMLEnvioNF that append NF-e XML fragments to a caller's StringBuilder,
 * passed by ref: the delivery-location group <entrega> and the returned-IPI group <impostoDevol>.
 * Free text goes through SecurityElement.Escape, and decimals are written with two places and a
 * dot separator. F2 and D turn nullable numbers into fixed text or decimal, with null read as
 * zero. TemDadosReformaIBSCBS reports whether a single item carries any IBS/CBS data, checking
 * fields in order and stopping at the first one set.
 */
#pragma warning disable CA1416 // Este caminho do código só é válido em: Windows

using System;
using System.Security;
using System.Text;
using System.Windows.Forms;
using ProjetoWeb.business;
using ProjetoWeb.controller;

namespace ObdeVo
{
    public partial class GerarXMLEnvioNF
    {
        /// <summary>
        /// Identificação do Local de Entrega [G]
        /// </summary>
        bool IdentificacaoLocalEntrega_Grupo_G(ref StringBuilder aXML, GNFE_NF_Header itemHeader)
        {
            // Without a delivery street nothing is appended at all, and false tells the caller the
            // group was skipped.
            if (string.IsNullOrEmpty(itemHeader.logradouro_entrega))
            {
                return false;
            }
            aXML.Append("<entrega>");
            // CNPJ takes precedence over CPF; when both are null or empty the group is written
            // with no document tag.
            if (itemHeader.cnpj_entrega != null && !itemHeader.cnpj_entrega.Equals(string.Empty))
            {
                aXML.Append("<CNPJ>" + itemHeader.cnpj_entrega + "</CNPJ>");            
            }
            else if (itemHeader.cpf_entrega != null && !itemHeader.cpf_entrega.Equals(string.Empty))
            {
                aXML.Append("<CPF>" + itemHeader.cpf_entrega + "</CPF>");
            }
            // Only capital Ú is turned into U before escaping; other accented letters pass
            // through. nome_razao_entrega must not be null, or Replace throws.
            aXML.Append("<xNome>" + SecurityElement.Escape(itemHeader.nome_razao_entrega.Replace("Ú", "U")) + "</xNome>");
            aXML.Append("<xLgr>" + SecurityElement.Escape(itemHeader.logradouro_entrega) + "</xLgr>");
            aXML.Append("<nro>" + SecurityElement.Escape(itemHeader.numero_entrega) + "</nro>");
            
            // Optional tags (xCpl, fone, email) are left out entirely when empty rather than
            // written blank.
            if (!string.IsNullOrEmpty(itemHeader.complemento_entrega))
            {
                aXML.Append("<xCpl>" + SecurityElement.Escape(itemHeader.complemento_entrega) + "</xCpl>");
            }
            aXML.Append("<xBairro>" + SecurityElement.Escape(itemHeader.bairro_entrega) + "</xBairro>");
            // cMun, UF, CEP and cPais are written as stored, without escaping.
            aXML.Append("<cMun>" + itemHeader.ibge_municipio_entrega + "</cMun>");
            aXML.Append("<xMun>" + SecurityElement.Escape(itemHeader.nome_cida_entrega) + "</xMun>");
            // A city named EXTERIOR, in any letter case, marks a foreign address: UF is written as
            // EX and the IE block below is skipped. nome_cida_entrega must not be null.
            if (itemHeader.nome_cida_entrega.ToUpper() != "EXTERIOR")
            {
                aXML.Append("<UF>" + itemHeader.uf_entrega + "</UF>");
            }
            else {
                aXML.Append("<UF>EX</UF>");
            }


            aXML.Append("<CEP>" + itemHeader.cep_entrega + "</CEP>");
            aXML.Append("<cPais>" + itemHeader.cod_pais_entrega + "</cPais>");
            aXML.Append("<xPais>" + SecurityElement.Escape(itemHeader.nome_pais_entrega) + "</xPais>");

            if (!string.IsNullOrEmpty(itemHeader.telefone_entrega))
            {
                aXML.Append("<fone>" + (itemHeader.telefone_entrega.ToString() != string.Empty ? itemHeader.telefone_entrega : ".") + "</fone>");
            }

            if (!string.IsNullOrEmpty(itemHeader.email_entrega))
            {
                aXML.Append("<email>" + SecurityElement.Escape(itemHeader.email_entrega) + "</email>");
            }

            if (itemHeader.nome_cida_entrega.ToUpper() != "EXTERIOR")
            {
                if (itemHeader.indIEDest == "1" || itemHeader.indIEDest == "9")
                {
                    // IE is written only for indIEDest "1" or "9" with a delivery CNPJ and a
                    // delivery IE.
                    if (itemHeader.inscr_est_entrega.ToString() != string.Empty && itemHeader.cnpj_entrega != null && !itemHeader.cnpj_entrega.Equals(string.Empty))
                    {
                        aXML.Append("<IE>" + (itemHeader.inscr_est_entrega.ToString() != string.Empty ? itemHeader.inscr_est_entrega.ToString() : "ISENTO") + "</IE>");
                    }
                }
            }
            // The group is closed here whatever optional tags were written, so the return value
            // only signals whether the street was present.
            aXML.Append("</entrega>");

            return true;
        }

        /// <summary>
        /// Grupo de informação de impostos devolvidos
        /// </summary>
        void ImpostoDevolvido(ref StringBuilder aXML, GNFE_NF_Ipi itemIpi)
        {
            // The group is written only when vlr_ipi_devolvido is above zero; null or zero leaves
            // aXML untouched.
            if (itemIpi.vlr_ipi_devolvido != null)
            {
                if (itemIpi.vlr_ipi_devolvido > 0 && itemIpi.vlr_ipi_devolvido != null)
                {
                    aXML.Append("<impostoDevol>");
                    // The value goes through ToString and double.Parse in the current culture;
                    // formatting with 0.00 and replacing commas then forces a dot, so 12,5 under a
                    // comma culture becomes 12.50.
                    aXML.Append("<pDevol>" + double.Parse(itemIpi.perc_ipi_devolvido.ToString()).ToString("0.00").Replace(",", ".") + "</pDevol>");
                    aXML.Append("<IPI>");
                    aXML.Append("<vIPIDevol>" + double.Parse(itemIpi.vlr_ipi_devolvido.ToString()).ToString("0.00").Replace(",", ".") + "</vIPIDevol>");
                    aXML.Append("</IPI>");
                    aXML.Append("</impostoDevol>");
                }
            }
        }

        private static string NFeNamespace = "http://www.portalfiscal.inf.br/nfe";

        // ================= Helpers =================
        private string F2(double? v) => (v ?? 0).ToString("0.00").Replace(",", ".");
        private string F2(decimal v) => v.ToString("0.00").Replace(",", ".");
        /// <summary>
        /// Null becomes 0 before the conversion to decimal.
        /// </summary>
        private decimal D(double? v) => Convert.ToDecimal(v ?? 0);

        // ===== Detecta se a NF possui qualquer dado de reforma tributária (IBS/CBS) =====
        private bool TemDadosReformaIBSCBS(ProjetoWeb.business.NotaFiscalItem it)
        {
            // A null item has no reform data.
            if (it == null) return false;
            // Text fields count when they hold any non-blank character.
            if (!string.IsNullOrWhiteSpace(it.tipo_tributacao_ibscbs)) return true;
            if (!string.IsNullOrWhiteSpace(it.cst_ibscbs)) return true;   // CST
            if (!string.IsNullOrWhiteSpace(it.cclasstrib_ibscbs)) return true;   // cClassTrib
            // indDoacao counts only as the exact string 1.
            if (string.Equals(it.ind_doacao_ibscbs, "1")) return true;   // indDoacao
            // Numeric fields count only when above zero; null is read as 0, so zero and negative
            // values never mark the item. Example: every field empty except perc_cbs at 0.9 passes
            // all earlier checks and returns true in the CBS block.
            if ((it.base_ibscbs ?? 0) > 0) return true;   // vBC IBS/CBS
            if ((it.vlr_total_ibs ?? 0) > 0) return true;   // vTotIBS
            if ((it.vlr_total_cbs ?? 0) > 0) return true;   // vTotCBS

            // Estadual
            if ((it.perc_ibs_uf ?? 0) > 0) return true;
            if ((it.vlr_ibs_uf ?? 0) > 0) return true;
            if ((it.perc_diferimento_uf ?? 0) > 0) return true;
            if ((it.vlr_diferimento_uf ?? 0) > 0) return true;
            if ((it.vlr_devolvido_uf ?? 0) > 0) return true;
            if ((it.perc_reducao_uf ?? 0) > 0) return true;
            if ((it.perc_efetivo_uf ?? 0) > 0) return true;

            // Municipal
            if ((it.perc_ibs_munic ?? 0) > 0) return true;
            if ((it.vlr_ibs_munic ?? 0) > 0) return true;
            if ((it.perc_diferimento_munic ?? 0) > 0) return true;
            if ((it.vlr_diferimento_munic ?? 0) > 0) return true;
            if ((it.vlr_devolvido_munic ?? 0) > 0) return true;
            if ((it.perc_reducao_munic ?? 0) > 0) return true;
            if ((it.perc_efetivo_munic ?? 0) > 0) return true;

            // CBS
            if ((it.perc_cbs ?? 0) > 0) return true;
            if ((it.vlr_cbs ?? 0) > 0) return true;
            if ((it.perc_diferimento_cbs ?? 0) > 0) return true;
            if ((it.vlr_diferimento_cbs ?? 0) > 0) return true;
            if ((it.vlr_devolvido_cbs ?? 0) > 0) return true;
            if ((it.perc_reducao_cbs ?? 0) > 0) return true;
            if ((it.perc_efetivo_cbs ?? 0) > 0) return true;

            // Reached only when no field checked above is set.
            return false;
        }
    }
}
