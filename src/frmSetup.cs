/*
 * Runs a panel-by-panel setup wizard that creates or updates a Windows service, keeping every
 * choice in one SetupContext that starts in SetupStateBegin. On load the form calls Request once.
 * After that, an update that is allowed goes straight to the finish panel, one that is not allowed
 * exits, and any other case opens the service name and folder panel. Each Forward handler
 * validates its panel, copies field values into the context or its current State, calls Request
 * and then swaps panels with ChangePanel. Progress lines come back through OnSetupStateFinish into
 * a shared list on the finish panel, and OnSetupStateFinishComplete turns the finish button into a
 * close button.
 */
using Selnodex.PDV.Common.ServicesUtil;
using Selnodex.PDV.Data;
using Selnodex.PDV.Data.ADO.Repository;
using Selnodex.PDV.Data.Entity;
using Selnodex.PDV.UpdateApplicationService.Data;
using Selnodex.PDV.UpdateApplicationService.Data.States;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;

namespace Selnodex.PDV.UpdateApplicationService.Setup.View
{
    public partial class frmSetup : Form
    {
        /// <summary>
        /// Every handler reads and writes this one object. Event subscriptions attach to whichever
        /// State it holds at the moment of subscribing.
        /// </summary>
        private SetupContext _context = new SetupContext(new SetupStateBegin());

        #region Construtores e Destrutores

        public frmSetup()
        {
            // If the embedded config or its uriSource key is missing, the exception escapes here
            // and the form is never built.
            var uriDeploy = GetUriSource();

            InitializeComponent();

            _context.UriDeploy = uriDeploy;
        }           

        /// <summary>
        /// Reads uriSource from the App.config embedded in this assembly, not from a config file on
        /// disk.
        /// </summary>
        public string GetUriSource()
        {
            Stream configFile = Assembly.GetExecutingAssembly()
                                        .GetManifestResourceStream("Selnodex.PDV.UpdateApplicationService.Setup.App.config");
            var config = new System.Configuration.ConfigXmlDocument();
            config.Load(configFile);

            // The XPath matches an add element with key uriSource under appSettings.
            // SelectSingleNode returns null when there is none, and the chained Attributes access
            // then throws.
            return config.SelectSingleNode("//appSettings//add[@key='uriSource']").Attributes["value"].Value;
        }

        #endregion

        #region Eventos

        private void frmSetup_Paint(object sender, PaintEventArgs e)
        {
            // Draws a one-pixel blue border around the client area on every repaint.
            ControlPaint.DrawBorder(e.Graphics, DisplayRectangle,
                        Color.Blue, ButtonBorderStyle.Solid);
        }

        private void btnStateBeginForward_Click(object sender, EventArgs e)
        {
            // One of the two radio buttons must be chosen, and IsServiceCreate becomes true only
            // for the create option.
            if (!rdoStateBeginCreateService.Checked && !rdoStateBeginUpdateService.Checked)
            {
                MessageBox.Show("Selecione uma opção de configuração", "Selnodex");
                return;
            }

            _context.IsServiceCreate = rdoStateBeginCreateService.Checked;
            
            // Subscribing before Request lets the current state's progress lines reach the finish
            // checklist.
            _context.State.OnSetupStateFinish += AtualizaCheckList;

            _context.Request();
            ChangePanel(pnlSetupType, pnlStateBegin);
        }

        private void btnStateBeginCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// This runs on every visibility change, hiding as well as showing, and resets the name and
        /// folder to their defaults each time. The Windows credential fields appear only when
        /// IsOBVOBEX is set.
        /// </summary>
        private void pnlStateBegin_VisibleChanged(object sender, EventArgs e)
        {
            lblStateConfigurationUsername.Visible = _context.IsOBVOBEX;
            txtStateConfigurationUsername.Visible = _context.IsOBVOBEX;

            lblStateConfigurationPassword.Visible = _context.IsOBVOBEX;
            txtStateConfigurationPassword.Visible = _context.IsOBVOBEX;

            lblStateConfigurationDomain.Visible = _context.IsOBVOBEX;
            txtStateConfigurationDomain.Visible = _context.IsOBVOBEX;

            lblStateConfigurationDescription.Text = "Insira o nome para a configuração do Windows Service:";
            lblStateConfigurationFileDirectory.Text = "Clique no botão com reticências (...) para selecionar o diretório onde o Integration Service será instalado:";
            
            txtStateConfigurationServiceName.Text = "IntegrationService";
            txtStateConfigurationServiceDirectory.Text = @"c:\Selnodex";
        }

