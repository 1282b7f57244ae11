/* Stand-in for the INI functions of the Win32 kernel32.dll (GetPrivateProfileString,
 * WritePrivateProfileString, WritePrivateProfileSection), which Mono on Linux does not have.
 * Only the forms that the code declares through [DllImport]: the A forms (Mono passes ANSI
 * strings as UTF-8) and the W forms of Get/WritePrivateProfileString (UTF-16).
 * Reads and writes real INI files: sections and keys match without regard to case, a value is
 * trimmed and loses one pair of enclosing quotes, the default loses its trailing blanks, and the
 * return values are those of Win32. A backslash in a file name is taken as a path separator. */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;

static pthread_mutex_t ini_lock = PTHREAD_MUTEX_INITIALIZER;

typedef struct { char **line; size_t n, cap; int crlf; } ini_t;

static char *path_of(const char *file)
{
    char *p = strdup(file), *c;
    for (c = p; *c; c++) if (*c == '\\') *c = '/';
    return p;
}

static void add_line(ini_t *t, size_t at, char *s)
{
    if (t->n == t->cap) { t->cap = t->cap ? t->cap * 2 : 16; t->line = realloc(t->line, t->cap * sizeof(char *)); }
    memmove(t->line + at + 1, t->line + at, (t->n - at) * sizeof(char *));
    t->line[at] = s;
    t->n++;
}

static void del_line(ini_t *t, size_t at)
{
    free(t->line[at]);
    memmove(t->line + at, t->line + at + 1, (t->n - at - 1) * sizeof(char *));
    t->n--;
}

/* Loads the file as lines (without their ends); 0 if it can't be read. */
static int ini_load(const char *file, ini_t *t)
{
    char *p, *buf, *s, *e;
    FILE *f;
    long len;
    memset(t, 0, sizeof *t);
    t->crlf = 1;
    if (!file) return 0;
    p = path_of(file);
    f = fopen(p, "rb");
    free(p);
    if (!f) return 0;
    fseek(f, 0, SEEK_END); len = ftell(f); fseek(f, 0, SEEK_SET);
    buf = malloc(len + 1);
    len = (long)fread(buf, 1, len, f);
    fclose(f);
    buf[len] = 0;
    s = buf;
    if (len >= 3 && !memcmp(s, "\xEF\xBB\xBF", 3)) s += 3;
    t->crlf = len == 0 || strstr(s, "\r\n") != NULL;
    while (*s) {
        e = strchr(s, '\n');
        if (!e) e = s + strlen(s);
        add_line(t, t->n, strndup(s, e - s - (e > s && e[-1] == '\r')));
        s = *e ? e + 1 : e;
    }
    free(buf);
    return 1;
}

static int ini_save(const char *file, ini_t *t)
{
    char *p = path_of(file);
    FILE *f = fopen(p, "wb");
    size_t i;
    free(p);
    if (!f) return 0;
    for (i = 0; i < t->n; i++) fprintf(f, "%s%s", t->line[i], t->crlf ? "\r\n" : "\n");
    return fclose(f) == 0;
}

static void ini_free(ini_t *t)
{
    size_t i;
    for (i = 0; i < t->n; i++) free(t->line[i]);
    free(t->line);
}

/* Trimmed copy of s[0..n). */
static char *trim(const char *s, size_t n)
{
    while (n && isspace((unsigned char)*s)) { s++; n--; }
    while (n && isspace((unsigned char)s[n - 1])) n--;
    return strndup(s, n);
}

/* The section name of a "[name]" line, or NULL. */
static char *section_of(const char *l)
{
    const char *e;
    while (isspace((unsigned char)*l)) l++;
    if (*l != '[' || !(e = strchr(l, ']'))) return NULL;
    return trim(l + 1, e - l - 1);
}

/* The key of a key line ("key=value" or a bare "key"), or NULL for blanks and comments. */
static char *key_of(const char *l)
{
    const char *eq = strchr(l, '=');
    char *k = trim(l, eq ? (size_t)(eq - l) : strlen(l));
    if (!*k || *k == ';') { free(k); return NULL; }
    return k;
}

/* Index of the header line of the section, or -1. */
static long find_section(ini_t *t, const char *sec)
{
    size_t i;
    for (i = 0; i < t->n; i++) {
        char *s = section_of(t->line[i]);
        int hit = s && !strcasecmp(s, sec);
        free(s);
        if (hit) return (long)i;
    }
    return -1;
}

/* One past the last line of the section that starts at header h. */
static size_t section_end(ini_t *t, long h)
{
    size_t i;
    for (i = h + 1; i < t->n; i++) {
        char *s = section_of(t->line[i]);
        free(s);
        if (s) break;
    }
    return i;
}

