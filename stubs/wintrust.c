/*
 * Stand-in for Windows' wintrust.dll off Windows, with the four functions that src/Verify.cs calls.
 * osslsigncode verifies the file's Authenticode signature (digest, chain and timestamp) and extracts
 * its PKCS#7, which OpenSSL reads for signer 0's certificate, its countersigners and its chain to a
 * trusted root. The trusted roots, in place of Windows' root store, are the PEM file that
 * SSL_CERT_FILE names, else OpenSSL's default file.
 */
#include <glib.h>
#include <glib/gstdio.h>
#include <openssl/pkcs7.h>
#include <openssl/x509.h>
#include <stdint.h>
#include <string.h>

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)
#define CERT_E_UNTRUSTEDROOT ((int32_t)0x800B0109)
#define TRUST_E_BAD_DIGEST ((int32_t)0x80096010)
#define WTD_STATEACTION_VERIFY 1
#define WTD_STATEACTION_CLOSE 2

typedef struct {
    uint32_t cbStruct;
    const gunichar2 *pcwszFilePath;
} WINTRUST_FILE_INFO;

/* The leading fields of WINTRUST_DATA, up to the state that the verify action keeps. */
typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
} WINTRUST_DATA;

typedef struct {
    uint32_t cbStruct;
    X509 *pCert;
} CRYPT_PROVIDER_CERT;

/* What stubs/X509Chain.cs reads at pChainContext: a count and that many certificates, leaf first. */
typedef struct {
    intptr_t count;
    X509 *certificates[];
} CHAIN;

/* The leading fields of CRYPT_PROVIDER_SGNR, up to pChainContext. */
typedef struct {
    uint32_t cbStruct;
    uint32_t ftVerifyAsOf[2];
    uint32_t csCertChain;
    CRYPT_PROVIDER_CERT *pasCertChain;
    uint32_t dwSignerType;
    void *psSigner;
    uint32_t dwError;
    uint32_t csCounterSigners;
    void *pasCounterSigners;
    CHAIN *pChainContext;
} CRYPT_PROVIDER_SGNR;

/* The verify action's state, which also serves as the provider data that holds signer 0. */
typedef struct {
    CRYPT_PROVIDER_SGNR signer;
    STACK_OF(X509) *chain;
} STATE;

static gboolean run(const char **argv)
{
    int status;
    return g_spawn_sync(NULL, (char **)argv, NULL, G_SPAWN_SEARCH_PATH | G_SPAWN_STDOUT_TO_DEV_NULL | G_SPAWN_STDERR_TO_DEV_NULL,
                        NULL, NULL, NULL, NULL, &status, NULL) && g_spawn_check_wait_status(status, NULL);
}

static PKCS7 *extract(const char *path)
{
    gchar *folder = g_dir_make_tmp("wintrust-XXXXXX", NULL), *file, *contents = NULL;
    gsize length = 0;
    const unsigned char *der;
    PKCS7 *signature = NULL;
    if (!folder) {
        return NULL;
    }
    file = g_build_filename(folder, "signature.p7", NULL);
    const char *argv[] = { "osslsigncode", "extract-signature", "-in", path, "-out", file, NULL };
    if (run(argv) && g_file_get_contents(file, &contents, &length, NULL)) {
        der = (const unsigned char *)contents;
        signature = d2i_PKCS7(NULL, &der, (long)length);
    }
    g_remove(file);
    g_rmdir(folder);
    g_free(contents);
    g_free(file);
    g_free(folder);
    return signature;
}

/* PKCS#9 countersignatures and RFC 3161 timestamps in the signer's unauthenticated attributes. */
static uint32_t countersigners(PKCS7_SIGNER_INFO *info)
{
    uint32_t count = 0;
    char oid[64];
    for (int index = 0; index < sk_X509_ATTRIBUTE_num(info->unauth_attr); index++) {
        X509_ATTRIBUTE *attribute = sk_X509_ATTRIBUTE_value(info->unauth_attr, index);
        OBJ_obj2txt(oid, sizeof oid, X509_ATTRIBUTE_get0_object(attribute), 1);
        if (!strcmp(oid, "1.2.840.113549.1.9.6") || !strcmp(oid, "1.3.6.1.4.1.311.3.3.1")) {
            count += X509_ATTRIBUTE_count(attribute);
        }
    }
    return count;
}

