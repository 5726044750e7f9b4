/* Stand-in for ntdsapi.dll, built as libntdsapi.so: DsBind, DsReplicaGetInfo2W and
   DsReplicaFreeInfo. DsReplicaGetInfo2W serves DS_REPL_INFO_METADATA_2_FOR_ATTR_VALUE (10) from the
   object's msDS-ReplValueMetaData values and DS_REPL_INFO_METADATA_2_FOR_OBJ (9) from its
   msDS-ReplAttributeMetaData values in the directory file named by CRUTIL_DIRECTORY: XML as a domain
   controller gives it over LDAP, "attr: text" or "attr:: base64". Strings are handed out as UTF-16,
   times as FILETIMEs, and every value in one page. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct { uint32_t parts[4]; } UUID;

typedef struct {
    WCHAR *pszAttributeName, *pszObjectDn;
    uint32_t cbData;
    uint8_t *pbData;
    FILETIME ftimeDeleted, ftimeCreated;
    uint32_t dwVersion;
    FILETIME ftimeLastOriginatingChange;
    UUID uuidLastOriginatingDsaInvocationID;
    int64_t usnOriginatingChange, usnLocalChange;
    WCHAR *pszLastOriginatingDsaDN;
} DS_REPL_VALUE_META_DATA_2;

typedef struct {
    WCHAR *pszAttributeName;
    uint32_t dwVersion;
    FILETIME ftimeLastOriginatingChange;
    UUID uuidLastOriginatingDsaInvocationID;
    int64_t usnOriginatingChange, usnLocalChange;
    WCHAR *pszLastOriginatingDsaDN;
} DS_REPL_ATTR_META_DATA_2;

typedef struct { uint32_t cNumEntries, dwEnumerationContext; DS_REPL_VALUE_META_DATA_2 rgMetaData[]; } DS_REPL_ATTR_VALUE_META_DATA_2;
typedef struct { uint32_t cNumEntries, dwReserved; DS_REPL_ATTR_META_DATA_2 rgMetaData[]; } DS_REPL_OBJ_META_DATA_2;

enum { METADATA_2_FOR_OBJ = 9, METADATA_2_FOR_ATTR_VALUE = 10 };
enum { ERROR_INVALID_PARAMETER = 87, ERROR_DS_OBJ_NOT_FOUND = 8333 };

static WCHAR *wide(const char *s)   /* UTF-8 to UTF-16 */
{
    WCHAR *w = calloc(strlen(s) + 1, sizeof(WCHAR)), *p = w;
    while (*s) {
        unsigned c = (unsigned char)*s++, more = c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 2 ? 0x0F : more == 1 ? 0x1F : 0xFF;
        while (more-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        *p++ = (WCHAR)c;
    }
    return w;
}

static char *narrow(const WCHAR *w)   /* UTF-16 to UTF-8 */
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(3 * n + 1), *p = s;
    for (; *w; w++) {
        if (*w < 0x80) *p++ = (char)*w;
        else if (*w < 0x800) { *p++ = 0xC0 | *w >> 6; *p++ = 0x80 | (*w & 0x3F); }
        else { *p++ = 0xE0 | *w >> 12; *p++ = 0x80 | (*w >> 6 & 0x3F); *p++ = 0x80 | (*w & 0x3F); }
    }
    *p = 0;
    return s;
}

