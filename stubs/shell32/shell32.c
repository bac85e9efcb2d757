/* Stand-in for Windows' shell32.dll, built as libshell32.so beside NetFlixDownloadManager.exe so
   that Mono finds it for DllImport("shell32.dll"). It holds the one function the service calls:
   SHGetSpecialFolderPath, which knows the Public Videos folder and no other. */
#include <stdio.h>
#include <stdlib.h>

#define CSIDL_COMMON_VIDEO 0x0037
#define MAX_PATH 260

/* Writes the folder's path to lpszPath as an ANSI string and returns nonzero, or leaves it empty
   and returns 0. The Public Videos folder is, as on Windows, %PUBLIC%\Videos. */
int SHGetSpecialFolderPath(void *hwndOwner, char *lpszPath, int nFolder, int fCreate)
{
    const char *folder = getenv("PUBLIC");
    if (nFolder != CSIDL_COMMON_VIDEO || folder == NULL || snprintf(lpszPath, MAX_PATH, "%s/Videos", folder) >= MAX_PATH)
    {
        lpszPath[0] = '\0';
        return 0;
    }
    return 1;
}
