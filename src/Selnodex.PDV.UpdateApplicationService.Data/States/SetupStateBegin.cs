/*
 * Chooses the wizard's path by asking sc for the Integration Service. Without one, the context is
 * marked for creation and the configuration states follow. With one, its name, folder and the
 * connection string from its config go into the context, CanInstall is decided from AppParametro,
 * and the finish state comes next.
 */
using Selnodex.PDV.Common.ServicesUtil;
using Selnodex.PDV.Data.ADO.Repository;
using System.IO;

namespace Selnodex.PDV.UpdateApplicationService.Data.States
{
    /// <summary>
    /// No Integration Service on this machine: a new one is configured. One installed: it is
    /// updated, when the database lets this machine run it.
    /// </summary>
    public class SetupStateBegin : SetupState
    {
        public override void Handle(SetupContext context)
        {
            var servicePath = ServiceChecker.GetServicePath();

            if (servicePath == null)
            {
                context.IsServiceCreate = true;
                ChangeState(context, new SetupStateConfiguration());
                return;
            }

            context.ServiceName = ServiceChecker.IntegrationServiceName;
            context.ServiceRootDirectory = new FileInfo(servicePath).Directory;
            context.ConnectionString = ServiceChecker.GetConnectionString(servicePath);
            context.AppParametroStructureExists = new AppParametroAdoRepository(context.ConnectionString).CheckIfAppParametroStructureExists();

            var integrationVerify = new IntegrationVerify(context.ConnectionString);
            // The checks short-circuit, so GetValor never queries a missing AppParametro table;
            // with the table present and another machine's name saved, CanInstall is false.
            context.CanInstall = !context.AppParametroStructureExists || !integrationVerify.CheckIfIntegrationIsSavedOnDatabase() ||
                                 integrationVerify.CheckIfIntegrationCanStarts();

            ChangeState(context, new SetupStateFinish());
        }
    }
}
