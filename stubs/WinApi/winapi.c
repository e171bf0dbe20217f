/* Stand-in for the two Windows API calls that the project makes through DllImport and that Mono
 * cannot find on Linux: kernel32 GetVolumeInformation (LicenseClass) and shell32 ShellExecute
 * (Galrelia's help file). The assemblies' .config files map kernel32.dll and shell32.dll here.
 * GetVolumeInformation gives the file system id of the volume that holds the given path, or of
 * the root volume when the path (a drive letter on Windows) is not a folder here.
 * ShellExecute opens the file with the desktop's opener, xdg-open, when there is one. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>
#include <unistd.h>

int32_t GetVolumeInformation(const char *path, char *volumeName, uint32_t volumeNameSize,
    uint32_t *serial, uint32_t *maxComponentLength, uint32_t *flags,
    char *fileSystemName, uint32_t fileSystemNameSize)
{
    char folder[4096];
    struct statvfs st;
    size_t n = strcspn(path ? path : "", ":");
    if (n == 0 || n >= sizeof(folder))
        n = 0;
    memcpy(folder, path, n);
    folder[n] = 0;
    if (n == 0 || statvfs(folder, &st) != 0)
        if (statvfs("/", &st) != 0)
            return 0;
    *serial = (uint32_t)(st.f_fsid ^ (st.f_fsid >> 32));
    *maxComponentLength = (uint32_t)st.f_namemax;
    *flags = 0;
    if (volumeNameSize > 0)
        volumeName[0] = 0;
    if (fileSystemNameSize > 0)
        fileSystemName[0] = 0;
    return 1;
}

intptr_t ShellExecute(void *hwnd, const char *operation, const char *file,
    const char *parameters, const char *directory, int32_t showCommand)
{
    char path[4096];
    size_t i;
    if (file == NULL || strlen(file) >= sizeof(path))
        return 2; /* file not found */
    if (system("command -v xdg-open > /dev/null 2>&1") != 0)
        return 31; /* no application associated */
    for (i = 0; file[i]; i++)
        path[i] = file[i] == '\\' ? '/' : file[i];
    path[i] = 0;
    if (fork() == 0) {
        execlp("xdg-open", "xdg-open", path, (char *)NULL);
        _exit(127);
    }
    return 42;
}
