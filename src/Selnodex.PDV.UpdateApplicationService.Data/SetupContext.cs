using Selnodex.PDV.UpdateApplicationService.Data.States;
using System.Configuration;
using System.IO;

namespace Selnodex.PDV.UpdateApplicationService.Data
{
    /// <summary>
    /// What the wizard knows of the setup so far, and the state whose step runs next.
    /// </summary>
    public class SetupContext
    {
        #region Construtores e Destrutores

        public SetupContext(SetupState state)
        {
            State = state;

            // The OBVOBEX setting comes from the appSettings of Setup.exe.config; false when absent.
            bool isOBVOBEX;
            IsOBVOBEX = bool.TryParse(ConfigurationManager.AppSettings["OBVOBEX"], out isOBVOBEX) && isOBVOBEX;
        }

        #endregion

        #region Propriedades

        public SetupState State { get; set; }

        public string UriDeploy { get; set; }

        public bool IsServiceCreate { get; set; }

        public bool IsOBVOBEX { get; set; }

        public string ServiceName { get; set; }

        public DirectoryInfo ServiceRootDirectory { get; set; }

        public string ConnectionString { get; set; }

        public int CodigoGaragem { get; set; }

        public bool SetupComplete { get; set; }

        public bool CanInstall { get; set; }

        public bool AppParametroStructureExists { get; set; }

        #endregion

        #region Metodos

        /// <summary>
        /// The current state does its step and makes the next one current.
        /// </summary>
        public void Request()
        {
            State.Handle(this);
        }

        #endregion
    }
}