static int32_t verify(const char *path, STATE **state)
{
    const char *roots = getenv("SSL_CERT_FILE") ? getenv("SSL_CERT_FILE") : X509_get_default_cert_file();
    PKCS7 *signature = extract(path);
    STACK_OF(X509) *signers, *chain = NULL;
    X509_STORE *store;
    X509_STORE_CTX *context;
    int32_t result;
    if (!signature || !PKCS7_type_is_signed(signature) || !(signers = PKCS7_get0_signers(signature, NULL, 0))) {
        PKCS7_free(signature);
        return TRUST_E_NOSIGNATURE;
    }
    store = X509_STORE_new();
    context = X509_STORE_CTX_new();
    if (X509_STORE_load_file(store, roots)
        && X509_STORE_CTX_init(context, store, sk_X509_value(signers, 0), signature->d.sign->cert)
        && X509_verify_cert(context) == 1) {
        chain = X509_STORE_CTX_get1_chain(context);
    }
    const char *argv[] = { "osslsigncode", "verify", "-in", path, "-CAfile", roots, "-TSA-CAfile", roots, NULL };
    result = !chain ? CERT_E_UNTRUSTEDROOT : run(argv) ? 0 : TRUST_E_BAD_DIGEST;
    if (!result) {
        int count = sk_X509_num(chain);
        *state = g_new0(STATE, 1);
        (*state)->chain = chain;
        (*state)->signer.cbStruct = sizeof(CRYPT_PROVIDER_SGNR);
        (*state)->signer.csCounterSigners = countersigners(sk_PKCS7_SIGNER_INFO_value(PKCS7_get_signer_info(signature), 0));
        (*state)->signer.csCertChain = count;
        (*state)->signer.pasCertChain = g_new0(CRYPT_PROVIDER_CERT, count);
        (*state)->signer.pChainContext = g_malloc(sizeof(CHAIN) + count * sizeof(X509 *));
        (*state)->signer.pChainContext->count = count;
        for (int index = 0; index < count; index++) {
            (*state)->signer.pasCertChain[index].cbStruct = sizeof(CRYPT_PROVIDER_CERT);
            (*state)->signer.pasCertChain[index].pCert = sk_X509_value(chain, index);
            (*state)->signer.pChainContext->certificates[index] = sk_X509_value(chain, index);
        }
    } else {
        sk_X509_pop_free(chain, X509_free);
    }
    X509_STORE_CTX_free(context);
    X509_STORE_free(store);
    sk_X509_free(signers);
    PKCS7_free(signature);
    return result;
}

int32_t WinVerifyTrust(void *hwnd, void *action, WINTRUST_DATA *data)
{
    STATE *state = data->hWVTStateData;
    int32_t result = 0;
    gchar *path;
    if (data->dwStateAction == WTD_STATEACTION_VERIFY) {
        path = g_utf16_to_utf8(data->pFile->pcwszFilePath, -1, NULL, NULL, NULL);
        result = path ? verify(path, (STATE **)&data->hWVTStateData) : TRUST_E_NOSIGNATURE;
        g_free(path);
    } else if (data->dwStateAction == WTD_STATEACTION_CLOSE && state) {
        sk_X509_pop_free(state->chain, X509_free);
        g_free(state->signer.pasCertChain);
        g_free(state->signer.pChainContext);
        g_free(state);
        data->hWVTStateData = NULL;
    }
    return result;
}

void *WTHelperProvDataFromStateData(void *stateData)
{
    return stateData;
}

CRYPT_PROVIDER_SGNR *WTHelperGetProvSignerFromChain(STATE *providerData, uint32_t signerIndex, int32_t counterSigner, uint32_t counterSignerIndex)
{
    return signerIndex == 0 && !counterSigner ? &providerData->signer : NULL;
}

CRYPT_PROVIDER_CERT *WTHelperGetProvCertFromChain(CRYPT_PROVIDER_SGNR *signer, uint32_t certIndex)
{
    return certIndex < signer->csCertChain ? &signer->pasCertChain[certIndex] : NULL;
}
