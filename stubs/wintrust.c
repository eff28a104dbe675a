/* Stand-in for Windows' Wintrust.dll, built into stubs/Wintrust.dll: WinVerifyTrust trusts a file
 * only when `openssl verify -CAfile "$WINTRUST_ROOTS" <file>` accepts the certificate in it. With
 * WINTRUST_ROOTS unset it trusts nothing. */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <unistd.h>

#define CERT_E_UNTRUSTEDROOT 0x800B0109
#define WTD_CHOICE_FILE 1

typedef struct {
	uint32_t cbStruct;
	const char *pcwszFilePath; /* Mono marshals this LPTStr as UTF-8 */
	void *hFile;
	void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
	uint32_t cbStruct;
	void *pPolicyCallbackData;
	void *pSIPCallbackData;
	uint32_t dwUIChoice;
	uint32_t fdwRevocationChecks;
	uint32_t dwUnionChoice;
	WINTRUST_FILE_INFO *pFile;
	uint32_t dwStateAction;
	void *hWVTStateData;
	void *pwszURLReference;
	uint32_t dwProvFlags;
	uint32_t dwUIContext;
} WINTRUST_DATA;

uint32_t WinVerifyTrust(void *hwnd, void *pgActionID, WINTRUST_DATA *pWVTData)
{
	const char *roots = getenv("WINTRUST_ROOTS");
	int status;
	pid_t pid;

	if (!roots || !pWVTData || pWVTData->dwUnionChoice != WTD_CHOICE_FILE || !pWVTData->pFile
		|| !pWVTData->pFile->pcwszFilePath || (pid = fork()) < 0)
		return CERT_E_UNTRUSTEDROOT;
	if (pid == 0) {
		int null = open("/dev/null", O_WRONLY);
		dup2(null, 1);
		dup2(null, 2);
		execlp("openssl", "openssl", "verify", "-CAfile", roots, pWVTData->pFile->pcwszFilePath, (char *)NULL);
		_exit(127);
	}
	return waitpid(pid, &status, 0) == pid && WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : CERT_E_UNTRUSTEDROOT;
}
