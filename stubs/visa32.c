/*
 * Stand-in for the VISA library (visa32) and the instruments behind it, used by the tests:
 * NI-VISA and a real instrument can't be had on the build machine. It holds only the calls
 * that src/IO/Native.cs makes.
 *
 * Its instruments are read from the text file named by VISA_STUB_INSTRUMENTS, a block per
 * resource: the resource name on a line of its own, then "query=answer" lines, e.g.
 *
 *     USB0::0x1234::0xABCD::SN100::INSTR
 *     EQUIP?=MODEL-7
 *     SN?=SN100
 *
 * A query that the block answers queues the answer and "\n" for viRead; an unknown query sets
 * bit 0x80 of the status byte; a command without '?' is taken.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef unsigned int ViStatus;
typedef unsigned int ViSession;

#define VI_SUCCESS              0x00000000u
#define VI_SUCCESS_MAX_CNT      0x3FFF0006u
#define VI_WARN_NULL_OBJECT     0x3FFF0082u
#define VI_ERROR_INV_OBJECT     0xBFFF000Eu
#define VI_ERROR_RSRC_NFOUND    0xBFFF0011u
#define VI_ERROR_TMO            0xBFFF0015u
#define VI_ERROR_NSUP_ATTR      0xBFFF001Du

#define VI_ATTR_INTF_TYPE       0x3FFF0171u
#define VI_ATTR_MANF_ID         0x3FFF00D9u
#define VI_ATTR_MODEL_CODE      0x3FFF00DFu

#define MAX_RSRC    16
#define MAX_PAIRS   16
#define MAX_SESN    64
#define TEXT_LEN    256

enum kind { FREE, MANAGER, FINDER, INSTR };

struct rsrc {
    char name[TEXT_LEN];
    int pairs;
    char query[MAX_PAIRS][TEXT_LEN];
    char answer[MAX_PAIRS][TEXT_LEN];
};

struct sesn {
    enum kind kind;
    char pattern[TEXT_LEN]; /* FINDER: the expression searched for */
    int next;               /* FINDER: the next resource to try */
    int rsrc;               /* INSTR: the resource opened */
    unsigned short stb;
    char out[4 * TEXT_LEN]; /* INSTR: answers waiting for viRead */
    size_t out_len;
};

static struct rsrc g_rsrc[MAX_RSRC];
static int g_count;
static struct sesn g_sesn[MAX_SESN];

static void trim(char *s)
{
    size_t n = strlen(s);
    while (n > 0 && isspace((unsigned char)s[n - 1]))
        s[--n] = '\0';
}

static void load(void)
{
    const char *path = getenv("VISA_STUB_INSTRUMENTS");
    char line[2 * TEXT_LEN];
    FILE *f;

    g_count = 0;
    if (path == NULL || (f = fopen(path, "r")) == NULL)
        return;
    while (fgets(line, sizeof line, f) != NULL) {
        char *eq = strchr(line, '=');
        struct rsrc *r = &g_rsrc[g_count > 0 ? g_count - 1 : 0];
        trim(line);
        if (line[0] == '\0')
            continue;
        if (eq == NULL) {
            if (g_count == MAX_RSRC)
                break;
            r = &g_rsrc[g_count++];
            snprintf(r->name, TEXT_LEN, "%s", line);
            r->pairs = 0;
        } else if (g_count > 0 && r->pairs < MAX_PAIRS) {
            *eq = '\0';
            snprintf(r->query[r->pairs], TEXT_LEN, "%s", line);
            snprintf(r->answer[r->pairs], TEXT_LEN, "%s", eq + 1);
            r->pairs++;
        }
    }
    fclose(f);
}

static ViSession add(enum kind kind)
{
    ViSession vi;
    for (vi = 1; vi <= MAX_SESN; vi++) {
        if (g_sesn[vi - 1].kind == FREE) {
            memset(&g_sesn[vi - 1], 0, sizeof g_sesn[0]);
            g_sesn[vi - 1].kind = kind;
            return vi;
        }
    }
    return 0;
}

static struct sesn *get(ViSession vi, enum kind kind)
{
    if (vi < 1 || vi > MAX_SESN || g_sesn[vi - 1].kind != kind)
        return NULL;
    return &g_sesn[vi - 1];
}

/*
 * VISA resource expressions, the part the callers use: '?' is any one character, "[...]" one
 * of a set or range, and '*' or '+' after either repeat it zero or more, or one or more times.
 * Letters match in either case.
 */
static int match(const char *p, const char *s)
{
    const char *end = p + 1;
    int min, count = 0;

    if (*p == '\0')
        return *s == '\0';
    if (*p == '[')
        end = strchr(p, ']') + 1;
    min = (*end == '+') ? 1 : (*end == '*') ? 0 : -1;

    for (;;) {
        if (min >= 0 && count >= min && match(end + 1, s))
            return 1;
        if (*s == '\0')
            return 0;
        if (*p == '[') {
            const char *c = p + 1;
            int in = 0;
            for (; c < end - 1; c++) {
                if (c[1] == '-' && c + 2 < end - 1) {
                    in |= (*s >= c[0] && *s <= c[2]);
                    c += 2;
                } else
                    in |= (tolower((unsigned char)*s) == tolower((unsigned char)*c));
            }
            if (!in)
                return 0;
        } else if (*p != '?' && tolower((unsigned char)*p) != tolower((unsigned char)*s))
            return 0;
        s++;
        count++;
        if (min < 0)
            return match(end, s);
    }
}

