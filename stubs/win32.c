/* Stand-in for the Win32 calls in Pane.cs (user32, shell32), for Mono where there is no Windows.
   App.config maps user32.dll and shell32.dll here off Windows. Each call does nothing:
   no cue text in the filter box, no preselection of the name when renaming, no file-type icons. */
#include <stdint.h>

intptr_t SendMessageW(void *h, int m, intptr_t w, intptr_t l) { return 0; }
intptr_t SHGetFileInfoW(const void *path, unsigned attr, void *info, int size, unsigned flags) { return 0; }
int DestroyIcon(void *h) { return 1; }
