/*
 * Row holder and filter for Dao.Listar, read in item order by GNFE_NF_IcmsFacade. Property names
 * are lower-cased before matching, so mixed-case members such as vBC or CSOSN map to the columns
 * vbc and csosn.
 */
namespace ProjetoWeb.business
{
    /// <summary>ICMS data of an invoice line (table gnfe_nf_icms).</summary>
    public class GNFE_NF_Icms
    {
        public int? cod_empresa { get; set; }
        public int? numr_nf { get; set; }
        public string numr_serie { get; set; }
        /// <summary>
        /// The key members are nullable ints, so 0 is a real filter here, whereas the int and
        /// double members below skip 0.
        /// </summary>
        public int? item { get; set; }
        public int? fk_adm_cli { get; set; }
        public string cst { get; set; }
        public string CSOSN { get; set; }
        /// <summary>
        /// Non-nullable int: filtering on 0 through Dao is impossible, and a NULL column reads as
        /// 0.
        /// </summary>
        public int orig { get; set; }
        public string cest { get; set; }
        public int modBC { get; set; }
        /// <summary>
        /// Doubles read NULL as 0, so a missing amount and a zero amount look the same; a decimal
        /// column is turned into double by Convert.ChangeType.
        /// </summary>
        public double base_icms { get; set; }
        public double vBC { get; set; }
        public double pRedBC { get; set; }
        public double percentual_icms { get; set; }
        public double vlr_icms { get; set; }
        public double vICMSOp { get; set; }
        public double pDif { get; set; }
        public double vICMSDif { get; set; }
        public double vICMSDeson { get; set; }
        public int motDesICMS { get; set; }
        public int modBCST { get; set; }
        public double pMVAST { get; set; }
        public double pRedBCST { get; set; }
        public double vBCST { get; set; }
        public double pICMSST { get; set; }
        public double vICMSST { get; set; }
        public double pBCOp { get; set; }
        /// <summary>
        /// UFST and cest are strings: NULL reads as "" and "" adds no condition.
        /// </summary>
        public string UFST { get; set; }
        public double vBCSTRet { get; set; }
        public double pST { get; set; }
        public double vICMSSubstituto { get; set; }
        public double vICMSSTRet { get; set; }
        public double vBCSTDest { get; set; }
        public double vICMSSTDest { get; set; }
        public double pCredSN { get; set; }
        public double vCredICMSSN { get; set; }
        public double base_fcp_st { get; set; }
        public double perc_fcp_st { get; set; }
        public double vlr_fcp_st { get; set; }
        public double base_fcp_ant_st { get; set; }
        public double perc_fcp_ant_st { get; set; }
        public double vlr_fcp_ant_st { get; set; }
        public double vBCUFDest { get; set; }
        public double pFCPUFDest { get; set; }
        public double pICMSUFDest { get; set; }
        public double pICMSInter { get; set; }
        public double pICMSInterPart { get; set; }
        public double vFCPUFDest { get; set; }
        public double vICMSUFDest { get; set; }
        public double vICMSUFRemet { get; set; }
    }
}
