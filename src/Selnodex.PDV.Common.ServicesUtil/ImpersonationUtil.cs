using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Selnodex.PDV.Common.ServicesUtil
{
    public static class ImpersonationUtil
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        /// <summary>
        /// Kept for the rest of the setup: the impersonation ends only when the Setup closes.
        /// </summary>
        private static WindowsImpersonationContext _impersonationContext;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
                                             int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        #region Metodos

        /// <summary>
        /// Logs the Windows account on and impersonates it. False when the logon is refused.
        /// </summary>
        public static bool Impersonate(string user, string password, string domain)
        {
            IntPtr token;
            if (!LogonUser(user, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token))
            {
                return false;
            }

            _impersonationContext = new WindowsIdentity(token).Impersonate();

            return true;
        }

        #endregion
    }
}