static char *unbase64(const char *s)
{
    static const char digits[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    char *out = malloc(strlen(s) + 1), *p = out;
    const char *d;
    uint32_t bits = 0;
    int n = 0;
    for (; *s && *s != '='; s++) {
        if (!(d = strchr(digits, *s))) continue;
        bits = bits << 6 | (uint32_t)(d - digits);
        if ((n += 6) >= 8) { n -= 8; *p++ = (char)(bits >> n & 0xFF); }
    }
    *p = 0;
    return out;
}

/* The values of one attribute of the entry with that DN; their count, or -1 when no entry (or no file) has it. */
static int read_values(const char *dn, const char *name, char ***values)
{
    const char *path = getenv("CRUTIL_DIRECTORY");
    FILE *f = path ? fopen(path, "r") : NULL;
    char *line = NULL;
    size_t size = 0, name_length = strlen(name);
    ssize_t length;
    int count = 0, found = 0, in_entry = 0, entry_starts = 1;
    if (!f) return -1;
    *values = NULL;
    while ((length = getline(&line, &size, f)) >= 0) {
        while (length > 0 && (line[length - 1] == '\n' || line[length - 1] == '\r')) line[--length] = 0;
        if (length == 0) { entry_starts = 1; in_entry = 0; continue; }
        if (line[0] == '#') continue;
        if (entry_starts) {
            entry_starts = 0;
            in_entry = !strncasecmp(line, "dn:", 3) && !strcasecmp(line + 3 + strspn(line + 3, " "), dn);
            found |= in_entry;
        } else if (in_entry && !strncasecmp(line, name, name_length) && line[name_length] == ':') {
            char *value = line + name_length + 1;
            *values = realloc(*values, (count + 1) * sizeof **values);
            (*values)[count++] = *value == ':' ? unbase64(value + 1) : strdup(value + strspn(value, " "));
        }
    }
    free(line);
    fclose(f);
    return found ? count : -1;
}

static char *field(const char *xml, const char *tag)   /* the text of <tag>…</tag> */
{
    char open[64], close[64];
    snprintf(open, sizeof open, "<%s>", tag);
    snprintf(close, sizeof close, "</%s>", tag);
    const char *start = strstr(xml, open), *end;
    if (!start || !(end = strstr(start += strlen(open), close))) return strdup("");
    return strndup(start, (size_t)(end - start));
}

static WCHAR *wide_field(const char *xml, const char *tag)
{
    char *text = field(xml, tag);
    WCHAR *w = wide(text);
    free(text);
    return w;
}

static int64_t number_field(const char *xml, const char *tag)
{
    char *text = field(xml, tag);
    int64_t n = strtoll(text, NULL, 10);
    free(text);
    return n;
}

static FILETIME time_field(const char *xml, const char *tag)   /* 2026-11-02T10:00:00Z */
{
    char *text = field(xml, tag);
    struct tm tm = { 0 };
    FILETIME ft = { 0, 0 };
    if (sscanf(text, "%d-%d-%dT%d:%d:%d", &tm.tm_year, &tm.tm_mon, &tm.tm_mday, &tm.tm_hour, &tm.tm_min, &tm.tm_sec) == 6) {
        tm.tm_year -= 1900;
        tm.tm_mon -= 1;
        uint64_t ticks = (uint64_t)(timegm(&tm) + 11644473600LL) * 10000000ULL;
        ft.dwLowDateTime = (uint32_t)ticks;
        ft.dwHighDateTime = (uint32_t)(ticks >> 32);
    }
    free(text);
    return ft;
}

/* Mono passes the names as UTF-8 (CharSet.Auto); any name gets a handle. */
uint32_t DsBind(const char *DomainControllerName, const char *DnsDomainName, void **phDS)
{
    static int handle;
    *phDS = &handle;
    return 0;
}

uint32_t DsReplicaGetInfo2W(void *hDS, int InfoType, const WCHAR *pszObject, void *puuidForSourceDsaObjGuid,
                            const WCHAR *pszAttributeName, const WCHAR *pszValue, uint32_t dwFlags,
                            uint32_t dwEnumerationContext, void **ppInfo)
{
    if (!hDS || !pszObject || (InfoType != METADATA_2_FOR_OBJ && (InfoType != METADATA_2_FOR_ATTR_VALUE || !pszAttributeName)))
        return ERROR_INVALID_PARAMETER;
    char *dn = narrow(pszObject), **values;
    int count = read_values(dn, InfoType == METADATA_2_FOR_OBJ ? "msDS-ReplAttributeMetaData" : "msDS-ReplValueMetaData", &values);
    free(dn);
    if (count < 0) return ERROR_DS_OBJ_NOT_FOUND;

    if (InfoType == METADATA_2_FOR_OBJ) {
        DS_REPL_OBJ_META_DATA_2 *info = calloc(1, sizeof *info + count * sizeof info->rgMetaData[0]);
        for (int i = 0; i < count; i++) {
            DS_REPL_ATTR_META_DATA_2 *m = &info->rgMetaData[info->cNumEntries++];
            m->pszAttributeName = wide_field(values[i], "pszAttributeName");
            m->dwVersion = (uint32_t)number_field(values[i], "dwVersion");
            m->ftimeLastOriginatingChange = time_field(values[i], "ftimeLastOriginatingChange");
            m->usnOriginatingChange = number_field(values[i], "usnOriginatingChange");
            m->usnLocalChange = number_field(values[i], "usnLocalChange");
            m->pszLastOriginatingDsaDN = wide_field(values[i], "pszLastOriginatingDsaDN");
        }
        *ppInfo = info;
    } else {
        DS_REPL_ATTR_VALUE_META_DATA_2 *info = calloc(1, sizeof *info + count * sizeof info->rgMetaData[0]);
        char *attribute = narrow(pszAttributeName);
        info->dwEnumerationContext = 0xFFFFFFFF;   /* no further page */
        for (int i = 0; i < count; i++) {
            char *name = field(values[i], "pszAttributeName"), *hex = field(values[i], "pbData");
            if (!strcasecmp(name, attribute)) {
                DS_REPL_VALUE_META_DATA_2 *m = &info->rgMetaData[info->cNumEntries++];
                m->pszAttributeName = wide(name);
                m->pszObjectDn = wide_field(values[i], "pszObjectDn");
                m->cbData = (uint32_t)(strlen(hex) / 2);
                m->pbData = malloc(m->cbData + 1);
                for (uint32_t b = 0; b < m->cbData; b++) sscanf(hex + 2 * b, "%2hhx", &m->pbData[b]);
                m->ftimeDeleted = time_field(values[i], "ftimeDeleted");
                m->ftimeCreated = time_field(values[i], "ftimeCreated");
                m->dwVersion = (uint32_t)number_field(values[i], "dwVersion");
                m->ftimeLastOriginatingChange = time_field(values[i], "ftimeLastOriginatingChange");
                m->usnOriginatingChange = number_field(values[i], "usnOriginatingChange");
                m->usnLocalChange = number_field(values[i], "usnLocalChange");
                m->pszLastOriginatingDsaDN = wide_field(values[i], "pszLastOriginatingDsaDN");
            }
            free(name);
            free(hex);
        }
        free(attribute);
        *ppInfo = info;
    }
    for (int i = 0; i < count; i++) free(values[i]);
    free(values);
    return 0;
}

void DsReplicaFreeInfo(int InfoType, void *pInfo)
{
    if (pInfo && InfoType == METADATA_2_FOR_OBJ) {
        DS_REPL_OBJ_META_DATA_2 *info = pInfo;
        for (uint32_t i = 0; i < info->cNumEntries; i++) {
            free(info->rgMetaData[i].pszAttributeName);
            free(info->rgMetaData[i].pszLastOriginatingDsaDN);
        }
    } else if (pInfo && InfoType == METADATA_2_FOR_ATTR_VALUE) {
        DS_REPL_ATTR_VALUE_META_DATA_2 *info = pInfo;
        for (uint32_t i = 0; i < info->cNumEntries; i++) {
            free(info->rgMetaData[i].pszAttributeName);
            free(info->rgMetaData[i].pszObjectDn);
            free(info->rgMetaData[i].pbData);
            free(info->rgMetaData[i].pszLastOriginatingDsaDN);
        }
    }
    free(pInfo);
}
