/* Stand-in for Adobe Premiere Pro, not the real program. start.sh builds it as
 * "Adobe Premiere Pro.exe" in the stand-in Program Files, where the installer finds it. It runs
 * until it is asked to close: Mono's CloseMainWindow ends it with SIGTERM. */
#include <unistd.h>

int main(void)
{
    for (;;)
    {
        pause();
    }
}
