/* Stand-in for the game (Propnight.exe), built with gcc into a stand-in game folder: it records
 * its command line in Propnight/Binaries/Win64/stand-in-args.txt and runs until
 * Propnight/Binaries/Win64/stand-in-quit appears. What the game's mod writes, a tester or a test
 * writes into that folder by hand. */
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char exe[PATH_MAX], path[PATH_MAX + 64];
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 1);
    if (n < 0) return 1;
    exe[n] = 0;
    const char *root = dirname(exe);
    snprintf(path, sizeof path, "%s/Propnight/Binaries/Win64/stand-in-args.txt", root);
    FILE *args = fopen(path, "w");
    if (args) {
        for (int i = 1; i < argc; i++) fprintf(args, "%s%s", i > 1 ? " " : "", argv[i]);
        fputc('\n', args);
        fclose(args);
    }
    snprintf(path, sizeof path, "%s/Propnight/Binaries/Win64/stand-in-quit", root);
    while (access(path, F_OK) != 0) usleep(200000);
    unlink(path);
    return 0;
}