        private void btnStateConfigurationChooseDirectory_Click(object sender, EventArgs e)
        {
            // Rooting the dialog at My Computer lets any drive be picked. The text box changes
            // only when the user confirms with OK.
            fbdServiceDirectory.RootFolder = Environment.SpecialFolder.MyComputer;
            if (fbdServiceDirectory.ShowDialog(this) == DialogResult.OK)
            {
                txtStateConfigurationServiceDirectory.Text = fbdServiceDirectory.SelectedPath;
            }
        }

        private void btnStateConfigurationForward_Click(object sender, EventArgs e)
        {
            try
            {
                string msgError = string.Empty;

                if (StateConfigurationValidateFields(out msgError))
                {
                    // Impersonation uses the three credential fields, which are only visible for
                    // OBVOBEX. A failed login stops here with nothing copied into the context.
                    if (_context.IsOBVOBEX)
                    {
                        if (!ImpersonationUtil.Impersonate(txtStateConfigurationUsername.Text, txtStateConfigurationPassword.Text,
                                                           txtStateConfigurationDomain.Text))
                        {
                            MessageBox.Show("Verifique o login, senha e dominio.");
                            return;
                        }
                    }

                    // These values must be read before ChangePanel hides pnlStateBegin, because
                    // its VisibleChanged handler resets both text boxes to their defaults.
                    _context.ServiceName = txtStateConfigurationServiceName.Text;
                    _context.ServiceRootDirectory = new DirectoryInfo(txtStateConfigurationServiceDirectory.Text);

                    // Only the create path calls Request here and moves to the connection panel.
                    // The update path goes straight to the finish panel, where the Concluir click
                    // issues the next Request.
                    if (_context.IsServiceCreate)
                    {
                        _context.Request();
                        SetIp();

                        ChangePanel(pnlStateBegin, pnlStateConnectionString);
                    }
                    else
                    {
                        ChangePanel(pnlStateBegin, pnlStateFinish);
                    }
                }
                else
                {
                    MessageBox.Show(msgError, "Selnodex");
                }
            }
            catch (Exception ex)
            {
                // Any exception in this step ends the whole application, whereas the other Forward
                // handlers leave the form open.
                MessageBox.Show(ex.Message, "Selnodex");
                Application.Exit();
            }
        }

        private void btnStateConfigurationCancel_Click(object sender, EventArgs e)
        {
            CloseSetup();
        }

        /// <summary>
        /// Pre-fills the server field. A value the state already holds is shown locked; otherwise a
        /// local IPv4 address is proposed and stays editable.
        /// </summary>
        private void SetIp()
        {
            if (!string.IsNullOrEmpty(_context.State.IP))
            {
                txtStateConnectionStringIP.Text = _context.State.IP;
                txtStateConnectionStringIP.ReadOnly = true;
                return;
            }

            var host = Dns.GetHostEntry(Dns.GetHostName());

            foreach (var ip in host.AddressList)
            {

                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    txtStateConnectionStringIP.Text = ip.ToString();
                }
            }
        }

        private void btnStateConnectionStringConnectionTest_Click(object sender, EventArgs e)
        {
            // A test that throws shows the exception dialog from DatabaseConnectionTest first and
            // then this message.
            if(DatabaseConnectionTest())
            {
                MessageBox.Show("A conexão é válida!", "Selnodex");
            }
            else
            {
                MessageBox.Show("Insira uma conxão válida!", "Selnodex");
            }
        }

