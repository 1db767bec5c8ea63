/* Stand-in for SetServiceStatus of advapi32.dll, the Windows service control manager's interface.
   mono-service has no control manager: the status a service reports is written to stderr and accepted. */
#include <stdio.h>

typedef struct { int dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode,
                 dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint; } SERVICE_STATUS;

int SetServiceStatus(void *handle, SERVICE_STATUS *status)
{
    fprintf(stderr, "SetServiceStatus: dwCurrentState=%d\n", status->dwCurrentState);
    return 1;
}
