/*
 * Carries out the install or update that the earlier states prepared, logging each step to the
 * checklist. A new service is extracted from the package at UriDeploy, its config gets the
 * context's connection string and garage code, and it is created and started through sc. An
 * installed one is stopped, overwritten except for its existing .exe.config files, and started
 * again. Handle turns any exception into an error line and sets SetupComplete only when every step
 * got through.
 */
using Selnodex.PDV.Common.ServicesUtil;
using System;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Selnodex.PDV.UpdateApplicationService.Data.States
{
    /// <summary>
    /// Installs a new Integration Service, or updates the installed one. A step that fails puts
    /// its message in the checklist and ends the run.
    /// </summary>
    public class SetupStateFinish : SetupState
    {
        public override void Handle(SetupContext context)
        {
            try
            {
                if (context.IsServiceCreate)
                {
                    CreateService(context);
                }
                else
                {
                    UpdateService(context);
                }

                context.SetupComplete = true;
                Log("Instalação concluída.");
            }
            catch (Exception ex)
            {
                Log("Erro: " + ex.Message);
            }

            // Raised after both outcomes, so the form always learns that the run is over.
            Complete();
        }

        #region Metodos

        private void CreateService(SetupContext context)
        {
            // The package's own config is extracted too, since WriteConfig edits it in place next.
            var servicePath = ExtractPackage(context, false);

            WriteConfig(servicePath + ".config", context);
            Log("Conexão e código da garagem gravados em " + servicePath + ".config");

            // sc needs the space after binPath= and start=; the path is quoted so that a path with
            // spaces stays a single value.
            RunSc(string.Format("create {0} binPath= \"{1}\" start= auto", context.ServiceName, servicePath), "Serviço " + context.ServiceName + " criado");
            RunSc("start " + context.ServiceName, "Serviço " + context.ServiceName + " iniciado");
        }

        /// <summary>
        /// A service that is already stopped (1062) is updated all the same.
        /// </summary>
        private void UpdateService(SetupContext context)
        {
            // sc stop on a stopped service fails with 1062 in its output; that is accepted, so the
            // update goes on.
            RunSc("stop " + context.ServiceName, "Serviço " + context.ServiceName + " parado", "1062");

            // Existing configs are kept, so the installed connection string and garage code
            // survive.
            ExtractPackage(context, true);

            RunSc("start " + context.ServiceName, "Serviço " + context.ServiceName + " iniciado");
        }

        /// <summary>
        /// Downloads the package from UriDeploy and extracts it into the service's folder,
        /// keeping an installed .exe.config when asked. Returns the path of the package's .exe.
        /// </summary>
        private string ExtractPackage(SetupContext context, bool keepConfig)
        {
            // GetTempFileName creates an empty file that DownloadFile overwrites; finally removes
            // it whether the extraction succeeds or throws.
            var packageFile = Path.GetTempFileName();

            try
            {
                using (var webClient = new WebClient())
                {
                    webClient.DownloadFile(context.UriDeploy, packageFile);
                }
                Log("Download concluído: " + context.UriDeploy);

                using (var package = ZipFile.OpenRead(packageFile))
                {
                    // Entries with an empty Name are folders and are skipped; the files inside
                    // them create their folders below.
                    foreach (var entry in package.Entries.Where(e => e.Name.Length > 0))
                    {
                        var path = Path.Combine(context.ServiceRootDirectory.FullName, entry.FullName);
                        if (keepConfig && path.EndsWith(".exe.config", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                        {
                            continue;
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        entry.ExtractToFile(path, true);
                    }
                    Log((keepConfig ? "Arquivos atualizados, configuração mantida, em " : "Arquivos extraídos em ") + context.ServiceRootDirectory.FullName);

                    // The first .exe in the zip's entry order: for entries bin/, Service.exe and
                    // Service.exe.config this is the root plus Service.exe. With none, First
                    // throws and Handle logs the error.
                    return Path.Combine(context.ServiceRootDirectory.FullName,
                                        package.Entries.First(e => e.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).FullName);
                }
            }
            finally
            {
                File.Delete(packageFile);
            }
        }

        /// <summary>
        /// The connection string becomes the provider connection string of PDVEntities, and the
        /// garage code the appSettings entry CodigoGaragem.
        /// </summary>
        private static void WriteConfig(string configPath, SetupContext context)
        {
            var config = XDocument.Load(configPath);

            var pdvEntities = ServiceChecker.GetPDVEntities(config);
            var builder = new DbConnectionStringBuilder { ConnectionString = pdvEntities.Attribute("connectionString").Value };
            // Replaced as a whole value: the builder quotes the inner string, which holds
            // semicolons, when it rebuilds connectionString.
            builder["provider connection string"] = context.ConnectionString;
            pdvEntities.SetAttributeValue("connectionString", builder.ConnectionString);
            pdvEntities.SetAttributeValue("providerName", "System.Data.EntityClient");

            // First throws when the config has no CodigoGaragem key, which fails the install; the
            // int is written in its text form.
            config.Root.Element("appSettings").Elements("add").First(e => (string)e.Attribute("key") == "CodigoGaragem")
                  .SetAttributeValue("value", context.CodigoGaragem);

            config.Save(configPath);
        }

        private void RunSc(string arguments, string logExecucao, params string[] acceptedErrors)
        {
            string output;
            // With no accepted errors, Any is false, so any nonzero exit throws with sc's output
            // as the message; an accepted error still logs success.
            if (ServiceChecker.Sc(arguments, out output) != 0 && !acceptedErrors.Any(output.Contains))
            {
                throw new InvalidOperationException(output.Trim());
            }

            Log(logExecucao);
        }

        #endregion
    }
}
