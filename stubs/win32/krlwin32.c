/* Stand-in for the few Win32 calls KrlReader makes (kernel32, shell32, ole32), for running
   under Mono on Linux, mapped by src/App.config. The file manager is a host program: "opening
   the folder with the item selected" prints the item's full path on standard output. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* kernel32: the native SQL Server Compact DLLs it would locate do not exist here. */
int SetDllDirectoryW(const uint16_t *path) {
  (void)path;
  return 1;
}

/* UTF-16 to UTF-8, surrogate pairs joined. */
static char *to_utf8(const uint16_t *s) {
  size_t n = 0;
  while (s[n]) n++;
  char *out = malloc(n * 3 + 1), *p = out;
  if (!out) return NULL;
  for (size_t i = 0; i < n; i++) {
    uint32_t c = s[i];
    if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
    if (c < 0x80) *p++ = (char)c;
    else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
    else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
  }
  *p = 0;
  return out;
}

/* shell32: the item id is the full UTF-8 path, allocated here, freed by CoTaskMemFree. */
int SHParseDisplayName(const uint16_t *name, void *pbc, void **ppidl, uint32_t sfgaoIn, uint32_t *psfgaoOut) {
  (void)pbc; (void)sfgaoIn;
  *ppidl = NULL;
  if (psfgaoOut) *psfgaoOut = 0;
  char *utf8 = to_utf8(name);
  char *full = utf8 ? realpath(utf8, NULL) : NULL;
  free(utf8);
  if (!full) return (int)0x80070002; /* HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND) */
  *ppidl = full;
  return 0;
}

int SHOpenFolderAndSelectItems(const void *pidlFolder, uint32_t cidl, const void **apidl, uint32_t dwFlags) {
  (void)cidl; (void)apidl; (void)dwFlags;
  printf("%s\n", (const char *)pidlFolder);
  fflush(stdout);
  return 0;
}

/* ole32 */
void CoTaskMemFree(void *pv) {
  free(pv);
}
