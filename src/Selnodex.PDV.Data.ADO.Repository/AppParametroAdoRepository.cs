using System;
using System.Data.SqlClient;

namespace Selnodex.PDV.Data.ADO.Repository
{
    public class AppParametroAdoRepository : AdoRepository
    {
        private readonly string _databaseName;

        #region Construtores e Destrutores

        public AppParametroAdoRepository(string connectionString) : base(connectionString)
        {
            _databaseName = new SqlConnectionStringBuilder(connectionString).InitialCatalog;
        }

        #endregion

        #region Metodos

        /// <summary>
        /// SQL Server keeps the database's name in TABLE_CATALOG, MariaDB in TABLE_SCHEMA.
        /// </summary>
        public bool CheckIfAppParametroStructureExists()
        {
            var count = ExecuteScalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @tabela AND (TABLE_CATALOG = @banco OR TABLE_SCHEMA = @banco)",
                                      "@tabela", "AppParametro", "@banco", _databaseName);

            return Convert.ToInt32(count) > 0;
        }

        /// <summary>
        /// The value of the parameter with that name, or null when it is not saved.
        /// </summary>
        public string GetValor(string nome)
        {
            return ExecuteScalar("SELECT Valor FROM AppParametro WHERE Nome = @nome", "@nome", nome) as string;
        }

        #endregion
    }
}