static ViStatus find_from(struct sesn *f, char *desc)
{
    for (; f->next < g_count; f->next++) {
        if (match(f->pattern, g_rsrc[f->next].name)) {
            strcpy(desc, g_rsrc[f->next++].name);
            return VI_SUCCESS;
        }
    }
    return VI_ERROR_RSRC_NFOUND;
}

ViStatus viOpenDefaultRM(ViSession *vi)
{
    load();
    *vi = add(MANAGER);
    return VI_SUCCESS;
}

ViStatus viFindRsrc(ViSession rm, const char *expr, ViSession *list, unsigned int *count, char *desc)
{
    struct sesn *f;
    int i;

    *list = 0;
    *count = 0;
    if (get(rm, MANAGER) == NULL)
        return VI_ERROR_INV_OBJECT;
    *list = add(FINDER);
    f = get(*list, FINDER);
    snprintf(f->pattern, TEXT_LEN, "%s", expr);
    for (i = 0; i < g_count; i++)
        *count += match(f->pattern, g_rsrc[i].name);
    return find_from(f, desc);
}

ViStatus viFindNext(ViSession list, char *desc)
{
    struct sesn *f = get(list, FINDER);
    return f == NULL ? VI_ERROR_INV_OBJECT : find_from(f, desc);
}

ViStatus viOpen(ViSession rm, const char *name, unsigned int mode, unsigned int timeout, ViSession *vi)
{
    int i;

    (void)mode;
    (void)timeout;
    *vi = 0;
    if (get(rm, MANAGER) == NULL)
        return VI_ERROR_INV_OBJECT;
    for (i = 0; i < g_count; i++) {
        if (strcasecmp(name, g_rsrc[i].name) == 0) {
            *vi = add(INSTR);
            g_sesn[*vi - 1].rsrc = i;
            return VI_SUCCESS;
        }
    }
    return VI_ERROR_RSRC_NFOUND;
}

ViStatus viClose(ViSession vi)
{
    if (vi == 0)
        return VI_WARN_NULL_OBJECT;
    if (vi > MAX_SESN || g_sesn[vi - 1].kind == FREE)
        return VI_ERROR_INV_OBJECT;
    g_sesn[vi - 1].kind = FREE;
    return VI_SUCCESS;
}

ViStatus viClear(ViSession vi)
{
    struct sesn *s = get(vi, INSTR);
    if (s == NULL)
        return VI_ERROR_INV_OBJECT;
    s->stb = 0;
    s->out_len = 0;
    return VI_SUCCESS;
}

ViStatus viReadSTB(ViSession vi, unsigned short *status)
{
    struct sesn *s = get(vi, INSTR);
    if (s == NULL)
        return VI_ERROR_INV_OBJECT;
    *status = s->stb;
    return VI_SUCCESS;
}

/* USB resources are named USB<board>::0x<vendor>::0x<product>::<serial>::INSTR. */
ViStatus viGetAttribute(ViSession vi, unsigned int attr, void *value)
{
    struct sesn *s = get(vi, INSTR);
    const char *name, *field;
    int usb;

    if (s == NULL)
        return VI_ERROR_INV_OBJECT;
    name = g_rsrc[s->rsrc].name;
    usb = strncasecmp(name, "USB", 3) == 0;
    if (attr == VI_ATTR_INTF_TYPE) {
        *(unsigned short *)value = usb ? 7 : strncasecmp(name, "GPIB", 4) == 0 ? 1 : 0;
        return VI_SUCCESS;
    }
    if (!usb || (attr != VI_ATTR_MANF_ID && attr != VI_ATTR_MODEL_CODE))
        return VI_ERROR_NSUP_ATTR;
    field = strstr(name, "::") + 2;
    if (attr == VI_ATTR_MODEL_CODE)
        field = strstr(field, "::") + 2;
    *(unsigned short *)value = (unsigned short)strtoul(field, NULL, 0);
    return VI_SUCCESS;
}

ViStatus viWrite(ViSession vi, const unsigned char *buf, unsigned int count, unsigned int *written)
{
    struct sesn *s = get(vi, INSTR);
    struct rsrc *r;
    char cmd[TEXT_LEN];
    int i;

    if (s == NULL)
        return VI_ERROR_INV_OBJECT;
    snprintf(cmd, TEXT_LEN, "%.*s", (int)count, (const char *)buf);
    trim(cmd);
    *written = count;
    if (cmd[0] == '\0' || cmd[strlen(cmd) - 1] != '?')
        return VI_SUCCESS;
    r = &g_rsrc[s->rsrc];
    for (i = 0; i < r->pairs; i++) {
        if (strcasecmp(cmd, r->query[i]) == 0) {
            s->out_len += snprintf(s->out + s->out_len, sizeof s->out - s->out_len, "%s\n", r->answer[i]);
            if (s->out_len >= sizeof s->out)
                s->out_len = sizeof s->out - 1;
            return VI_SUCCESS;
        }
    }
    s->stb |= 0x80;
    return VI_SUCCESS;
}

/* Like a USB instrument, the data carries no terminating NUL; a longer answer than count is
 * read in parts and reports VI_SUCCESS_MAX_CNT. */
ViStatus viRead(ViSession vi, unsigned char *buf, unsigned int count, unsigned int *read)
{
    struct sesn *s = get(vi, INSTR);
    size_t n;

    *read = 0;
    if (s == NULL)
        return VI_ERROR_INV_OBJECT;
    if (s->out_len == 0)
        return VI_ERROR_TMO;
    n = s->out_len < count ? s->out_len : count;
    memcpy(buf, s->out, n);
    memmove(s->out, s->out + n, s->out_len - n);
    s->out_len -= n;
    *read = (unsigned int)n;
    return s->out_len == 0 ? VI_SUCCESS : VI_SUCCESS_MAX_CNT;
}
