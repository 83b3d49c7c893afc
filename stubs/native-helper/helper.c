/* Stand-in for the modpack's native helper programs (the updater and the uninstaller that the
 * desktop program embeds as the resources Renmeren.Modpack.Updater and Renmeren.Modpack.Uninstaller).
 * A plain PE32+ x64 image with no CLR header, as NativeHelperVersion.Read expects; it does nothing
 * but say what it is. Built with Debian's mingw-w64:
 *   x86_64-w64-mingw32-gcc -Os -s -o helper.exe helper.c */
#include <stdio.h>

int main(void)
{
    puts("Renmeren Modpack helper stand-in");
    return 0;
}
