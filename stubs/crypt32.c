/* Stand-in for crypt32.dll, built as libcrypt32.so: CryptQueryObject, CertGetCertificateContextProperty
   and CertFreeCertificateContext for a serialized certificate (CERT_QUERY_CONTENT_FLAG_SERIALIZED_CERT
   in a binary blob). Its property elements are { DWORD id; DWORD encoding; DWORD length; BYTE
   value[length] }, the certificate in property 32. Property 2, CERT_KEY_PROV_INFO_PROP_ID, is held as
   seven DWORDs (offset of the container name, offset of the provider name, provider type, flags,
   parameter count, parameter offset, key spec) with the UTF-16LE names at their offsets, and is handed
   out as a CRYPT_KEY_PROV_INFO without provider parameters. Any other input fails. As TokenProperty
   declares it, CryptQueryObject takes the CRYPTOAPI_BLOB by value. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t cbData; uint8_t *pbData; } CRYPTOAPI_BLOB;

typedef struct {
    uint32_t dwCertEncodingType;
    uint8_t *pbCertEncoded;
    uint32_t cbCertEncoded;
    void *pCertInfo, *hCertStore;
    CRYPTOAPI_BLOB serialized;   /* the stand-in's copy of the property elements */
} CERT_CONTEXT;

typedef struct {
    uint16_t *pwszContainerName, *pwszProvName;
    uint32_t dwProvType, dwFlags, cProvParam;
    void *rgProvParam;
    uint32_t dwKeySpec;
} CRYPT_KEY_PROV_INFO;

#define CRYPT_E_NO_MATCH ((int)0x80092009)

/* Whether the blob is made of whole property elements; *value and *length locate property id (length -1 when absent). */
static int find_property(CRYPTOAPI_BLOB blob, uint32_t id, const uint8_t **value, int64_t *length)
{
    uint32_t at = 0, header[3];
    *length = -1;
    while (blob.cbData - at >= 12) {
        memcpy(header, blob.pbData + at, 12);
        if (header[2] > blob.cbData - at - 12) return 0;
        if (header[0] == id) { *value = blob.pbData + at + 12; *length = header[2]; }
        at += 12 + header[2];
    }
    return at == blob.cbData;
}

int CryptQueryObject(uint32_t dwObjectType, CRYPTOAPI_BLOB pvObject, uint32_t dwExpectedContentTypeFlags,
                     uint32_t dwExpectedFormatTypeFlags, uint32_t dwFlags, void *pdwMsgAndCertEncodingType,
                     void *pdwContentType, void *pdwFormatType, void *phCertStore, void *phMsg, CERT_CONTEXT **ppvContext)
{
    const uint8_t *certificate;
    int64_t length;
    if (dwObjectType != 2 || !(dwExpectedContentTypeFlags & 1 << 5) || !(dwExpectedFormatTypeFlags & 2) ||
        !find_property(pvObject, 32, &certificate, &length) || length < 0) {
        errno = CRYPT_E_NO_MATCH;
        return 0;
    }
    CERT_CONTEXT *context = calloc(1, sizeof *context);
    context->dwCertEncodingType = 1;   /* X509_ASN_ENCODING */
    context->serialized.cbData = pvObject.cbData;
    context->serialized.pbData = malloc(pvObject.cbData);
    memcpy(context->serialized.pbData, pvObject.pbData, pvObject.cbData);
    context->pbCertEncoded = context->serialized.pbData + (certificate - pvObject.pbData);
    context->cbCertEncoded = (uint32_t)length;
    *ppvContext = context;
    return 1;
}

static size_t name_length(const uint8_t *value, int64_t length, uint32_t offset)   /* in UTF-16 units */
{
    size_t n = 0;
    while (offset + 2 * n + 1 < (uint64_t)length && (value[offset + 2 * n] || value[offset + 2 * n + 1])) n++;
    return n;
}

int CertGetCertificateContextProperty(const CERT_CONTEXT *pCertContext, uint32_t dwPropId, void *pvData, uint32_t *pcbData)
{
    const uint8_t *value;
    int64_t length;
    uint32_t fields[7];
    find_property(pCertContext->serialized, dwPropId, &value, &length);
    if (dwPropId != 2 || length < (int64_t)sizeof fields) {
        errno = CRYPT_E_NO_MATCH;
        return 0;
    }
    memcpy(fields, value, sizeof fields);
    size_t container = name_length(value, length, fields[0]), provider = name_length(value, length, fields[1]);
    uint32_t needed = (uint32_t)(sizeof(CRYPT_KEY_PROV_INFO) + (container + provider + 2) * 2);
    if (pvData && *pcbData < needed) {
        *pcbData = needed;
        return 0;
    }
    *pcbData = needed;
    if (!pvData) return 1;
    CRYPT_KEY_PROV_INFO *info = pvData;
    info->pwszContainerName = (uint16_t *)(info + 1);
    info->pwszProvName = info->pwszContainerName + container + 1;
    memcpy(info->pwszContainerName, value + fields[0], container * 2);
    info->pwszContainerName[container] = 0;
    memcpy(info->pwszProvName, value + fields[1], provider * 2);
    info->pwszProvName[provider] = 0;
    info->dwProvType = fields[2];
    info->dwFlags = fields[3];
    info->cProvParam = 0;
    info->rgProvParam = NULL;
    info->dwKeySpec = fields[6];
    return 1;
}

int CertFreeCertificateContext(CERT_CONTEXT *pCertContext)
{
    if (pCertContext) free(pCertContext->serialized.pbData);
    free(pCertContext);
    return 1;
}
