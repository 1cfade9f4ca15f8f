/* Stand-in for kernel32.dll's MoveFileExW on this machine, preloaded into mono, with only the call
   that the program makes: no new name and MOVEFILE_DELAY_UNTIL_REBOOT (4). Windows queues such a
   delete under PendingFileRenameOperations; here the path, as given, is appended as a line to a file
   of that name in the working folder. */
#include <errno.h>
#include <iconv.h>
#include <stdio.h>
#include <stdint.h>
#include <unistd.h>

int MoveFileExW(const uint16_t *existing, const uint16_t *newName, unsigned int flags) {
  char path[4096] = { 0 };
  char *in = (char *)existing, *out = path;
  size_t inLeft = 0, outLeft = sizeof path - 1;
  while (existing[inLeft / 2]) inLeft += 2;
  iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
  iconv(cd, &in, &inLeft, &out, &outLeft);
  iconv_close(cd);
  if (newName || !(flags & 4)) {
    errno = 87; /* ERROR_INVALID_PARAMETER */
    return 0;
  }
  if (access(path, F_OK) != 0) {
    errno = 2; /* ERROR_FILE_NOT_FOUND */
    return 0;
  }
  FILE *pending = fopen("PendingFileRenameOperations", "a");
  if (!pending) return 0;
  fprintf(pending, "%s\n", path);
  fclose(pending);
  return 1;
}
