/* Stand-in for Windows' bcrypt.dll on Linux/Mono: the seven CNG calls that
 * AesGcmCng imports, doing AES-GCM for real over OpenSSL's libcrypto.
 * Built as libbcrypt.so, the name Mono probes for "bcrypt.dll".
 * Only the AES algorithm in GCM chaining mode is served; status codes are the
 * NTSTATUS values AesGcmCng reads (0 success, 0xC000A002 tag mismatch). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>

#define STATUS_SUCCESS 0x00000000u
#define STATUS_INVALID_HANDLE 0xC0000008u
#define STATUS_INVALID_PARAMETER 0xC000000Du
#define STATUS_NOT_SUPPORTED 0xC00000BBu
#define STATUS_AUTH_TAG_MISMATCH 0xC000A002u

typedef struct { int gcm; } algorithm_t;
typedef struct { unsigned char secret[32]; int size; } symmetric_key_t;

/* BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO */
typedef struct {
    int32_t size, version;
    unsigned char *nonce; int32_t nonce_length;
    unsigned char *auth_data; int32_t auth_data_length;
    unsigned char *tag; int32_t tag_length;
    unsigned char *mac_context; int32_t mac_context_length;
    int32_t aad_length; int64_t data_length; int32_t flags;
} auth_info_t;

/* Mono passes CharSet.Unicode strings as UTF-16. */
static int wide_equals(const uint16_t *wide, const char *ascii)
{
    if (!wide) return 0;
    for (; *ascii; wide++, ascii++) if (*wide != (unsigned char)*ascii) return 0;
    return *wide == 0;
}

uint32_t BCryptOpenAlgorithmProvider(void **algorithm, const uint16_t *id, const uint16_t *implementation, int flags)
{
    (void)implementation; (void)flags;
    if (!algorithm || !wide_equals(id, "AES")) return STATUS_NOT_SUPPORTED;
    *algorithm = calloc(1, sizeof(algorithm_t));
    return *algorithm ? STATUS_SUCCESS : STATUS_INVALID_HANDLE;
}

uint32_t BCryptSetProperty(void *handle, const uint16_t *name, const unsigned char *value, int size, int flags)
{
    (void)flags;
    if (!handle) return STATUS_INVALID_HANDLE;
    if (!wide_equals(name, "ChainingMode") || size < 2) return STATUS_NOT_SUPPORTED;
    if (!wide_equals((const uint16_t *)value, "ChainingModeGCM")) return STATUS_NOT_SUPPORTED;
    ((algorithm_t *)handle)->gcm = 1;
    return STATUS_SUCCESS;
}

uint32_t BCryptGenerateSymmetricKey(void *algorithm, void **key, void *key_object, int key_object_size,
    const unsigned char *secret, int secret_size, int flags)
{
    (void)key_object; (void)key_object_size; (void)flags;
    if (!algorithm || !key) return STATUS_INVALID_HANDLE;
    if (!((algorithm_t *)algorithm)->gcm) return STATUS_NOT_SUPPORTED;
    if (secret_size != 16 && secret_size != 24 && secret_size != 32) return STATUS_INVALID_PARAMETER;
    symmetric_key_t *k = calloc(1, sizeof(symmetric_key_t));
    if (!k) return STATUS_INVALID_HANDLE;
    memcpy(k->secret, secret, secret_size);
    k->size = secret_size;
    *key = k;
    return STATUS_SUCCESS;
}

static const EVP_CIPHER *cipher_for(int size)
{
    return size == 16 ? EVP_aes_128_gcm() : size == 24 ? EVP_aes_192_gcm() : EVP_aes_256_gcm();
}

static uint32_t run(symmetric_key_t *k, const unsigned char *input, int input_size, auth_info_t *info,
    unsigned char *output, int output_size, int *written, int encrypt)
{
    if (!k || !info) return STATUS_INVALID_HANDLE;
    if (output_size < input_size || info->tag_length < 4 || info->tag_length > 16 || info->nonce_length < 1)
        return STATUS_INVALID_PARAMETER;
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    uint32_t status = STATUS_INVALID_PARAMETER;
    int len = 0, final_len = 0;
    if (!ctx) return status;
    if (EVP_CipherInit_ex(ctx, cipher_for(k->size), NULL, NULL, NULL, encrypt) != 1
        || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, info->nonce_length, NULL) != 1
        || EVP_CipherInit_ex(ctx, NULL, NULL, k->secret, info->nonce, encrypt) != 1)
        goto done;
    if (info->auth_data_length > 0 && EVP_CipherUpdate(ctx, NULL, &len, info->auth_data, info->auth_data_length) != 1)
        goto done;
    len = 0;
    if (input_size > 0 && EVP_CipherUpdate(ctx, output, &len, input, input_size) != 1) goto done;
    if (!encrypt && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, info->tag_length, info->tag) != 1) goto done;
    if (EVP_CipherFinal_ex(ctx, output ? output + len : NULL, &final_len) != 1)
    {
        status = encrypt ? STATUS_INVALID_PARAMETER : STATUS_AUTH_TAG_MISMATCH;
        goto done;
    }
    if (encrypt && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, info->tag_length, info->tag) != 1) goto done;
    if (written) *written = len + final_len;
    status = STATUS_SUCCESS;
done:
    EVP_CIPHER_CTX_free(ctx);
    return status;
}

uint32_t BCryptEncrypt(void *key, const unsigned char *input, int input_size, auth_info_t *info,
    void *iv, int iv_size, unsigned char *output, int output_size, int *written, int flags)
{
    (void)iv; (void)iv_size; (void)flags;
    return run(key, input, input_size, info, output, output_size, written, 1);
}

uint32_t BCryptDecrypt(void *key, const unsigned char *input, int input_size, auth_info_t *info,
    void *iv, int iv_size, unsigned char *output, int output_size, int *written, int flags)
{
    (void)iv; (void)iv_size; (void)flags;
    uint32_t status = run(key, input, input_size, info, output, output_size, written, 0);
    /* Like CNG, no plaintext is left behind when the tag does not verify. */
    if (status != STATUS_SUCCESS && output && output_size > 0) memset(output, 0, output_size);
    return status;
}

uint32_t BCryptDestroyKey(void *key)
{
    if (!key) return STATUS_INVALID_HANDLE;
    memset(key, 0, sizeof(symmetric_key_t));
    free(key);
    return STATUS_SUCCESS;
}

uint32_t BCryptCloseAlgorithmProvider(void *algorithm, int flags)
{
    (void)flags;
    if (!algorithm) return STATUS_INVALID_HANDLE;
    free(algorithm);
    return STATUS_SUCCESS;
}
