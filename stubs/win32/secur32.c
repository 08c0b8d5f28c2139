/*
 * Stand-in for the Windows Secur32.dll (SSPI) functions that EASendMail calls, for Linux.
 * Built by src/EASendMail.csproj with gcc as Secur32.dll beside every program that uses the
 * library. The package is chosen by the package name passed in:
 *   "Microsoft Unified Security Protocol Provider" (Schannel): a TLS client over OpenSSL
 *   memory BIOs, at most TLS 1.2, with no certificate verification.
 *   "NTLM" and "MSN" (the same exchange): NTLM messages built by libntlm from the
 *   SEC_WINNT_AUTH_IDENTITY given to AcquireCredentialsHandleW, type 1 first, then type 3
 *   from the server's challenge, written into the caller's token buffer.
 * Handles hold a pointer to the stand-in's own state in dwLower.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <arpa/inet.h>
#include <ntlm.h>
#include <openssl/ssl.h>

#define SEC_E_OK 0
#define SEC_I_CONTINUE_NEEDED 0x00090312
#define SEC_E_INCOMPLETE_MESSAGE ((int32_t)0x80090318)
#define SEC_E_INTERNAL_ERROR ((int32_t)0x80090304)
#define SEC_E_SECPKG_NOT_FOUND ((int32_t)0x80090305)
#define SEC_E_INVALID_TOKEN ((int32_t)0x80090308)
#define SEC_E_BUFFER_TOO_SMALL ((int32_t)0x80090321)
#define SEC_E_UNSUPPORTED_FUNCTION ((int32_t)0x80090302)
#define SEC_E_NO_CREDENTIALS ((int32_t)0x8009030E)

#define SECBUFFER_EMPTY 0
#define SECBUFFER_DATA 1
#define SECBUFFER_TOKEN 2
#define SECBUFFER_EXTRA 5
#define SECBUFFER_STREAM_TRAILER 6
#define SECBUFFER_STREAM_HEADER 7
#define SECPKG_ATTR_STREAM_SIZES 4

#define TLS_MAX_PLAINTEXT 16384
#define TLS_HEADER_SIZE 32
#define TLS_TRAILER_SIZE 352

typedef struct { uintptr_t dwLower; uintptr_t dwUpper; } SecHandle;
typedef struct { uint32_t cbBuffer; uint32_t BufferType; unsigned char *pvBuffer; } SecBuffer;
typedef struct { uint32_t ulVersion; uint32_t cBuffers; SecBuffer *pBuffers; } SecBufferDesc;
typedef struct
{
    uint32_t fCapabilities; uint16_t wVersion; uint16_t wRPCID; uint32_t cbMaxToken;
    uint16_t *Name; uint16_t *Comment;
} SecPkgInfoW;
typedef struct
{
    uint16_t *User; uint32_t UserLength; uint16_t *Domain; uint32_t DomainLength;
    uint16_t *Password; uint32_t PasswordLength; uint32_t Flags;
} SEC_WINNT_AUTH_IDENTITY_W;
typedef struct
{
    uint32_t cbHeader; uint32_t cbTrailer; uint32_t cbMaximumMessage; uint32_t cBuffers; uint32_t cbBlockSize;
} SecPkgContext_StreamSizes;

enum { PACKAGE_SCHANNEL = 1, PACKAGE_NTLM = 2 };

typedef struct
{
    int package;
    SSL_CTX *ssl_ctx;
    char *user;
    char *domain;
    char *password;
} Credential;

typedef struct
{
    int package;
    SSL *ssl;
    BIO *in;
    BIO *out;
    int ntlm_started;
} Context;

static const char SCHANNEL_NAME[] = "Microsoft Unified Security Protocol Provider";

/* an ASCII copy of a UTF-16 string; "" for NULL */
static char *narrow(const uint16_t *text, int length)
{
    int i;
    char *result;
    if (text == NULL)
        length = 0;
    else if (length < 0)
        for (length = 0; text[length] != 0; length++)
            ;
    result = malloc(length + 1);
    for (i = 0; i < length; i++)
        result[i] = (char)text[i];
    result[length] = 0;
    return result;
}

static int package_of(const uint16_t *name)
{
    char *text = narrow(name, -1);
    int package = 0;
    if (strcmp(text, SCHANNEL_NAME) == 0)
        package = PACKAGE_SCHANNEL;
    else if (strcmp(text, "NTLM") == 0 || strcmp(text, "MSN") == 0)
        package = PACKAGE_NTLM;
    free(text);
    return package;
}

