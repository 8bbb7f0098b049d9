using System.Data.SqlClient;

namespace Selnodex.PDV.Data.ADO.Repository
{
    public abstract class AdoRepository
    {
        private readonly string _connectionString;

        #region Construtores e Destrutores

        protected AdoRepository(string connectionString)
        {
            _connectionString = connectionString;
        }

        #endregion

        #region Metodos

        /// <summary>
        /// Runs the query on a connection of its own and returns the first column of the first
        /// row, or null when there is no row. The parameters are given as name and value pairs.
        /// </summary>
        protected object ExecuteScalar(string sql, params object[] parameters)
        {
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                for (var i = 0; i < parameters.Length; i += 2)
                {
                    command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
                }

                connection.Open();
                return command.ExecuteScalar();
            }
        }

        #endregion
    }
}
