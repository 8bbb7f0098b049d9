/*
 * Gives the tests handles on frmSetup and on what it touches: private fields and methods by name,
 * button clicks, modal message boxes, the PDV database and the service control tool. Root and
 * ConnectionString are computed once, on first use of the class. Any press that can show a message
 * box must run inside Answering, or the modal box blocks the call. The assembly attribute runs
 * tests one at a time because they share one database, one service name and the process
 * environment.
 */
using Selnodex.PDV.Common.ServicesUtil;
using Selnodex.PDV.UpdateApplicationService.Setup.View;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selnodex.PDV.UpdateApplicationService.Setup.Tests
{
    /// <summary>
    /// Drives frmSetup as a user does, against the stand-ins that stubs/start brings up.
    /// </summary>
    internal static class Wizard
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// InstallService writes this exact text into the service config, and the Load test expects
        /// it to be read back unchanged.
        /// </summary>
        public static readonly string ConnectionString = new SqlConnectionStringBuilder
                                                         {
                                                             DataSource = "127.0.0.1",
                                                             InitialCatalog = "PDV",
                                                             UserID = "pdvadmin",
                                                             Password = Environment.GetEnvironmentVariable("PDV_PASSWORD")
                                                         }.ConnectionString;

        private static string FindRoot(string folder)
        {
            // Walks up one parent per call from the test binaries' folder and stops at the first
            // folder that holds a stubs directory.
            return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        public static string NewFolder()
        {
            // Each call gives a new, empty folder named by a GUID; nothing here deletes it.
            var folder = Path.Combine(Path.GetTempPath(), "setup-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static T Get<T>(this frmSetup form, string name)
        {
            // Reads a private instance field by name; an unknown name makes GetField return null,
            // so GetValue throws a NullReferenceException.
            return (T)typeof(frmSetup).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public static object Call(this frmSetup form, string name, params object[] arguments)
        {
            return typeof(frmSetup).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, arguments);
        }

        public static void Press(this frmSetup form, string button)
        {
            form.Get<Button>(button).PerformClick();
            // DoEvents handles the messages the click queued, such as panel visibility changes,
            // before the test asserts.
            Application.DoEvents();
        }

        /// <summary>
        /// Runs the action, answering every message box it shows; returns their texts.
        /// </summary>
        public static List<string> Answering(DialogResult answer, Action action)
        {
            var texts = new List<string>();
            // A Windows Forms timer ticks on the UI thread, and a message box's modal loop still
            // dispatches those ticks. Every 50 ms, each open form other than frmSetup is treated
            // as a message box: its private msgbox_text field is read, then it is given the answer
            // and closed.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
                          {
                              foreach (var messageBox in Application.OpenForms.Cast<Form>().Where(f => !(f is frmSetup)).ToList())
                              {
                                  texts.Add((string)messageBox.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(messageBox));
                                  messageBox.DialogResult = answer;
                                  messageBox.Close();
                              }
                          };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                // Stopped in finally so no tick closes later forms, even when the action throws.
                timer.Stop();
            }
            return texts;
        }

        public static void Sql(string sql, params object[] parameters)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                // Arguments alternate name and value, e.g. "@valor", Environment.MachineName; an
                // odd count throws when the missing value is read.
                for (var i = 0; i < parameters.Length; i += 2)
                {
                    command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
                }
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public static string Sc(string arguments)
        {
            string output;
            ServiceChecker.Sc(arguments, out output);
            return output;
        }
    }
}
