using System.Data.SqlClient;

namespace Selnodex.PDV.UpdateApplicationService.Data.States
{
    /// <summary>
    /// The IP, database, user and password that the form has set become the context's
    /// connection string, built as the form builds it.
    /// </summary>
    public class SetupStateConnectionString : SetupState
    {
        public override void Handle(SetupContext context)
        {
            var builder = new SqlConnectionStringBuilder
                          {
                              Password = Password,
                              PersistSecurityInfo = true,
                              UserID = User,
                              InitialCatalog = DatabaseName,
                              DataSource = IP
                          };
            context.ConnectionString = builder.ConnectionString;

            ChangeState(context, new SetupStateAppSetting());
        }
    }
}
