/*
 * Walks frmSetup panel by panel as a user would, typing into its private text boxes and pressing
 * its buttons through Wizard. Each test then checks the visible panel, the SetupContext in the
 * form's _context field, message box texts, files in a per-test service folder and what sc reports
 * for IntegrationService. xUnit builds a new instance per test, so each test gets its own service
 * folder and SC_STATE_DIR folder, and Dispose disposes the form Show opened. The helpers stack:
 * ShowConnectionPanel starts with Show and passes the configuration panel, and ShowFinishPanel
 * continues past the connection and app setting panels.
 */
using Selnodex.PDV.UpdateApplicationService.Data;
using Selnodex.PDV.UpdateApplicationService.Data.States;
using Selnodex.PDV.UpdateApplicationService.Setup.View;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Selnodex.PDV.UpdateApplicationService.Setup.Tests
{
    public class frmSetupTests : IDisposable
    {
        /// <summary>
        /// Install directory typed into the wizard and target of InstallService; it starts empty,
        /// so the copies there never meet an existing file.
        /// </summary>
        private readonly string _serviceFolder = Wizard.NewFolder();
        private frmSetup _form;

        public frmSetupTests()
        {
            // Each test starts on a machine with no Integration Service installed.
            Environment.SetEnvironmentVariable("SC_STATE_DIR", Wizard.NewFolder());
        }

        public void Dispose()
        {
            _form?.Dispose();
        }

        /// <summary>
        /// Read afresh on each use, so it reflects the form's current context after every press.
        /// </summary>
        private SetupContext Context => _form.Get<SetupContext>("_context");

        private T Control<T>(string name) => _form.Get<T>(name);

        private void Show(bool isOBVOBEX = false)
        {
            _form = new frmSetup();
            // Set after construction but before Show, so code run when the form is shown sees the
            // OBVOBEX mode; Show(true) expects the OBVOBEX header and logon fields.
            Context.IsOBVOBEX = isOBVOBEX;
            _form.Show();
            Application.DoEvents();
        }

        private void ShowConnectionPanel()
        {
            Show();
            // Only the directory is typed; the service name keeps the default the form loads,
            // IntegrationService.
            Control<TextBox>("txtStateConfigurationServiceDirectory").Text = _serviceFolder;
            _form.Press("btnStateConfigurationForward");
            Control<TextBox>("txtStateConnectionStringIP").Text = "127.0.0.1";
            Control<TextBox>("txtStateConnectionStringPassword").Text = Environment.GetEnvironmentVariable("PDV_PASSWORD");
        }

        private void ShowFinishPanel()
        {
            ShowConnectionPanel();
            // Keeps the garage code the connection step reads from the database, 000123, which the
            // finish step later writes as 123.
            _form.Press("btnStateConnectionStringForward");
            _form.Press("btnStateAppSettingForward");
        }

        private string InstallService(string codigoGaragem)
        {
            // Copies each stub deploy file. The copied config is then pointed at the test
            // database, and the given garage code replaces every value="0" attribute; e.g. 777
            // turns value="0" into value="777".
            foreach (var file in Directory.GetFiles(Path.Combine(Wizard.Root, "stubs", "deploy")))
            {
                File.Copy(file, Path.Combine(_serviceFolder, Path.GetFileName(file)));
            }
            var servicePath = Path.Combine(_serviceFolder, "IntegrationService.exe");
            File.WriteAllText(servicePath + ".config", File.ReadAllText(servicePath + ".config")
                                                           .Replace("Data Source=.;Initial Catalog=PDV;Integrated Security=True", Wizard.ConnectionString)
                                                           .Replace("value=\"0\"", "value=\"" + codigoGaragem + "\""));
            // sc needs a space after each option's equals sign; the service is created with
            // automatic start and started at once, so Load finds it installed and running.
            Wizard.Sc("create IntegrationService binPath= \"" + servicePath + "\" start= auto");
            Wizard.Sc("start IntegrationService");
            return servicePath;
        }

        /// <summary>
        /// The finish list read top to bottom; the expected sequences below put the most recent
        /// step first.
        /// </summary>
        private string[] CheckList => Control<ListBox>("lstStateFinishCheck").Items.Cast<string>().ToArray();

        [Fact]
        public void Start_ReadsTheDeployAddressFromTheEmbeddedConfig()
        {
            Show();

            // Read straight after Show with no user action, so the deploy address is set during
            // start-up.
            Assert.Equal("http://localhost:8765/IntegrationService.zip", Context.UriDeploy);
            Assert.Equal("Setup Integration Service", Control<Label>("lblHead").Text);
        }

        [Fact]
        public void Load_ConfiguresANewServiceOrRefusesWhenAnotherMachineIsRegistered()
        {
            Show();
            // With no service installed, the form sets up creation of a new one and opens on the
            // configuration panel.
            Assert.True(Context.IsServiceCreate);
            Assert.True(Control<Panel>("pnlStateBegin").Visible);
            Assert.Equal("IntegrationService", Control<TextBox>("txtStateConfigurationServiceName").Text);

            // Registers another machine name under IntegrationService in AppParametro, then runs a
            // separate SetupContext from SetupStateBegin. The installed service turns
            // IsServiceCreate false, the other machine forbids install, and the connection string
            // comes back from the config InstallService wrote.
            InstallService("777");
            Wizard.Sql("INSERT INTO AppParametro (Id, Nome, Valor) VALUES (1, @nome, @valor)", "@nome", "IntegrationService", "@valor", "OUTRAMAQUINA");
            try
            {
                var context = new SetupContext(new SetupStateBegin());
                context.Request();

                Assert.False(context.IsServiceCreate);
                Assert.False(context.CanInstall);
                Assert.Equal(Wizard.ConnectionString, context.ConnectionString);
            }
            finally
            {
                // Deletes every row so later tests, such as the CheckIfCanInstallService one,
                // start from an empty table.
                Wizard.Sql("DELETE FROM AppParametro");
            }
        }

        [Fact]
        public void Configuration_AsksForEmptyFieldsAndLogsTheWindowsAccountOn()
        {
            Show(true);
            Assert.Equal("Setup Integration Service - OBVOBEX", Control<Label>("lblHead").Text);
            Assert.True(Control<TextBox>("txtStateConfigurationUsername").Visible);

            Control<TextBox>("txtStateConfigurationServiceName").Text = "";
            Control<TextBox>("txtStateConfigurationServiceDirectory").Text = "";
            // Both empty fields are reported in one message box, one line each, joined by
            // Environment.NewLine.
            Assert.Equal(new[] { "O primeiro campo está vazio" + Environment.NewLine + "O segundo campo está vazio" },
                         Wizard.Answering(DialogResult.OK, () => _form.Press("btnStateConfigurationForward")));

            Control<TextBox>("txtStateConfigurationServiceName").Text = "IntegrationService";
            Control<TextBox>("txtStateConfigurationServiceDirectory").Text = _serviceFolder;
            Control<TextBox>("txtStateConfigurationUsername").Text = Environment.GetEnvironmentVariable("SETUP_LOGON_USER");
            Control<TextBox>("txtStateConfigurationDomain").Text = Environment.GetEnvironmentVariable("SETUP_LOGON_DOMAIN");
            // A password other than SETUP_LOGON_PASSWORD must fail the Windows logon check and
            // keep the wizard on pnlStateBegin.
            Control<TextBox>("txtStateConfigurationPassword").Text = "senha errada";
            Assert.Equal(new[] { "Verifique o login, senha e dominio." }, Wizard.Answering(DialogResult.OK, () => _form.Press("btnStateConfigurationForward")));
            Assert.True(Control<Panel>("pnlStateBegin").Visible);

            Control<TextBox>("txtStateConfigurationPassword").Text = Environment.GetEnvironmentVariable("SETUP_LOGON_PASSWORD");
            _form.Press("btnStateConfigurationForward");
            Assert.True(Control<Panel>("pnlStateConnectionString").Visible);
            // Only the right logon moves on, and the typed directory becomes ServiceRootDirectory.
            Assert.Equal(_serviceFolder, Context.ServiceRootDirectory.FullName);
        }

        [Fact]
        public void ConnectionTest_OpensTheDatabaseOrShowsTheLoginError()
        {
            ShowConnectionPanel();
            Assert.True((bool)_form.Call("DatabaseConnectionTest"));

            Control<TextBox>("txtStateConnectionStringPassword").Text = "senha errada";
            var result = true;
            // result starts true so the assertion proves the call returned false; the single
            // message carries the SQL Server login error text.
            var messages = Wizard.Answering(DialogResult.OK, () => result = (bool)_form.Call("DatabaseConnectionTest"));
            Assert.False(result);
            Assert.Contains("Login failed for user 'pdvadmin'", Assert.Single(messages));

            foreach (var field in new[] { "txtStateConnectionStringIP", "txtStateConnectionStringDatabase", "txtStateConnectionStringUser", "txtStateConnectionStringPassword" })
            {
                Control<TextBox>(field).Text = "";
            }
            // With all four connection fields empty, one message box lists them one line per
            // field, giving four lines.
            Assert.Equal(4, Assert.Single(Wizard.Answering(DialogResult.OK, () => _form.Press("btnStateConnectionStringForward")))
                               .Split(new[] { Environment.NewLine }, StringSplitOptions.None).Length);
        }

        [Fact]
        public void ConnectionForward_ReadsTheGarageNumberOrAsksToGoOn()
        {
            ShowConnectionPanel();
            Control<TextBox>("txtStateConnectionStringPassword").Text = "senha errada";
            // Answers No to every box. Other boxes may show first, so only the last text is the
            // prompt, and No keeps the wizard on the connection panel.
            var messages = Wizard.Answering(DialogResult.No, () => _form.Press("btnStateConnectionStringForward"));
            Assert.Equal("A conexão com o banco de dados é inválida, deseja prosseguir mesmo assim?", messages.Last());
            Assert.True(Control<Panel>("pnlStateConnectionString").Visible);

            Control<TextBox>("txtStateConnectionStringPassword").Text = Environment.GetEnvironmentVariable("PDV_PASSWORD");
            _form.Press("btnStateConnectionStringForward");

            Assert.True(Control<Panel>("pnlStateAppSetting").Visible);
            // The garage code read from the database shows as 000123 in the masked box, the state
            // moves to SetupStateAppSetting, and the context's data source is the typed address.
            Assert.Equal("000123", Control<MaskedTextBox>("txtStateAppSettingCodGaragem").Text);
            Assert.IsType<SetupStateAppSetting>(Context.State);
            Assert.Equal("127.0.0.1", new SqlConnectionStringBuilder(Context.ConnectionString).DataSource);
        }

        [Fact]
        public void GarageCode_GoesToTheContextOrStaysWhenEmpty()
        {
            ShowConnectionPanel();
            _form.Press("btnStateConnectionStringForward");

            Control<MaskedTextBox>("txtStateAppSettingCodGaragem").Text = "";
            // An empty code gives exactly one message box and no move.
            Assert.Single(Wizard.Answering(DialogResult.OK, () => _form.Press("btnStateAppSettingForward")));
            Assert.True(Control<Panel>("pnlStateAppSetting").Visible);

            Control<MaskedTextBox>("txtStateAppSettingCodGaragem").Text = "654321";
            _form.Press("btnStateAppSettingForward");
            Assert.Equal(654321, Context.CodigoGaragem);
            Assert.True(Control<Panel>("pnlStateFinish").Visible);
        }

        [Fact]
        public void Concluir_InstallsAndStartsTheNewService()
        {
            ShowFinishPanel();
            _form.Press("btnStateFinishComplete");

            var config = File.ReadAllText(Path.Combine(_serviceFolder, "IntegrationService.exe.config"));
            // The database address sits inside an entity provider connection string, with its
            // quotes written as &quot; in the XML attribute, and the code 000123 is stored as 123.
            Assert.Contains("provider connection string=&quot;Data Source=127.0.0.1;Initial Catalog=PDV;", config);
            Assert.Contains("<add key=\"CodigoGaragem\" value=\"123\" />", config);
            Assert.Contains("RUNNING", Wizard.Sc("query IntegrationService"));
            // The three newest entries, last step first, and the button relabelled Fechar.
            Assert.Equal(new[] { "Instalação concluída.", "Serviço IntegrationService iniciado", "Serviço IntegrationService criado" }, CheckList.Take(3));
            Assert.Equal("Fechar", Control<Button>("btnStateFinishComplete").Text);
        }

        [Fact]
        public void Concluir_ListsTheFailedStepAndGivesTheButtonBack()
        {
            ShowFinishPanel();
            // Port 1 on localhost is given as the deploy address so the download step fails.
            Context.UriDeploy = "http://localhost:1/IntegrationService.zip";
            _form.Press("btnStateFinishComplete");

            Assert.StartsWith("Erro: ", CheckList.First());
            Assert.False(Context.SetupComplete);
            Assert.True(Control<Button>("btnStateFinishComplete").Enabled);
            // 1060 is the Windows error for a service that does not exist, so the failed run
            // leaves no IntegrationService registered.
            Assert.Contains("1060", Wizard.Sc("qc IntegrationService"));
        }

        [Fact]
        public void CheckIfCanInstallService_RefusesOnlyWhenAnotherMachineIsRegistered()
        {
            Show();
            // Sets the connection string on the context and then calls the private check, so each
            // case below changes only the database it reads.
            Func<string, bool> canInstall = connectionString =>
                                            {
                                                Context.ConnectionString = connectionString;
                                                return (bool)_form.Call("CheckIfCanInstallService");
                                            };
            Assert.True(canInstall(Wizard.ConnectionString));

            Wizard.Sql("INSERT INTO AppParametro (Id, Nome, Valor) VALUES (1, @nome, @valor)", "@nome", "IntegrationService", "@valor", "OUTRAMAQUINA");
            try
            {
                Assert.False(canInstall(Wizard.ConnectionString));

                Wizard.Sql("UPDATE AppParametro SET Valor = @valor", "@valor", Environment.MachineName);
                Assert.True(canInstall(Wizard.ConnectionString));

                // An older database, without AppParametro.
                Assert.True(canInstall(new SqlConnectionStringBuilder(Wizard.ConnectionString) { InitialCatalog = "information_schema" }.ConnectionString));
            }
            finally
            {
                Wizard.Sql("DELETE FROM AppParametro");
            }
        }

        [Fact]
        public void Load_UpdatesTheInstalledServiceAndKeepsItsConfig()
        {
            var servicePath = InstallService("777");
            // Overwrites the installed executable so the test can see whether Load replaced it
            // with the deploy stub.
            File.WriteAllText(servicePath, "versão antiga");

            Show();

            // With the service already installed, showing the form goes straight to the finish
            // panel and runs the update. The service is stopped (fifth list entry), the executable
            // matches the stub again, the config keeps garage code 777, and the service runs.
            Assert.True(Control<Panel>("pnlStateFinish").Visible);
            Assert.Equal("Instalação finalizada:", Control<Label>("lblStateFinishDescription").Text);
            Assert.Equal("Serviço IntegrationService parado", CheckList[4]);
            Assert.Equal(File.ReadAllText(Path.Combine(Wizard.Root, "stubs", "deploy", "IntegrationService.exe")), File.ReadAllText(servicePath));
            Assert.Contains("value=\"777\"", File.ReadAllText(servicePath + ".config"));
            Assert.Contains("RUNNING", Wizard.Sc("query IntegrationService"));
        }

        [Theory]
        [InlineData("pnlSetupType", "btnStateBeginCancel")]
        [InlineData("pnlStateBegin", "btnStateConfigurationCancel")]
        [InlineData("pnlStateConnectionString", "btnStateConnectionStringCancel")]
        [InlineData("pnlStateAppSetting", "btnStateAppSettingCancel")]
        [InlineData("pnlStateFinish", "btnStateFinishCancel")]
        public void Cancelar_ClosesTheWizard(string panel, string button)
        {
            Show();
            // Switches from pnlStateBegin to the panel under test so that panel is the one shown
            // before its cancel button is pressed.
            _form.Call("ChangePanel", Control<Panel>("pnlStateBegin"), Control<Panel>(panel));
            _form.Press(button);

            // Closing a form shown with Show disposes it, so the later Dispose meets an already
            // disposed form.
            Assert.True(_form.IsDisposed);
        }
    }
}
