/* Stand-in for Print_Server_Pi5.exe, the tray monitor that the installer ships, which is another
 * program. It closes its standard streams and stays resident until it is ended. Native on purpose:
 * Mono names a process after /proc/PID/exe, so a script would not show as Print_Server_Pi5. */
#include <unistd.h>

int main(void)
{
    close(0);
    close(1);
    close(2);
    for (;;)
        pause();
}
