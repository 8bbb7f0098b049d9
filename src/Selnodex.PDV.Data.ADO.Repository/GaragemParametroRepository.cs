/*
 * Reads the garage number straight through ADO into a GaragemParametro.
 */
using Selnodex.PDV.Data.Entity;

namespace Selnodex.PDV.Data.ADO.Repository
{
    public class GaragemParametroRepository : AdoRepository
    {
        #region Construtores e Destrutores

        public GaragemParametroRepository(string connectionString) : base(connectionString)
        {
        }

        #endregion

        #region Metodos

        public GaragemParametro Get()
        {
            // ORDER BY Id takes the Numero of the lowest Id; no row, or a NULL Numero, leaves
            // Numero null.
            var numero = ExecuteScalar("SELECT Numero FROM GaragemParametro ORDER BY Id");

            return new GaragemParametro { Numero = numero as string };
        }

        #endregion
    }
}
