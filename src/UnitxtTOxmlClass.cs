namespace ObdeVo
{
    /// <summary>
    /// Parts of the NF-e access key.
    /// </summary>
    public class UnitxtTOxmlClass
    {
        /// <summary>
        /// The 8-digit numeric code (cNF) of the 4.00 key: always the same for the same invoice
        /// number, and never equal to it.
        /// </summary>
        public int GerarCodigoNumerico(int numeroNF)
        {
            return (int)(((long)numeroNF * 7919 + 13) % 100000000);
        }

        /// <summary>
        /// Modulus-11 check digit of the 43-digit key: weights 2 to 9 from the right, repeating;
        /// a remainder of 0 or 1 gives 0, otherwise 11 minus the remainder.
        /// </summary>
        public int GerarDigito(string chave)
        {
            int soma = 0;
            int peso = 2;
            for (int i = chave.Length - 1; i >= 0; i--)
            {
                soma += (chave[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }
    }
}