static SecBuffer *find_buffer(SecBufferDesc *desc, uint32_t type)
{
    uint32_t i;
    for (i = 0; desc != NULL && i < desc->cBuffers; i++)
        if (desc->pBuffers[i].BufferType == type)
            return &desc->pBuffers[i];
    return NULL;
}

int32_t QuerySecurityPackageInfoW(const uint16_t *name, SecPkgInfoW **info)
{
    int package = package_of(name);
    if (package == 0)
        return SEC_E_SECPKG_NOT_FOUND;
    *info = calloc(1, sizeof(SecPkgInfoW));
    (*info)->wVersion = 1;
    (*info)->cbMaxToken = (package == PACKAGE_NTLM) ? sizeof(tSmbNtlmAuthResponse) : TLS_HEADER_SIZE + TLS_MAX_PLAINTEXT + TLS_TRAILER_SIZE;
    return SEC_E_OK;
}

int32_t FreeContextBuffer(void *buffer)
{
    free(buffer);
    return SEC_E_OK;
}

int32_t AcquireCredentialsHandleW(const uint16_t *principal, const uint16_t *package_name, uint32_t use,
    void *logon_id, void *auth_data, void *get_key, void *get_key_argument, SecHandle *credential, void *expiry)
{
    Credential *cred;
    int package = package_of(package_name);
    if (package == 0)
        return SEC_E_SECPKG_NOT_FOUND;

    cred = calloc(1, sizeof(Credential));
    cred->package = package;
    if (package == PACKAGE_NTLM)
    {
        SEC_WINNT_AUTH_IDENTITY_W *identity = auth_data;
        /* the logged-on user's credentials do not exist here */
        if (identity == NULL)
        {
            free(cred);
            return SEC_E_NO_CREDENTIALS;
        }
        cred->user = narrow(identity->User, (int)identity->UserLength);
        cred->domain = narrow(identity->Domain, (int)identity->DomainLength);
        cred->password = narrow(identity->Password, (int)identity->PasswordLength);
    }
    else
    {
        cred->ssl_ctx = SSL_CTX_new(TLS_client_method());
        SSL_CTX_set_max_proto_version(cred->ssl_ctx, TLS1_2_VERSION);
        SSL_CTX_set_verify(cred->ssl_ctx, SSL_VERIFY_NONE, NULL);
    }
    credential->dwLower = (uintptr_t)cred;
    credential->dwUpper = 0;
    return SEC_E_OK;
}

int32_t FreeCredentialsHandle(SecHandle *credential)
{
    Credential *cred = (Credential *)credential->dwLower;
    if (cred == NULL)
        return SEC_E_OK;
    SSL_CTX_free(cred->ssl_ctx);
    free(cred->user);
    free(cred->domain);
    free(cred->password);
    free(cred);
    credential->dwLower = 0;
    return SEC_E_OK;
}

int32_t DeleteSecurityContext(SecHandle *context)
{
    Context *ctx = (Context *)context->dwLower;
    if (ctx == NULL)
        return SEC_E_OK;
    SSL_free(ctx->ssl);
    free(ctx);
    context->dwLower = 0;
    return SEC_E_OK;
}

int32_t CompleteAuthToken(SecHandle *context, SecBufferDesc *token)
{
    return SEC_E_OK;
}

static int32_t write_token(SecBuffer *token, const void *data, uint32_t length, int32_t status)
{
    if (token == NULL || length > token->cbBuffer)
        return SEC_E_BUFFER_TOO_SMALL;
    memcpy(token->pvBuffer, data, length);
    token->cbBuffer = length;
    return status;
}

