using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;

namespace Selnodex.PDV.Common.ServicesUtil
{
    /// <summary>
    /// Asks the Windows Service Control Manager through sc, the same on Windows (sc.exe) and
    /// under Mono, where ServiceController is not implemented.
    /// </summary>
    public static class ServiceChecker
    {
        public const string IntegrationServiceName = "IntegrationService";

        #region Metodos

        /// <summary>
        /// The provider connection string of the installed Integration Service's PDVEntities, or
        /// an empty string when none is installed.
        /// </summary>
        public static string GetConnectionString()
        {
            var servicePath = GetServicePath();

            return servicePath == null ? string.Empty : GetConnectionString(servicePath);
        }

        /// <summary>
        /// The provider connection string of PDVEntities in the config beside that executable.
        /// </summary>
        public static string GetConnectionString(string servicePath)
        {
            var pdvEntities = GetPDVEntities(XDocument.Load(servicePath + ".config"));
            var builder = new DbConnectionStringBuilder { ConnectionString = pdvEntities.Attribute("connectionString").Value };

            return (string)builder["provider connection string"];
        }

        /// <summary>
        /// The executable of the installed Integration Service (BINARY_PATH_NAME of sc qc), or
        /// null when it is not installed.
        /// </summary>
        public static string GetServicePath()
        {
            string output;
            if (Sc("qc " + IntegrationServiceName, out output) != 0)
            {
                return null;
            }

            var line = output.Split('\n').First(l => l.Trim().StartsWith("BINARY_PATH_NAME"));

            return line.Substring(line.IndexOf(':') + 1).Trim().Trim('"');
        }

        /// <summary>
        /// The Entity Framework connection string PDVEntities of an Integration Service's config.
        /// </summary>
        public static XElement GetPDVEntities(XDocument config)
        {
            return config.Root.Element("connectionStrings").Elements("add").First(e => (string)e.Attribute("name") == "PDVEntities");
        }

        /// <summary>
        /// Runs sc with the arguments and returns its exit code, with what it printed.
        /// </summary>
        public static int Sc(string arguments, out string output)
        {
            var startInfo = new ProcessStartInfo("sc", arguments)
                            {
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                RedirectStandardOutput = true
                            };

            using (var process = Process.Start(startInfo))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                return process.ExitCode;
            }
        }

        #endregion
    }
}
