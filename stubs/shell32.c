/* Stand-in for shell32.dll, the Windows shell, which Linux lacks. Win32.SHGetFileInfo finds it as libshell32.so.
   Only SHGFI_TYPENAME is served: a type is named the way Windows names one with no registration. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>

#define SHGFI_TYPENAME 0x400

typedef struct
{
	void *hIcon;
	int iIcon;
	unsigned int dwAttributes;
	char szDisplayName[260];
	char szTypeName[80];
} SHFILEINFO;

void *SHGetFileInfo(const char *pszPath, unsigned int dwFileAttributes, SHFILEINFO *psfi, unsigned int cbSizeFileInfo, unsigned int uFlags)
{
	const char *extension = strrchr(pszPath, '.');
	int i;
	if (!(uFlags & SHGFI_TYPENAME))
		return 0;
	if (extension == NULL || strpbrk(extension, "/\\") != NULL || extension[1] == '\0')
	{
		strcpy(psfi->szTypeName, "File");
		return (void *)1;
	}
	snprintf(psfi->szTypeName, sizeof(psfi->szTypeName), "%s File", extension + 1);
	for (i = 0; psfi->szTypeName[i] != ' ' && psfi->szTypeName[i] != '\0'; i++)
		psfi->szTypeName[i] = toupper((unsigned char)psfi->szTypeName[i]);
	return (void *)1;
}
