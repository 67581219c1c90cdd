/* Stand-in for the Windows crypt32 library: the functions that Allabex.Cryptography's CApi imports,
 * done over OpenSSL's libcrypto. Built into libcrypt32.so by crypt32.targets. Errors are left in
 * errno, which .NET reads as the last P/Invoke error (GetLastError). */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/cms.h>
#include <openssl/x509.h>

typedef uint32_t DWORD;
typedef struct { DWORD cbData; unsigned char *pbData; } BLOB;
typedef struct { char *pszObjId; BLOB Parameters; } ALGORITHM_IDENTIFIER;
typedef struct { DWORD cbData; unsigned char *pbData; DWORD cUnusedBits; } BIT_BLOB;
typedef struct { DWORD dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct {
    DWORD dwVersion; BLOB SerialNumber; ALGORITHM_IDENTIFIER SignatureAlgorithm; BLOB Issuer;
    FILETIME NotBefore, NotAfter; BLOB Subject;
    struct { ALGORITHM_IDENTIFIER Algorithm; BIT_BLOB PublicKey; } SubjectPublicKeyInfo;
    BIT_BLOB IssuerUniqueId, SubjectUniqueId; DWORD cExtension; void *rgExtension;
} CERT_INFO;
typedef struct {
    DWORD dwCertEncodingType; unsigned char *pbCertEncoded; DWORD cbCertEncoded;
    CERT_INFO *pCertInfo; void *hCertStore;
} CERT_CONTEXT;

#define CMSG_TYPE_PARAM 1
#define CMSG_CERT_COUNT_PARAM 11
#define CMSG_CERT_PARAM 12
#define CMSG_SIGNED 2
#define CERT_NAME_STR_REVERSE_FLAG 0x02000000
#define ERROR_MORE_DATA 234
#define E_INVALIDARG 0x80070057
#define CRYPT_E_INVALID_INDEX 0x80091008
#define CRYPT_E_INVALID_MSG_TYPE 0x8009200A
#define CRYPT_E_ASN1_BADTAG 0x8009310B

/* A decoded message: the bytes given so far, then its type and certificates. */
typedef struct { unsigned char *data; long len; DWORD type; STACK_OF(X509) *certs; } MSG;

static int fail(DWORD code) { errno = (int)code; return 0; }

void *CryptMsgOpenToDecode(DWORD enc, DWORD flags, DWORD type, void *prov, void *recipient, void *stream)
{
    return calloc(1, sizeof(MSG));
}

int CryptMsgUpdate(MSG *m, const unsigned char *pb, DWORD cb, int final)
{
    unsigned char *data = realloc(m->data, m->len + cb);
    if (!data) return fail(ENOMEM);
    memcpy(data + m->len, pb, cb);
    m->data = data; m->len += cb;
    if (!final) return 1;

    const unsigned char *p = m->data;
    CMS_ContentInfo *cms = d2i_CMS_ContentInfo(NULL, &p, m->len);
    if (!cms) return fail(CRYPT_E_ASN1_BADTAG);
    /* CMSG_DATA .. CMSG_ENCRYPTED are 1..6 in the order of these content types. */
    static const int types[] = { NID_pkcs7_data, NID_pkcs7_signed, NID_pkcs7_enveloped,
        NID_pkcs7_signedAndEnveloped, NID_pkcs7_digest, NID_pkcs7_encrypted };
    int nid = OBJ_obj2nid(CMS_get0_type(cms));
    for (DWORD i = 0; i < 6; i++) if (types[i] == nid) m->type = i + 1;
    if (m->type == CMSG_SIGNED) m->certs = CMS_get1_certs(cms);
    CMS_ContentInfo_free(cms);
    return 1;
}

/* Hands out a value as CryptoAPI does: its size alone when pv is NULL, else the value if it fits. */
static int put(void *pv, DWORD *pcb, const void *value, DWORD size)
{
    DWORD room = *pcb;
    *pcb = size;
    if (!pv) return 1;
    if (room < size) return fail(ERROR_MORE_DATA);
    memcpy(pv, value, size);
    return 1;
}

int CryptMsgGetParam(MSG *m, DWORD param, DWORD index, void *pv, DWORD *pcb)
{
    if (param == CMSG_TYPE_PARAM) return put(pv, pcb, &m->type, sizeof(DWORD));
    if (param != CMSG_CERT_COUNT_PARAM && param != CMSG_CERT_PARAM) return fail(E_INVALIDARG);
    if (m->type != CMSG_SIGNED) return fail(CRYPT_E_INVALID_MSG_TYPE);
    DWORD count = m->certs ? sk_X509_num(m->certs) : 0;
    if (param == CMSG_CERT_COUNT_PARAM) return put(pv, pcb, &count, sizeof(DWORD));
    if (index >= count) return fail(CRYPT_E_INVALID_INDEX);
    unsigned char *der = NULL;
    int size = i2d_X509(sk_X509_value(m->certs, index), &der);
    int ok = put(pv, pcb, der, size);
    OPENSSL_free(der);
    return ok;
}

int CryptMsgClose(MSG *m)
{
    if (m) {
        sk_X509_pop_free(m->certs, X509_free);
        free(m->data);
        free(m);
    }
    return 1;
}

/* The context, its CERT_INFO (only the subject is filled) and both encodings live in one block. */
CERT_CONTEXT *CertCreateCertificateContext(DWORD enc, const unsigned char *pb, DWORD cb)
{
    const unsigned char *p = pb;
    X509 *cert = d2i_X509(NULL, &p, cb);
    if (!cert) { fail(CRYPT_E_ASN1_BADTAG); return NULL; }
    int subjectSize = i2d_X509_NAME(X509_get_subject_name(cert), NULL);
    struct { CERT_CONTEXT context; CERT_INFO info; } *c = calloc(1, sizeof(*c) + cb + subjectSize);
    if (c) {
        unsigned char *bytes = (unsigned char *)(c + 1);
        c->context = (CERT_CONTEXT){ enc, memcpy(bytes, pb, cb), cb, &c->info, NULL };
        c->info.Subject = (BLOB){ subjectSize, bytes + cb };
        unsigned char *subject = bytes + cb;
        i2d_X509_NAME(X509_get_subject_name(cert), &subject);
    }
    X509_free(cert);
    return c ? &c->context : NULL;
}

int CertFreeCertificateContext(CERT_CONTEXT *c)
{
    free(c);
    return 1;
}

static const struct { int nid; const char *key; } keys[] = {
    { NID_commonName, "CN" }, { NID_localityName, "L" }, { NID_organizationName, "O" },
    { NID_organizationalUnitName, "OU" }, { NID_countryName, "C" }, { NID_stateOrProvinceName, "S" },
    { NID_streetAddress, "STREET" }, { NID_title, "T" }, { NID_givenName, "G" }, { NID_initials, "I" },
    { NID_surname, "SN" }, { NID_domainComponent, "DC" }, { NID_serialNumber, "SERIALNUMBER" },
    { NID_pkcs9_emailAddress, "E" } };

static void put_entry(BIO *out, const X509_NAME_ENTRY *e)
{
    const ASN1_OBJECT *obj = X509_NAME_ENTRY_get_object(e);
    int nid = OBJ_obj2nid(obj);
    const char *key = NULL;
    char oid[128];
    for (size_t i = 0; i < sizeof(keys) / sizeof(*keys); i++) if (keys[i].nid == nid) key = keys[i].key;
    if (!key) { OBJ_obj2txt(oid, sizeof(oid), obj, 1); BIO_puts(out, "OID."); key = oid; }
    BIO_printf(out, "%s=", key);

    unsigned char *value = NULL;
    int n = ASN1_STRING_to_UTF8(&value, X509_NAME_ENTRY_get_data(e));
    if (n < 0) n = 0;
    /* Values that are empty, edged with spaces or hold a special character are quoted. */
    int quote = n == 0 || value[0] == ' ' || value[n - 1] == ' ' || strpbrk((char *)value, ",+=\"\r\n<>#;");
    if (quote) BIO_puts(out, "\"");
    for (int i = 0; i < n; i++) {
        if (value[i] == '"') BIO_puts(out, "\"");
        BIO_write(out, value + i, 1);
    }
    if (quote) BIO_puts(out, "\"");
    OPENSSL_free(value);
}

/* The name as an X.500 string ("C=RU, O=..., CN=..."), in UTF-16; RDNs in reverse with the flag. */
DWORD CertNameToStrW(DWORD enc, const BLOB *pName, DWORD type, uint16_t *psz, DWORD csz)
{
    const unsigned char *p = pName->pbData;
    X509_NAME *name = d2i_X509_NAME(NULL, &p, pName->cbData);
    int count = name ? X509_NAME_entry_count(name) : 0;
    int *order = malloc(sizeof(int) * (count + 1)), k = 0;
    for (int i = count - 1; i >= 0 && (type & CERT_NAME_STR_REVERSE_FLAG); i--) {
        /* the attributes of one multi-valued RDN keep their order */
        int set = X509_NAME_ENTRY_set(X509_NAME_get_entry(name, i)), first = i;
        while (first > 0 && X509_NAME_ENTRY_set(X509_NAME_get_entry(name, first - 1)) == set) first--;
        for (int j = first; j <= i; j++) order[k++] = j;
        i = first;
    }
    for (; k < count; k++) order[k] = k;

    BIO *out = BIO_new(BIO_s_mem());
    for (k = 0; k < count; k++) {
        if (k > 0) BIO_puts(out, X509_NAME_ENTRY_set(X509_NAME_get_entry(name, order[k])) ==
            X509_NAME_ENTRY_set(X509_NAME_get_entry(name, order[k - 1])) ? " + " : ", ");
        put_entry(out, X509_NAME_get_entry(name, order[k]));
    }
    char *text;
    long len = BIO_get_mem_data(out, &text);

    DWORD size = 0;
    for (long i = 0; i < len; ) {
        unsigned long c = '?';
        int used = UTF8_getc((unsigned char *)text + i, len - i, &c);
        i += used > 0 ? used : 1;
        uint16_t units[2] = { c, 0 };
        int n = 1;
        if (c >= 0x10000) { units[0] = 0xD800 | (c - 0x10000) >> 10; units[1] = 0xDC00 | (c & 0x3FF); n = 2; }
        for (int j = 0; j < n; j++, size++) if (psz && size + 1 < csz) psz[size] = units[j];
    }
    if (psz && csz) { if (size + 1 > csz) size = csz - 1; psz[size] = 0; }
    BIO_free(out);
    free(order);
    X509_NAME_free(name);
    return size + 1;
}
