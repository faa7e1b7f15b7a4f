// Stand-in for Windows CE's coredll.dll: the CryptoAPI and kernel calls that Crypto.CryptoApi declares,
// with OpenSSL's libcrypto doing the MD5 and RC2 work. Built by stubs/coredll.targets as coredll.dll.so.
#define OPENSSL_SUPPRESS_DEPRECATED
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/md5.h>
#include <openssl/rc2.h>

#define CALG_MD5 0x8003
#define CALG_RC2 0x6602
#define PROV_RSA_FULL 1
#define HP_HASHVAL 2
#define HP_HASHSIZE 4
#define ERROR_MORE_DATA 234
#define NTE_BAD_LEN 0x80090004
#define NTE_BAD_DATA 0x80090005
#define NTE_BAD_ALGID 0x80090008
#define NTE_BAD_FLAGS 0x80090009
#define NTE_BAD_TYPE 0x8009000A
#define NTE_KEYSET_NOT_DEF 0x80090019
#define NTE_PROV_TYPE_NO_MATCH 0x8009001B

static const struct { uint32_t code; const char *text; } messages[] = {
	{ ERROR_MORE_DATA, "More data is available." },
	{ NTE_BAD_LEN, "Bad Length." },
	{ NTE_BAD_DATA, "Bad Data." },
	{ NTE_BAD_ALGID, "Invalid algorithm specified." },
	{ NTE_BAD_FLAGS, "Invalid flags specified." },
	{ NTE_BAD_TYPE, "Invalid type specified." },
	{ NTE_KEYSET_NOT_DEF, "The requested provider does not exist." },
	{ NTE_PROV_TYPE_NO_MATCH, "Provider type does not match registered value." },
};

static __thread uint32_t last_error;

// Records the error of a failed call and returns FALSE
static int32_t fail(uint32_t code)
{
	last_error = code;
	return 0;
}

// Contexts, hashes and keys

int32_t CryptAcquireContext(void **phProv, const char *pszContainer, const char *pszProvider, uint32_t dwProvType, uint32_t dwFlags)
{
	if (pszProvider && strcmp(pszProvider, "Microsoft Base Cryptographic Provider v1.0") != 0)
		return fail(NTE_KEYSET_NOT_DEF);
	if (dwProvType != PROV_RSA_FULL)
		return fail(NTE_PROV_TYPE_NO_MATCH);
	*phProv = malloc(1);
	return 1;
}

int32_t CryptReleaseContext(void *hProv, uint32_t dwFlags)
{
	free(hProv);
	return 1;
}

int32_t CryptCreateHash(void *hProv, uint32_t Algid, void *hKey, uint32_t dwFlags, MD5_CTX **phHash)
{
	if (Algid != CALG_MD5)
		return fail(NTE_BAD_ALGID);
	*phHash = malloc(sizeof(MD5_CTX));
	MD5_Init(*phHash);
	return 1;
}

int32_t CryptHashData(MD5_CTX *hHash, const unsigned char *pbData, uint32_t dwDataLen, uint32_t dwFlags)
{
	MD5_Update(hHash, pbData, dwDataLen);
	return 1;
}

// The digest of what is hashed so far; the hash itself goes on
static void digest(const MD5_CTX *hHash, unsigned char *value)
{
	MD5_CTX copy = *hHash;
	MD5_Final(value, &copy);
}

int32_t CryptGetHashParam(MD5_CTX *hHash, uint32_t dwParam, unsigned char *pbData, uint32_t *pdwDataLen, uint32_t dwFlags)
{
	unsigned char value[MD5_DIGEST_LENGTH];
	uint32_t size = MD5_DIGEST_LENGTH;
	if (dwParam == HP_HASHSIZE)
	{
		memcpy(value, &size, sizeof(size));
		size = sizeof(size);
	}
	else if (dwParam == HP_HASHVAL)
		digest(hHash, value);
	else
		return fail(NTE_BAD_TYPE);
	uint32_t room = *pdwDataLen;
	*pdwDataLen = size;
	if (!pbData)
		return 1;
	if (room < size)
		return fail(ERROR_MORE_DATA);
	memcpy(pbData, value, size);
	return 1;
}