        /// <summary>
        /// Opens a connection built from the four connection fields and closes it at once,
        /// returning true only when Open leaves it in the Open state. Exceptions are shown with
        /// their stack trace and turned into false, so callers never receive them.
        /// </summary>
        private bool DatabaseConnectionTest()
        {
            // Building the connection also overwrites _context.ConnectionString, even when the
            // test then fails.
            SqlConnection conn = CreateSqlConnection();

            try
            {
                conn.Open();

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + Environment.NewLine + ex.StackTrace, "Selnodex");
                return false;
            }
        }

        private SqlConnection CreateSqlConnection()
        {
            // Uses SQL login credentials from the user and password fields, with the IP field as
            // the data source and the database field as the catalog.
            var builder = new SqlConnectionStringBuilder
                          {
                              Password = txtStateConnectionStringPassword.Text,
                              PersistSecurityInfo = true,
                              UserID = txtStateConnectionStringUser.Text,
                              InitialCatalog = txtStateConnectionStringDatabase.Text,
                              DataSource = txtStateConnectionStringIP.Text
                          };
            string connString = builder.ConnectionString;

            SqlConnection sqlConn = new SqlConnection(connString);
            // The generated string is stored in the context as a side effect, and later repository
            // calls read it from there.
            _context.ConnectionString = sqlConn.ConnectionString;

            return sqlConn;
        }

        private void btnSetupStateConnectionStringForward_Click(object sender, EventArgs e)
        {
            try
            {
                string msgError = string.Empty;

                // Fields are validated before the database is contacted at all.
                if (StateConnectionStringValidateFields(out msgError))
                {
                    bool connIsValid = true;

                    // With a working connection, the garage number is read from the database and
                    // pre-filled in the next panel's code field. With a failed one the user may
                    // still continue, and that field keeps whatever it held.
                    if (DatabaseConnectionTest())
                    {
                        var parametroAdoRepository = new GaragemParametroRepository(_context.ConnectionString);
                        GaragemParametro garagemParametro = parametroAdoRepository.Get();

                        txtStateAppSettingCodGaragem.Text = garagemParametro.Numero;
                    }
                    else
                    {
                        if (MessageBox.Show("A conexão com o banco de dados é inválida, deseja prosseguir mesmo assim?", "Selnodex",
                                            MessageBoxButtons.YesNo) == DialogResult.No)
                        {
                            connIsValid = false;
                        }
                    }

                    if (connIsValid)
                    {
                        
                        // The connection values go onto the current State object, not the context,
                        // and are set before Request runs.
                        _context.State.IP = txtStateConnectionStringIP.Text;
                        _context.State.DatabaseName = txtStateConnectionStringDatabase.Text;
                        _context.State.User = txtStateConnectionStringUser.Text;
                        _context.State.Password = txtStateConnectionStringPassword.Text;

                        _context.Request();
                        ChangePanel(pnlStateConnectionString, pnlStateAppSetting);
                    }
                }
                else
                {
                    MessageBox.Show(msgError, "Selnodex");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Selnodex");
            }
        }

        private void btnSetupStateConnectionStringCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnStateAppSettingForward_Click(object sender, EventArgs e)
        {
            try
            {
                // int.Parse throws on empty or non-numeric text such as 12a, and the catch shows
                // the message while the panel stays open. Leading zeros parse, so 0042 becomes 42.
                _context.CodigoGaragem = int.Parse(txtStateAppSettingCodGaragem.Text);

                _context.Request();
                ChangePanel(pnlStateAppSetting, pnlStateFinish);



            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Selnodex");
            }
        }

        private void btnStateAppSettingCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnStateFinishComplete_Click(object sender, EventArgs e)
        {
            // The button text works as a mode switch. While it reads Concluir and setup is not
            // complete, a click runs the install. Once CompleteStateFinish sets it to Fechar, or
            // once SetupComplete is true, a click closes the form.
            if ((btnStateFinishComplete.Text.Equals("Concluir")) && !_context.SetupComplete)
            {
                // Updates skip the database check. A create goes ahead only when
                // CheckIfCanInstallService allows it; otherwise the shared message is shown and
                // the application exits.
                if (!_context.IsServiceCreate || CheckIfCanInstallService())
                {
                    // Both buttons are disabled so the final Request cannot be started twice or
                    // cancelled midway. CompleteStateFinish re-enables only the complete button.
                    btnStateFinishCancel.Enabled = false;
                    btnStateFinishComplete.Enabled = false;

                    // Subscribed before Request so that completion of the current state reaches
                    // CompleteStateFinish.
                    _context.State.OnSetupStateFinishComplete += CompleteStateFinish;

                    _context.Request();
                }
                else
                {
                    MessageBox.Show(_mensagemPadraoErroMultiplosIntegrations, "Selnodex - Integration Service");
                    Application.Exit();
                }
            } else
            {
                CloseSetup();
            }
        }

        private void btnStateFinishCancel_Click(object sender, EventArgs e)
        {
            CloseSetup();
        }

        #endregion

        #region Validations

        /// <summary>
        /// Collects one message per empty field, joined by new lines. With both fields empty the
        /// result has two lines and the method returns false. Whitespace-only text counts as
        /// filled, because only null or empty is checked.
        /// </summary>
        private bool StateConfigurationValidateFields(out string msgError)
        {
            msgError = string.Empty;

            if (string.IsNullOrEmpty(txtStateConfigurationServiceName.Text))
            {
                msgError = msgError + (string.IsNullOrEmpty(msgError) ? "O primeiro campo está vazio" :
                                                                        Environment.NewLine + "O primeiro campo está vazio");
            }
            if (string.IsNullOrEmpty(txtStateConfigurationServiceDirectory.Text))
            {
                msgError = msgError + (string.IsNullOrEmpty(msgError) ? "O segundo campo está vazio" :
                                                                        Environment.NewLine + "O segundo campo está vazio");
            }

            return string.IsNullOrEmpty(msgError);
        }

        /// <summary>
        /// Same pattern over the four connection fields. Each empty field adds one line, in the
        /// order IP, database, login, password.
        /// </summary>
        private bool StateConnectionStringValidateFields(out string msgError)
        {
            msgError = string.Empty;

            if (string.IsNullOrEmpty(txtStateConnectionStringIP.Text))
            {
                msgError = msgError + (string.IsNullOrEmpty(msgError) ? "O preenchimento do IP é obrigatório" :
                                                                        Environment.NewLine + "O preenchimento do IP é obrigatório");
            }
            if (string.IsNullOrEmpty(txtStateConnectionStringDatabase.Text))
            {
                msgError = msgError + (string.IsNullOrEmpty(msgError) ? "O preenchimento do Banco de Dados é obrigatório" :
                                                                        Environment.NewLine + "O preenchimento do Banco de Dados é obrigatório");
            }
            if (string.IsNullOrEmpty(txtStateConnectionStringUser.Text))
            {
                msgError = msgError + (string.IsNullOrEmpty(msgError) ? "O preenchimento do Login é obrigatório" :
                                                                        Environment.NewLine + "O preenchimento do Login é obrigatório");
            }
            if (string.IsNullOrEmpty(txtStateConnectionStringPassword.Text))
            {
                msgError = msgError + (string.IsNullOrEmpty(msgError) ? "O preenchimento da Senha é obrigatório" :
                                                                        Environment.NewLine + "O preenchimento da Senha é obrigatório");
            }

            return string.IsNullOrEmpty(msgError);
        }
        #endregion

        #region Metodos

        private void CloseSetup()
        {
            Close();
        }

        /// <summary>
        /// Static, so progress lines persist across instances of the form in the same process. The
        /// newest entry sits at index 0.
        /// </summary>
        private static IList<string> _lstExecucao = new List<string>();        
        /// <summary>
        /// Can be raised from a non-UI thread, so the list update is posted to the UI thread. The
        /// ref string is read once at call time and passed by value to the action.
        /// </summary>
        private void AtualizaCheckList(ref string logExecucao)
        {
            try
            {
                Action<string> addAction = (log) =>
                                           {
                                               _lstExecucao.Insert(0, log);

                                               // Clearing DataSource first forces the ListBox to
                                               // rebind, since assigning the same list instance
                                               // again would not show the new item.
                                               lstStateFinishCheck.DataSource = null;
                                               lstStateFinishCheck.DataSource = _lstExecucao;
                                               lstStateFinishCheck.Refresh();
                                           };

                // BeginInvoke returns without waiting. Exceptions thrown while posting, such as
                // before the window handle exists, are discarded by the empty catch.
                BeginInvoke(addAction, logExecucao);
            }
            catch { }
        }

        /// <summary>
        /// Hides the current panel and shows the next one at a fixed 646 by 191 size. Changing
        /// Visible fires VisibleChanged, so entering or leaving pnlStateBegin runs its field reset.
        /// </summary>
        private void ChangePanel(Panel pnlCurrent, Panel pnlNext)
        {
            pnlCurrent.Visible = false;

            pnlNext.Width = 646;
            pnlNext.Height = 191;

            pnlNext.Visible = true;
        }

        private void CompleteStateFinish()
        {
            // Invoke runs this synchronously on the UI thread, so the raising thread waits until
            // the Fechar text is in place.
            Action statusAction = () =>
                                  {
                                      btnStateFinishComplete.Text = "Fechar";
                                      btnStateFinishComplete.Enabled = true;
                                  };

            Invoke(statusAction);
        }

        #endregion

        private void frmSetup_Shown(object sender, EventArgs e)
        {
        }

        private void frmSetup_Load(object sender, EventArgs e)
        {
            // Window and panel sizes are fixed in code here. Panels shown later get their size
            // from ChangePanel.
            this.Width = 656;
            this.Height = 258;

            this.panel1.Width = 646;
            this.panel1.Height = 248;            

            this.pnlSetupType.Width = 646;
            this.pnlSetupType.Height = 191;

            // The OBVOBEX title is set only after the context exists. The flag is read from the
            // context, so it must be set before Load runs.
            if (_context.IsOBVOBEX)
            {
                this.lblHead.Text = "Setup Integration Service - OBVOBEX";
            }

            // Load ends by running the first Request, so the first visible step depends on the
            // context.
            InstalacaoAutomatica();
        }
                
        /// <summary>
        /// Makes the wizard's first decision. After one Request the context says whether this is an
        /// update: an allowed update runs through UpdateService, a disallowed one exits, and any
        /// other case opens the service name and folder panel.
        /// </summary>
        private void InstalacaoAutomatica()
        {
            try
            {
                _context.Request();

                if (!_context.IsServiceCreate)
                {
                    if(_context.CanInstall)
                    {
                        UpdateService();
                    }
                    else
                    {
                        MessageBox.Show(_mensagemPadraoErroMultiplosIntegrations, "Selnodex - Integration Service");
                        Application.Exit();
                    }                    
                }
                else
                {
                    _context.State.OnSetupStateFinish += AtualizaCheckList;
                    ChangePanel(pnlSetupType, pnlStateBegin);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                // Any failure here closes the form while it is still loading.
                Close();
            }
        }

        /// <summary>
        /// Shown both on the load path and on the finish click, and each of those exits the
        /// application right after showing it.
        /// </summary>
        private static readonly string _mensagemPadraoErroMultiplosIntegrations = "Essa garagem já possui um Integration Service cadastrado no banco de dados (provavelmente instalado no servidor). Caso queira forçar a instalação nesta máquina, remova o Integration Service cadastrado no banco e tente instalar novamente."; 
        /// <summary>
        /// First makes sure the context has a connection string, trying in order the one already in
        /// the context, then ServiceChecker's, then one built from the connection fields.
        /// </summary>
        private bool CheckIfCanInstallService()
        {
            if (string.IsNullOrEmpty(_context.ConnectionString))
            {
                string connString = ServiceChecker.GetConnectionString();
                if (string.IsNullOrEmpty(connString))
                {
                    connString = CreateSqlConnection().ConnectionString;
                }
                _context.ConnectionString = connString;
            }

            var appParametroAdoRepository = new AppParametroAdoRepository(_context.ConnectionString);

            // The result is also stored on the context.
            _context.AppParametroStructureExists = appParametroAdoRepository.CheckIfAppParametroStructureExists();

            if (_context.AppParametroStructureExists)
            {
                var integrationVerify = new IntegrationVerify(_context.ConnectionString);
                var alreadyInstalled = integrationVerify.CheckIfIntegrationIsSavedOnDatabase();
                var canStart = integrationVerify.CheckIfIntegrationCanStarts();

                // Install is allowed when no integration is recorded, or when one is recorded and
                // can start. For example, a recorded integration that cannot start gives false.
                if (!alreadyInstalled || alreadyInstalled && canStart)
                {
                    return true;
                }

                return false;
            } else {
                // Without the AppParametro structure the integration checks are skipped and
                // install is allowed.
                return true;
            }            
        }

        /// <summary>
        /// Runs the update path without the wizard panels: subscribe, call Request, then show the
        /// finish panel. The heading changes only if Request left SetupComplete true.
        /// </summary>
        private void UpdateService()
        {
            _context.State.OnSetupStateFinish += AtualizaCheckList;

            _context.Request();

            ChangePanel(pnlSetupType, pnlStateFinish);

            if (_context.SetupComplete)
            {
                this.lblStateFinishDescription.Text = "Instalação finalizada:";
            }
        }

        private void UpdateAppConfigConnectionString()
        {
            // Reads PDVEntities from the configuration of the executable at the path
            // ServiceChecker.GetConnectionString returns. The indexer yields null if that entry is
            // absent, and the chained access then throws.
            var connString = System.Configuration.ConfigurationManager.OpenExeConfiguration(ServiceChecker.GetConnectionString()).ConnectionStrings.ConnectionStrings["PDVEntities"].ConnectionString;

            var config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            // The entry is removed and saved before the new one is added, because Add rejects a
            // name that is still present. The new entry uses the EntityClient provider.
            config.ConnectionStrings.ConnectionStrings.Remove("PDVEntities");
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("connectionStrings");

            config.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings("PDVEntities", connString, "System.Data.EntityClient"));
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("connectionStrings");
        }
    }
}
