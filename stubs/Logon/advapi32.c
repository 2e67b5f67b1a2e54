/* Stand-in for Windows logon (LogonUserW in advapi32, CloseHandle in kernel32): it accepts the
   logon and hands back the current user's id as the token, which Mono's WindowsIdentity takes.
   Built as libadvapi32.so and libkernel32.so beside the programs. */
#include <unistd.h>

int LogonUserW(const void *user, const void *domain, const void *password, int type, int provider, void **token)
{
    *token = (void *)(long)getuid();
    return 1;
}

int CloseHandle(void *handle)
{
    return 1;
}