int32_t CryptDestroyHash(MD5_CTX *hHash)
{
	free(hHash);
	return 1;
}

int32_t CryptDeriveKey(void *hProv, uint32_t Algid, MD5_CTX *hBaseData, uint32_t dwFlags, RC2_KEY **phKey)
{
	uint32_t bits = dwFlags >> 16;
	if (bits == 0)
		bits = 40;
	if (Algid != CALG_RC2)
		return fail(NTE_BAD_ALGID);
	if (bits > 8 * MD5_DIGEST_LENGTH)
		return fail(NTE_BAD_FLAGS);

	// The key is the leading bytes of the hash value; a 40-bit key gets eleven bytes of zero salt
	unsigned char key[MD5_DIGEST_LENGTH];
	digest(hBaseData, key);
	memset(key + bits / 8, 0, sizeof(key) - bits / 8);
	*phKey = malloc(sizeof(RC2_KEY));
	RC2_set_key(*phKey, bits == 40 ? 16 : bits / 8, key, bits);
	return 1;
}

int32_t CryptDestroyKey(RC2_KEY *hKey)
{
	free(hKey);
	return 1;
}

// Encryption

// RC2 in CBC mode from a zero IV; the final block is padded as PKCS#5 says
int32_t CryptEncrypt(RC2_KEY *hKey, void *hHash, int32_t Final, uint32_t dwFlags, unsigned char *pbData, uint32_t *pdwDataLen, uint32_t dwBufLen)
{
	uint32_t length = *pdwDataLen;
	uint32_t needed = Final ? (length / 8 + 1) * 8 : length;
	if (!Final && length % 8)
		return fail(NTE_BAD_LEN);
	*pdwDataLen = needed;
	if (!pbData)
		return 1;
	if (dwBufLen < needed)
		return fail(ERROR_MORE_DATA);
	memset(pbData + length, needed - length, needed - length);
	unsigned char iv[8] = { 0 };
	RC2_cbc_encrypt(pbData, pbData, needed, hKey, iv, RC2_ENCRYPT);
	return 1;
}

int32_t CryptDecrypt(RC2_KEY *hKey, void *hHash, int32_t Final, uint32_t dwFlags, unsigned char *pbData, uint32_t *pdwDataLen)
{
	uint32_t length = *pdwDataLen;
	if (length % 8 || (Final && length == 0))
		return fail(NTE_BAD_LEN);
	unsigned char iv[8] = { 0 };
	RC2_cbc_encrypt(pbData, pbData, length, hKey, iv, RC2_DECRYPT);
	if (Final)
	{
		unsigned char pad = pbData[length - 1];
		if (pad < 1 || pad > 8)
			return fail(NTE_BAD_DATA);
		for (uint32_t i = length - pad; i < length; i++)
			if (pbData[i] != pad)
				return fail(NTE_BAD_DATA);
		length -= pad;
	}
	*pdwDataLen = length;
	return 1;
}

// Errors

uint32_t GetLastError(void)
{
	return last_error;
}

// Gives the text of a code this stand-in sets as a new UTF-16 string, or 0 for any other code
uint32_t FormatMessage(uint32_t dwFlags, void *lpSource, uint32_t dwMessageId, uint32_t dwLanguageId, uint16_t **lpBuffer, uint32_t nSize, void *pArguments)
{
	for (size_t m = 0; m < sizeof(messages) / sizeof(messages[0]); m++)
	{
		if (messages[m].code != dwMessageId)
			continue;
		uint32_t length = strlen(messages[m].text);
		*lpBuffer = calloc(length + 1, sizeof(uint16_t));
		for (uint32_t i = 0; i < length; i++)
			(*lpBuffer)[i] = (unsigned char)messages[m].text[i];
		return length;
	}
	return 0;
}

void *LocalFree(void *hMem)
{
	free(hMem);
	return NULL;
}
