/* Stand-in for Windows Installer's msi.dll, built into stubs/msi.dll: MsiEnumProductsExW and
 * MsiGetProductInfoExW read the product store that stubs/msiexec.exe writes, one file of
 * Name=Value lines per product under $HOME/.msi, named by its ProductCode. Every product is
 * installed for the current user (MSIINSTALLCONTEXT_USERUNMANAGED). Strings are UTF-16. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define MSIINSTALLCONTEXT_USERUNMANAGED 2
#define PRODUCT_CODE_LENGTH 38

typedef uint16_t WCHAR;

/* Product codes and property names are ASCII. */
static void narrow(const WCHAR *in, char *out, size_t size)
{
	size_t n = 0;
	for (; in && in[n] && n + 1 < size; n++)
		out[n] = in[n] < 128 ? (char)in[n] : '?';
	out[n] = 0;
}

/* UTF-8 to UTF-16; returns the length without the terminating null. */
static size_t widen(const unsigned char *in, WCHAR *out)
{
	size_t n = 0;
	while (*in) {
		uint32_t c = *in++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more)
			c &= 0x3F >> more;
		while (more-- > 0 && (*in & 0xC0) == 0x80)
			c = c << 6 | (*in++ & 0x3F);
		if (c >= 0x10000) {
			c -= 0x10000;
			out[n++] = 0xD800 | c >> 10;
			c = 0xDC00 | (c & 0x3FF);
		}
		out[n++] = (WCHAR)c;
	}
	out[n] = 0;
	return n;
}

static int store_path(const char *code, char *path, size_t size)
{
	const char *home = getenv("HOME");
	return home && !strchr(code, '/') && snprintf(path, size, "%s/.msi/%s", home, code) < (int)size;
}

static int is_product(const struct dirent *entry)
{
	return entry->d_name[0] != '.';
}

uint32_t MsiEnumProductsExW(const WCHAR *szProductCode, const WCHAR *szUserSid, uint32_t dwContext, uint32_t dwIndex,
	WCHAR *szInstalledProductCode, uint32_t *pdwInstalledContext, WCHAR *szSid, uint32_t *pcchSid)
{
	char code[64], store[4096];
	struct dirent **entries;
	uint32_t found = 0, result = ERROR_NO_MORE_ITEMS;
	int count;

	narrow(szProductCode, code, sizeof code);
	if (!(dwContext & MSIINSTALLCONTEXT_USERUNMANAGED) || !store_path("", store, sizeof store)
		|| (count = scandir(store, &entries, is_product, alphasort)) < 0)
		return ERROR_NO_MORE_ITEMS;

	for (int i = 0; i < count; i++) {
		const char *name = entries[i]->d_name;
		if (result != ERROR_SUCCESS && (!*code || !strcmp(code, name)) && found++ == dwIndex) {
			size_t n = 0;
			for (; name[n] && n < PRODUCT_CODE_LENGTH; n++)
				if (szInstalledProductCode)
					szInstalledProductCode[n] = (unsigned char)name[n];
			if (szInstalledProductCode)
				szInstalledProductCode[n] = 0;
			if (pdwInstalledContext)
				*pdwInstalledContext = MSIINSTALLCONTEXT_USERUNMANAGED;
			if (szSid && pcchSid && *pcchSid)
				szSid[0] = 0;
			if (pcchSid)
				*pcchSid = 0;
			result = ERROR_SUCCESS;
		}
		free(entries[i]);
	}
	free(entries);
	return result;
}

uint32_t MsiGetProductInfoExW(const WCHAR *szProductCode, const WCHAR *szUserSid, uint32_t dwContext,
	const WCHAR *szProperty, WCHAR *szValue, uint32_t *pcchValue)
{
	char code[64], property[256], path[4096], line[4096];
	WCHAR value[4096];
	size_t length;
	FILE *file;

	narrow(szProductCode, code, sizeof code);
	narrow(szProperty, property, sizeof property);
	if (dwContext != MSIINSTALLCONTEXT_USERUNMANAGED || !*code || !store_path(code, path, sizeof path)
		|| !(file = fopen(path, "r")))
		return ERROR_UNKNOWN_PRODUCT;

	length = strlen(property);
	while (fgets(line, sizeof line, file)) {
		if (strncmp(line, property, length) || line[length] != '=')
			continue;
		fclose(file);
		line[strcspn(line, "\r\n")] = 0;
		uint32_t n = (uint32_t)widen((const unsigned char *)line + length + 1, value);
		if (!pcchValue)
			return szValue ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS;
		if (szValue && *pcchValue <= n) {
			*pcchValue = n;
			return ERROR_MORE_DATA;
		}
		if (szValue)
			memcpy(szValue, value, (n + 1) * sizeof(WCHAR));
		*pcchValue = n;
		return ERROR_SUCCESS;
	}
	fclose(file);
	return ERROR_UNKNOWN_PROPERTY;
}
