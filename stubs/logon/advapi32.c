/* Stand-in for the Windows logon (advapi32's LogonUser), for the Setup's OBVOBEX step under
   Mono, which loads this libadvapi32.so for advapi32.dll (found through LD_LIBRARY_PATH). It
   accepts only the account given by SETUP_LOGON_USER, SETUP_LOGON_PASSWORD and
   SETUP_LOGON_DOMAIN, and refuses every other. The token it hands back is this process's own
   uid, so that Mono's impersonation keeps the identity the later steps need. Built by
   stubs/start. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

static int matches(const char *given, const char *variable, int (*compare)(const char *, const char *))
{
    const char *expected = getenv(variable);
    return given != NULL && expected != NULL && compare(given, expected) == 0;
}

/* User and domain are compared without case, as Windows does; the password exactly. */
int LogonUserA(const char *user, const char *domain, const char *password, int logonType, int logonProvider,
               intptr_t *token)
{
    if (!matches(user, "SETUP_LOGON_USER", strcasecmp) || !matches(domain, "SETUP_LOGON_DOMAIN", strcasecmp) ||
        !matches(password, "SETUP_LOGON_PASSWORD", strcmp))
    {
        *token = 0;
        return 0;
    }

    *token = (intptr_t)getuid();
    return 1;
}
