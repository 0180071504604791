/* 设备代替品共用：取请求XML节点、拼回复、UTF-8转GBK、状态库（SQLite）。 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <iconv.h>
#include <sqlite3.h>

/* 第一个 <name> 或 <name ...> 的内容（malloc，找不到为空串） */
static char *tag(const char *xml, const char *name)
{
    size_t n = strlen(name);
    const char *p = xml;
    while ((p = strchr(p, '<')) != NULL) {
        p++;
        if (strncmp(p, name, n) == 0 && (p[n] == '>' || p[n] == ' ' || p[n] == '/')) {
            const char *gt = strchr(p, '>');
            if (!gt) break;
            if (gt[-1] == '/') return strdup("");
            char close[128];
            snprintf(close, sizeof close, "</%s>", name);
            const char *end = strstr(gt + 1, close);
            if (!end) break;
            char *r = malloc(end - gt);
            memcpy(r, gt + 1, end - gt - 1);
            r[end - gt - 1] = 0;
            return r;
        }
    }
    return strdup("");
}

/* 属性值，如 id="FPKJ" */
static void attr(const char *xml, const char *name, char *out, size_t sz)
{
    char key[64];
    snprintf(key, sizeof key, " %s=\"", name);
    const char *p = strstr(xml, key);
    out[0] = 0;
    if (!p) return;
    p += strlen(key);
    const char *e = strchr(p, '"');
    if (!e) return;
    snprintf(out, sz, "%.*s", (int)(e - p), p);
}

static void now(const char *fmt, char *out, size_t sz)
{
    time_t t = time(NULL);
    strftime(out, sz, fmt, localtime(&t));
}

/* 回复以UTF-8拼成，写入调用方缓冲区时转为GBK并以0结尾 */
static void to_gbk(const char *utf8, char *out, size_t outsz)
{
    iconv_t cd = iconv_open("GBK", "UTF-8");
    char *in = (char *)utf8, *o = out;
    size_t inl = strlen(utf8), outl = outsz - 1;
    iconv(cd, &in, &inl, &o, &outl);
    iconv_close(cd);
    *o = 0;
}

static void from_gbk(const char *gbk, size_t len, char *out, size_t outsz)
{
    iconv_t cd = iconv_open("UTF-8", "GBK");
    char *in = (char *)gbk, *o = out;
    size_t outl = outsz - 1;
    iconv(cd, &in, &len, &o, &outl);
    iconv_close(cd);
    *o = 0;
}

static sqlite3 *db_open(const char *env, const char *def, const char *schema)
{
    const char *path = getenv(env);
    sqlite3 *db;
    sqlite3_open(path && *path ? path : def, &db);
    sqlite3_busy_timeout(db, 5000);
    sqlite3_exec(db, schema, NULL, NULL, NULL);
    return db;
}

/* 单值查询，结果malloc（无结果为空串）；参数均为文本 */
static char *q1(sqlite3 *db, const char *sql, int n, const char **args)
{
    sqlite3_stmt *st;
    char *r = NULL;
    if (sqlite3_prepare_v2(db, sql, -1, &st, NULL) == SQLITE_OK) {
        for (int i = 0; i < n; i++) sqlite3_bind_text(st, i + 1, args[i], -1, SQLITE_TRANSIENT);
        if (sqlite3_step(st) == SQLITE_ROW && sqlite3_column_text(st, 0))
            r = strdup((const char *)sqlite3_column_text(st, 0));
    }
    sqlite3_finalize(st);
    return r ? r : strdup("");
}

static void exec(sqlite3 *db, const char *sql, int n, const char **args)
{
    sqlite3_stmt *st;
    if (sqlite3_prepare_v2(db, sql, -1, &st, NULL) == SQLITE_OK) {
        for (int i = 0; i < n; i++) sqlite3_bind_text(st, i + 1, args[i], -1, SQLITE_TRANSIENT);
        sqlite3_step(st);
    }
    sqlite3_finalize(st);
}

static char *dev(sqlite3 *db, const char *k)
{
    return q1(db, "select v from device where k=?", 1, &k);
}

/* 当前可用票段（stock 表）：号码 = 起始号 + 份数 - 剩余份数 */
static int current(sqlite3 *db, const char *fplxdm, char *fpdm, char *fphm)
{
    sqlite3_stmt *st;
    int found = 0;
    sqlite3_prepare_v2(db, "select fpdm, qshm + fpfs - syfs from stock where fplxdm=? and syfs>0 order by rowid limit 1", -1, &st, NULL);
    sqlite3_bind_text(st, 1, fplxdm, -1, SQLITE_TRANSIENT);
    if (sqlite3_step(st) == SQLITE_ROW) {
        strcpy(fpdm, (const char *)sqlite3_column_text(st, 0));
        sprintf(fphm, "%08d", sqlite3_column_int(st, 1));
        found = 1;
    }
    sqlite3_finalize(st);
    return found;
}

/* 由文本算出的定长十六进制摘要（FNV-1a，n个64位段） */
static void digest(const char *s, int n, char *out)
{
    out[0] = 0;
    for (int k = 0; k < n; k++) {
        unsigned long long h = 1469598103934665603ULL + k * 1099511628211ULL;
        for (const char *p = s; *p; p++) { h ^= (unsigned char)*p; h *= 1099511628211ULL; }
        sprintf(out + strlen(out), "%016llX", h);
    }
}