/* Index of the key's line in the section at h, or -1. */
static long find_key(ini_t *t, long h, const char *key)
{
    size_t i, end = section_end(t, h);
    for (i = h + 1; i < end; i++) {
        char *k = key_of(t->line[i]);
        int hit = k && !strcasecmp(k, key);
        free(k);
        if (hit) return (long)i;
    }
    return -1;
}

/* Appends s and its NUL to the growing list r (for section and key lists). */
static void list_add(char **r, size_t *len, const char *s)
{
    size_t n = strlen(s) + 1;
    *r = realloc(*r, *len + n + 1);
    memcpy(*r + *len, s, n);
    *len += n;
}

/* The text GetPrivateProfileString gives, in UTF-8, with its length: the value (or the
 * default), or with no key the section's keys, or with no section the section names; a list
 * is a run of NUL-terminated strings. *list tells which. */
static char *ini_get(const char *sec, const char *key, const char *def, const char *file, size_t *len, int *list)
{
    ini_t t;
    char *r = NULL;
    long h, k;
    size_t i, end;
    *len = 0;
    *list = !sec || !key;
    pthread_mutex_lock(&ini_lock);
    ini_load(file, &t);
    if (!sec) {
        for (i = 0; i < t.n; i++) {
            char *s = section_of(t.line[i]);
            if (s) list_add(&r, len, s);
            free(s);
        }
    } else if (!key) {
        if ((h = find_section(&t, sec)) >= 0)
            for (i = h + 1, end = section_end(&t, h); i < end; i++) {
                char *s = key_of(t.line[i]);
                if (s) list_add(&r, len, s);
                free(s);
            }
    } else if ((h = find_section(&t, sec)) >= 0 && (k = find_key(&t, h, key)) >= 0) {
        const char *eq = strchr(t.line[k], '=');
        r = trim(eq ? eq + 1 : "", eq ? strlen(eq + 1) : 0);
        *len = strlen(r);
        if (*len >= 2 && (r[0] == '"' || r[0] == '\'') && r[*len - 1] == r[0]) {
            memmove(r, r + 1, *len - 2);
            r[*len -= 2] = 0;
        }
    } else {
        size_t n = def ? strlen(def) : 0;
        while (n && def[n - 1] == ' ') n--;
        r = strndup(def ? def : "", n);
        *len = n;
    }
    ini_free(&t);
    pthread_mutex_unlock(&ini_lock);
    if (!r) r = calloc(1, 1);
    return r;
}

/* Key NULL removes the section, value NULL removes the key, else the key is set (the section
 * and the file are made if missing). */
static int ini_write(const char *sec, const char *key, const char *val, const char *file)
{
    ini_t t;
    long h, k;
    int ok = 1, changed = 1;
    char *l;
    if (!sec || !file) return 0;
    pthread_mutex_lock(&ini_lock);
    ini_load(file, &t);
    h = find_section(&t, sec);
    if (!key || !val) {
        if (h >= 0 && !key) { size_t end = section_end(&t, h); while (end-- > (size_t)h) del_line(&t, h); }
        else if (h >= 0 && (k = find_key(&t, h, key)) >= 0) del_line(&t, k);
        else changed = 0;
    } else {
        l = malloc(strlen(key) + strlen(val) + 2);
        sprintf(l, "%s=%s", key, val);
        if (h < 0) {
            char *s = malloc(strlen(sec) + 3);
            sprintf(s, "[%s]", sec);
            add_line(&t, t.n, s);
            add_line(&t, t.n, l);
        } else if ((k = find_key(&t, h, key)) >= 0) {
            free(t.line[k]);
            t.line[k] = l;
        } else {
            size_t at = section_end(&t, h);
            while (at > (size_t)h + 1 && !*t.line[at - 1]) at--;
            add_line(&t, at, l);
        }
    }
    if (changed) ok = ini_save(file, &t);
    ini_free(&t);
    pthread_mutex_unlock(&ini_lock);
    return ok;
}

/* Copies the result into a caller's buffer of size units as Win32 does: a value is cut to
 * size-1 and NUL-terminated; a list ends with an extra NUL and, when cut, returns size-2. */
#define COPY_OUT(T, out, size, src, n, list, ret)                                   \
    do {                                                                            \
        if (!(out) || (size) == 0) { ret = 0; break; }                              \
        if (!(list)) {                                                              \
            size_t c = (n) < (size) - 1 ? (n) : (size) - 1;                         \
            memcpy(out, src, c * sizeof(T)); (out)[c] = 0; ret = (uint32_t)c;       \
        } else if ((n) + 1 <= (size)) {                                             \
            memcpy(out, src, (n) * sizeof(T)); (out)[n] = 0; ret = (uint32_t)(n);   \
        } else if ((size) < 2) { (out)[0] = 0; ret = 0; }                           \
        else {                                                                      \
            memcpy(out, src, ((size) - 2) * sizeof(T));                             \
            (out)[(size) - 2] = 0; (out)[(size) - 1] = 0; ret = (uint32_t)((size) - 2); \
        }                                                                           \
    } while (0)