/* type 1 on the first call; type 3 from the server's type 2 on the next */
static int32_t ntlm_step(Credential *cred, Context *ctx, SecBufferDesc *input, SecBufferDesc *output)
{
    SecBuffer *token = find_buffer(output, SECBUFFER_TOKEN);
    SecBuffer *in = find_buffer(input, SECBUFFER_TOKEN);
    tSmbNtlmAuthChallenge challenge;
    tSmbNtlmAuthResponse response;
    char *user;

    if (!ctx->ntlm_started)
    {
        tSmbNtlmAuthRequest request;
        buildSmbNtlmAuthRequest(&request, cred->user, cred->domain);
        ctx->ntlm_started = 1;
        return write_token(token, &request, SmbLength(&request), SEC_I_CONTINUE_NEEDED);
    }
    if (in == NULL || in->cbBuffer < 32 || in->cbBuffer > sizeof(challenge) - sizeof(challenge.bufIndex))
        return SEC_E_INVALID_TOKEN;
    memset(&challenge, 0, sizeof(challenge));
    memcpy(&challenge, in->pvBuffer, in->cbBuffer);

    /* libntlm takes the domain from user@domain, else from the challenge */
    user = malloc(strlen(cred->user) + strlen(cred->domain) + 2);
    strcpy(user, cred->user);
    if (cred->domain[0] != 0)
    {
        strcat(user, "@");
        strcat(user, cred->domain);
    }
    buildSmbNtlmAuthResponse(&challenge, &response, user, cred->password);
    free(user);
    return write_token(token, &response, SmbLength(&response), SEC_E_OK);
}

/* feeds the server's bytes to OpenSSL and hands back its reply; the unread rest is the extra */
static int32_t tls_handshake(Context *ctx, SecBufferDesc *input, SecBufferDesc *output)
{
    SecBuffer *in = (input != NULL && input->cBuffers > 0) ? &input->pBuffers[0] : NULL;
    SecBuffer *token = find_buffer(output, SECBUFFER_TOKEN);
    int result, pending;

    if (in != NULL && in->cbBuffer > 0)
        BIO_write(ctx->in, in->pvBuffer, (int)in->cbBuffer);
    result = SSL_do_handshake(ctx->ssl);
    if (result != 1 && SSL_get_error(ctx->ssl, result) != SSL_ERROR_WANT_READ)
        return SEC_E_INTERNAL_ERROR;

    pending = (int)BIO_ctrl_pending(ctx->out);
    if (token != NULL)
    {
        token->cbBuffer = (uint32_t)pending;
        token->pvBuffer = (pending > 0) ? malloc(pending) : NULL;
        if (pending > 0)
            BIO_read(ctx->out, token->pvBuffer, pending);
    }
    if (result != 1)
        return SEC_I_CONTINUE_NEEDED;

    /* the bytes that came after the server's Finished, such as a greeting */
    pending = (int)BIO_ctrl_pending(ctx->in);
    if (pending > 0 && input != NULL && input->cBuffers > 1)
    {
        unsigned char *rest = malloc(pending);
        BIO_read(ctx->in, rest, pending);
        free(rest);
        input->pBuffers[1].BufferType = SECBUFFER_EXTRA;
        input->pBuffers[1].cbBuffer = (uint32_t)pending;
    }
    return SEC_E_OK;
}

/* a TLS client on memory BIOs; SNI carries host names only */
static void start_tls(Context *ctx, Credential *cred, const uint16_t *target)
{
    char *host = narrow(target, -1);
    unsigned char address[16];
    ctx->ssl = SSL_new(cred->ssl_ctx);
    ctx->in = BIO_new(BIO_s_mem());
    ctx->out = BIO_new(BIO_s_mem());
    SSL_set_bio(ctx->ssl, ctx->in, ctx->out);
    SSL_set_connect_state(ctx->ssl);
    if (host[0] != 0 && inet_pton(AF_INET, host, address) != 1 && inet_pton(AF_INET6, host, address) != 1)
        SSL_set_tlsext_host_name(ctx->ssl, host);
    free(host);
}

int32_t InitializeSecurityContextW(SecHandle *credential, SecHandle *context, const uint16_t *target,
    uint32_t context_req, uint32_t reserved1, uint32_t data_rep, SecBufferDesc *input, uint32_t reserved2,
    SecHandle *new_context, SecBufferDesc *output, uint32_t *context_attr, void *expiry)
{
    Credential *cred = (Credential *)credential->dwLower;
    Context *ctx;

    *context_attr = 0;
    if (context != NULL && context->dwLower != 0)
        ctx = (Context *)context->dwLower;
    else
    {
        ctx = calloc(1, sizeof(Context));
        ctx->package = cred->package;
        if (ctx->package == PACKAGE_SCHANNEL)
            start_tls(ctx, cred, target);
    }
    new_context->dwLower = (uintptr_t)ctx;
    new_context->dwUpper = 0;
    if (ctx->package == PACKAGE_NTLM)
        return ntlm_step(cred, ctx, input, output);
    return tls_handshake(ctx, input, output);
}

