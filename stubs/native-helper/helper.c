/* Stand-in for the modpack's native helper programs (the updater and the uninstaller that the
 * desktop program embeds as the resources Renmeren.Modpack.Updater and Renmeren.Modpack.Uninstaller).
 * A plain PE32+ x64 image with no CLR header, as NativeHelperVersion.Read expects; it says what it
 * is and, given --handoff <token>, sets the installer's ready event Local\Renmeren.Modpack.Ready.<token>.
 * Built with Debian's mingw-w64:
 *   x86_64-w64-mingw32-gcc -Os -s -municode -o helper.exe helper.c */
#include <stdio.h>
#include <wchar.h>
#include <windows.h>

int wmain(int argc, wchar_t **argv)
{
    puts("Renmeren Modpack helper stand-in");
    for (int i = 1; i + 1 < argc; i++)
    {
        if (wcscmp(argv[i], L"--handoff") != 0) continue;
        wchar_t name[256] = L"Local\\Renmeren.Modpack.Ready.";
        wcsncat(name, argv[i + 1], 200);
        HANDLE ready = OpenEventW(EVENT_MODIFY_STATE, FALSE, name);
        if (ready == NULL) return 1;
        SetEvent(ready);
        CloseHandle(ready);
    }
    return 0;
}