uint32_t GetPrivateProfileStringA(const char *sec, const char *key, const char *def, char *out, uint32_t size, const char *file)
{
    size_t n, c;
    int list;
    uint32_t ret;
    char *r = ini_get(sec, key, def, file, &n, &list);
    if (!list && n > size - 1 && size) {
        /* A value cut short keeps whole UTF-8 characters. */
        for (c = size - 1; c && ((unsigned char)r[c] & 0xC0) == 0x80; c--) ;
        n = c;
        if (out) { memcpy(out, r, n); out[n] = 0; }
        free(r);
        return (uint32_t)n;
    }
    COPY_OUT(char, out, (size_t)size, r, n, list, ret);
    free(r);
    return ret;
}

int WritePrivateProfileStringA(const char *sec, const char *key, const char *val, const char *file)
{
    return ini_write(sec, key, val, file);
}

/* Replaces the section's lines with the NUL-separated strings in s ("key=value" or any text).
 * Mono passes a managed string with a single NUL at its end, so the list ends there. */
int WritePrivateProfileSectionA(const char *sec, const char *s, const char *file)
{
    ini_t t;
    long h;
    size_t at;
    int ok;
    if (!sec || !file) return 0;
    pthread_mutex_lock(&ini_lock);
    ini_load(file, &t);
    h = find_section(&t, sec);
    if (h < 0) {
        char *l = malloc(strlen(sec) + 3);
        sprintf(l, "[%s]", sec);
        h = (long)t.n;
        add_line(&t, t.n, l);
    }
    at = section_end(&t, h);
    while (at > (size_t)h + 1) del_line(&t, --at);
    if (s && *s) add_line(&t, h + 1, strdup(s));
    ok = ini_save(file, &t);
    ini_free(&t);
    pthread_mutex_unlock(&ini_lock);
    return ok;
}

/* UTF-16 <-> UTF-8 for the W forms. */
static char *to_utf8(const WCHAR *w)
{
    size_t n = 0, i, o = 0;
    char *s;
    if (!w) return NULL;
    while (w[n]) n++;
    s = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) s[o++] = (char)c;
        else if (c < 0x800) { s[o++] = 0xC0 | c >> 6; s[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { s[o++] = 0xE0 | c >> 12; s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
        else { s[o++] = 0xF0 | c >> 18; s[o++] = 0x80 | (c >> 12 & 0x3F); s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
    }
    s[o] = 0;
    return s;
}

/* Converts n bytes of UTF-8 (NULs kept) to UTF-16; *m gets the length in units. */
static WCHAR *to_utf16(const char *s, size_t n, size_t *m)
{
    WCHAR *w = malloc((n + 1) * sizeof(WCHAR));
    size_t i = 0, o = 0;
    while (i < n) {
        unsigned char b = s[i];
        uint32_t c;
        int k = b < 0x80 ? 0 : b >= 0xF0 ? 3 : b >= 0xE0 ? 2 : b >= 0xC0 ? 1 : 0;
        c = k == 0 ? b : b & (0x3F >> k);
        for (i++; k-- > 0 && i < n; i++) c = c << 6 | (s[i] & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; w[o++] = 0xD800 | c >> 10; w[o++] = 0xDC00 | (c & 0x3FF); }
        else w[o++] = (WCHAR)c;
    }
    w[o] = 0;
    *m = o;
    return w;
}

uint32_t GetPrivateProfileStringW(const WCHAR *sec, const WCHAR *key, const WCHAR *def, WCHAR *out, uint32_t size, const WCHAR *file)
{
    char *s = to_utf8(sec), *k = to_utf8(key), *d = to_utf8(def), *f = to_utf8(file), *r;
    size_t n, m;
    int list;
    uint32_t ret;
    WCHAR *w;
    r = ini_get(s, k, d, f, &n, &list);
    w = to_utf16(r, n, &m);
    COPY_OUT(WCHAR, out, (size_t)size, w, m, list, ret);
    free(s); free(k); free(d); free(f); free(r); free(w);
    return ret;
}

int WritePrivateProfileStringW(const WCHAR *sec, const WCHAR *key, const WCHAR *val, const WCHAR *file)
{
    char *s = to_utf8(sec), *k = to_utf8(key), *v = to_utf8(val), *f = to_utf8(file);
    int ok = ini_write(s, k, v, f);
    free(s); free(k); free(v); free(f);
    return ok;
}