static int32_t query_attributes(SecHandle *context, uint32_t attribute, void *buffer)
{
    SecPkgContext_StreamSizes *sizes = buffer;
    if (attribute != SECPKG_ATTR_STREAM_SIZES)
        return SEC_E_UNSUPPORTED_FUNCTION;
    sizes->cbHeader = TLS_HEADER_SIZE;
    sizes->cbTrailer = TLS_TRAILER_SIZE;
    sizes->cbMaximumMessage = TLS_MAX_PLAINTEXT;
    sizes->cBuffers = 4;
    sizes->cbBlockSize = 16;
    return SEC_E_OK;
}

int32_t QueryContextAttributes(SecHandle *context, uint32_t attribute, void *buffer)
{
    return query_attributes(context, attribute, buffer);
}

int32_t QueryContextAttributesW(SecHandle *context, uint32_t attribute, void *buffer)
{
    return query_attributes(context, attribute, buffer);
}

/* writes the TLS record from the header buffer's start; the three sizes add up to its length */
int32_t EncryptMessage(SecHandle *context, uint32_t qop, SecBufferDesc *message, uint32_t sequence)
{
    Context *ctx = (Context *)context->dwLower;
    SecBuffer *header = find_buffer(message, SECBUFFER_STREAM_HEADER);
    SecBuffer *data = find_buffer(message, SECBUFFER_DATA);
    SecBuffer *trailer = find_buffer(message, SECBUFFER_STREAM_TRAILER);
    int length;

    if (header == NULL || data == NULL || trailer == NULL)
        return SEC_E_INVALID_TOKEN;
    if (data->cbBuffer > 0 && SSL_write(ctx->ssl, data->pvBuffer, (int)data->cbBuffer) <= 0)
        return SEC_E_INTERNAL_ERROR;
    length = (int)BIO_ctrl_pending(ctx->out);
    if ((uint32_t)length > header->cbBuffer + data->cbBuffer + trailer->cbBuffer)
        return SEC_E_BUFFER_TOO_SMALL;
    BIO_read(ctx->out, header->pvBuffer, length);
    header->cbBuffer = (uint32_t)length;
    data->cbBuffer = 0;
    trailer->cbBuffer = 0;
    return SEC_E_OK;
}

/* one whole record a call: header, plaintext in place, trailer, and the rest as extra */
int32_t DecryptMessage(SecHandle *context, SecBufferDesc *message, uint32_t sequence, uint32_t *qop)
{
    Context *ctx = (Context *)context->dwLower;
    SecBuffer *buffers = message->pBuffers;
    unsigned char *record = buffers[0].pvBuffer;
    uint32_t available = buffers[0].cbBuffer, length;
    unsigned char plain[TLS_MAX_PLAINTEXT + 2048];
    int count;

    if (available < 5 || available < 5 + (uint32_t)((record[3] << 8) | record[4]))
        return SEC_E_INCOMPLETE_MESSAGE;
    length = 5 + (uint32_t)((record[3] << 8) | record[4]);
    BIO_write(ctx->in, record, (int)length);
    count = SSL_read(ctx->ssl, plain, sizeof(plain));
    if (count <= 0)
    {
        int error = SSL_get_error(ctx->ssl, count);
        if (error != SSL_ERROR_WANT_READ && error != SSL_ERROR_ZERO_RETURN)
            return SEC_E_INTERNAL_ERROR;
        count = 0;
    }

    memcpy(record + 5, plain, count);
    buffers[0].BufferType = SECBUFFER_STREAM_HEADER;
    buffers[0].cbBuffer = 5;
    buffers[1].BufferType = SECBUFFER_DATA;
    buffers[1].pvBuffer = record + 5;
    buffers[1].cbBuffer = (uint32_t)count;
    buffers[2].BufferType = SECBUFFER_STREAM_TRAILER;
    buffers[2].pvBuffer = record + 5 + count;
    buffers[2].cbBuffer = length - 5 - (uint32_t)count;
    buffers[3].BufferType = (available > length) ? SECBUFFER_EXTRA : SECBUFFER_EMPTY;
    buffers[3].pvBuffer = (available > length) ? record + length : NULL;
    buffers[3].cbBuffer = available - length;
    return SEC_E_OK;
}
