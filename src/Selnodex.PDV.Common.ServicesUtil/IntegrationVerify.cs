using Selnodex.PDV.Data.ADO.Repository;
using System;

namespace Selnodex.PDV.Common.ServicesUtil
{
    /// <summary>
    /// The Integration Service registers itself in AppParametro under its name, with the name of
    /// the machine it runs on as the value.
    /// </summary>
    public class IntegrationVerify
    {
        private const string NomeParametroIntegration = "IntegrationService";

        private readonly AppParametroAdoRepository _appParametroAdoRepository;

        #region Construtores e Destrutores

        public IntegrationVerify(string connectionString)
        {
            _appParametroAdoRepository = new AppParametroAdoRepository(connectionString);
        }

        #endregion

        #region Metodos

        public bool CheckIfIntegrationIsSavedOnDatabase()
        {
            return !string.IsNullOrEmpty(_appParametroAdoRepository.GetValor(NomeParametroIntegration));
        }

        public bool CheckIfIntegrationCanStarts()
        {
            return string.Equals(_appParametroAdoRepository.GetValor(NomeParametroIntegration), Environment.MachineName,
                                 StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
