/* 代替品：BW税控盘接口 skpc.dll 的 OperateDisk。读 EVNOLIO 发来的请求XML（business@id/body/input），
 * 按状态库（环境变量 SKPC_DB，默认 /tmp/skpc_standin.db）里的税控盘信息、空白发票库存和已开发票作答，
 * 回复 GBK 编码的 business/body/output。 */
#include "standin.h"

static const char *SCHEMA =
    "create table if not exists device(k primary key, v);"
    "insert or ignore into device values('nsrsbh','91320100MA1TEST01X'),('nsrmc','测试税控盘公司'),('skpbh','661000000001'),"
    "('kpjh','0'),('swjgdm','13201000000'),('swjgmc','测试税务局'),('fplxdm','004007026'),('qylx','01'),('blxx','00000700'),"
    "('skpkl','88888888'),('certpwd','12345678'),('lxkpsc','72'),('lxzsljje','1000000.00'),('dzkpxe','99999.99');"
    "create table if not exists stock(fplxdm, fpdm, qshm, zzhm, fpfs, syfs, lgrq, lgry);"
    "insert into stock select * from (values('004','3200194130','00000001','00000050',50,50,'20240101','管理员'),"
    "('007','3200194320','00000001','00000050',50,50,'20240101','管理员'),('026','032001900111','00000001','00000050',50,50,'20240101','管理员'))"
    " where not exists(select 1 from stock);"
    "create table if not exists fp(fplxdm, fpdm, fphm, kprq, fpzt, scbz, zfrq, zfr, qmz, jshj, ykfsje, input);"
    "create table if not exists cl(clsbdh primary key, hgzh, fdjhm, cllx, jmmx);"
    "create table if not exists xxb(xxbbh primary key, nsrsbh, zt, bill, tkrq);";

static FILE *out;

static void fail(const char *code, const char *msg)
{
    fprintf(out, "<returncode>%s</returncode><returnmsg>%s</returnmsg>", code, msg);
}

static void ok(void) { fail("0", "成功"); }

static void gpxxcx(sqlite3 *db, const char *fplxdm)
{
    char fpdm[32] = "", fphm[16] = "";
    current(db, fplxdm, fpdm, fphm);
    ok();
    fprintf(out, "<dqfpdm>%s</dqfpdm><dqfphm>%s</dqfphm>", fpdm, fphm);
    sqlite3_stmt *st;
    sqlite3_prepare_v2(db, "select fpdm, qshm, zzhm, fpfs, syfs, lgrq, lgry from stock where fplxdm=?", -1, &st, NULL);
    sqlite3_bind_text(st, 1, fplxdm, -1, SQLITE_TRANSIENT);
    char *groups = NULL; size_t gl = 0; int count = 0;
    FILE *g = open_memstream(&groups, &gl);
    while (sqlite3_step(st) == SQLITE_ROW) {
        fprintf(g, "<group xh=\"%d\"><fpdm>%s</fpdm><qshm>%s</qshm><zzhm>%s</zzhm><fpfs>%d</fpfs><syfs>%d</syfs><lgrq>%s</lgrq><lgry>%s</lgry></group>",
                ++count, sqlite3_column_text(st, 0), sqlite3_column_text(st, 1), sqlite3_column_text(st, 2),
                sqlite3_column_int(st, 3), sqlite3_column_int(st, 4), sqlite3_column_text(st, 5), sqlite3_column_text(st, 6));
    }
    fclose(g);
    sqlite3_finalize(st);
    fprintf(out, "<lgxx count=\"%d\">%s</lgxx>", count, groups);
    free(groups);
}

static void fpkj(sqlite3 *db, const char *input)
{
    char *fplxdm = tag(input, "fplxdm"), *fpdm = tag(input, "fpdm"), *fphm = tag(input, "fphm");
    char *kplx = tag(input, "kplx"), *jshj = tag(input, "jshj"), *yfpdm = tag(input, "yfpdm"), *yfphm = tag(input, "yfphm");
    char cdm[32], chm[16], kprq[16], buf[256], skm[80], jym[40];
    /* 离线限制（状态库 device 的 lxkpsc 小时、lxzsljje 元）：该票种最早一张未上传发票已超时长，或未上传金额加本张超限额时拒开 */
    const char *lx[] = { fplxdm, jshj };
    char *overtime = q1(db, "select count(*) from fp where fplxdm=? and scbz='0' and (julianday('now','localtime') - julianday(substr(kprq,1,4)||'-'||"
                            "substr(kprq,5,2)||'-'||substr(kprq,7,2)||' '||substr(kprq,9,2)||':'||substr(kprq,11,2)||':'||substr(kprq,13,2))) * 24"
                            " >= (select cast(v as real) from device where k='lxkpsc')", 1, lx);
    char *overamount = q1(db, "select total(case when cast(jshj as real) > 0 then cast(jshj as real) end) + cast(?2 as real)"
                              " > (select cast(v as real) from device where k='lxzsljje') from fp where fplxdm=?1 and scbz='0'", 2, lx);
    if (!current(db, fplxdm, cdm, chm)) fail("09D103", "发票已用完");
    else if (strcmp(cdm, fpdm) || strcmp(chm, fphm)) fail("09D108", "开票信息中的发票号码、代码不合法");
    else if (atoi(overtime)) fail("09d11f", "超过离线开票限定时长");
    else if (atoi(overamount)) fail("09d121", "超过离线开票限定金额");
    else {
        const char *blue[] = { yfpdm, yfphm };
        char *bluezt = q1(db, "select fpzt from fp where fpdm=? and fphm=?", 2, blue);
        if (strcmp(kplx, "1") == 0 && strcmp(bluezt, "0")) fail("092400", "命令中的参数有错");
        else {
            now("%Y%m%d%H%M%S", kprq, sizeof kprq);
            snprintf(buf, sizeof buf, "%s%s%s%s", fpdm, fphm, jshj, kprq);
            digest(buf, 4, skm);
            digest(buf, 2, jym);
            const char *a[] = { fplxdm, fpdm, fphm, kprq, strcmp(kplx, "1") ? "0" : "1", jshj, input };
            exec(db, "insert into fp(fplxdm, fpdm, fphm, kprq, fpzt, scbz, zfrq, zfr, qmz, jshj, ykfsje, input) values(?,?,?,?,?,'0','','','',?,'0',?)", 7, a);
            exec(db, "update stock set syfs=syfs-1 where rowid=(select rowid from stock where fplxdm=? and fpdm=? and syfs>0 limit 1)", 2, a);
            if (strcmp(kplx, "1") == 0) {
                const char *r[] = { jshj, yfpdm, yfphm };
                exec(db, "update fp set ykfsje=printf('%.2f', ykfsje + abs(?)) where fpdm=? and fphm=?", 3, r);
            }
            ok();
            fprintf(out, "<fpdm>%s</fpdm><fphm>%s</fphm><kprq>%s</kprq><skm>%s</skm><jym>%.20s</jym>", fpdm, fphm, kprq, skm, jym);
        }
        free(bluezt);
    }
    free(fplxdm); free(fpdm); free(fphm); free(kplx); free(jshj); free(yfpdm); free(yfphm); free(overtime); free(overamount);
}

/* 查询条件：发票代码 + 号码 + 号码 */
static void split_cxtj(const char *cxtj, char *fpdm, char *fphm)
{
    size_t n = strlen(cxtj);
    if (n < 16) { fpdm[0] = fphm[0] = 0; return; }
    snprintf(fpdm, 32, "%.*s", (int)(n - 16), cxtj);
    snprintf(fphm, 16, "%.8s", cxtj + n - 16);
}

static void fpcx(sqlite3 *db, const char *input)
{
    char *cxfs = tag(input, "cxfs"), *cxlx = tag(input, "cxlx"), *cxtj = tag(input, "cxtj"), *fplxdm = tag(input, "fplxdm");
    sqlite3_stmt *st;
    if (strcmp(cxfs, "1") == 0) {
        /* 未上传发票 */
        sqlite3_prepare_v2(db, "select fpdm, fphm, kprq, qmz, jshj from fp where fplxdm=? and scbz='0' order by rowid", -1, &st, NULL);
        sqlite3_bind_text(st, 1, fplxdm, -1, SQLITE_TRANSIENT);
        char *groups = NULL; size_t gl = 0; int count = 0;
        FILE *g = open_memstream(&groups, &gl);
        while (sqlite3_step(st) == SQLITE_ROW) {
            const char *kprq = (const char *)sqlite3_column_text(st, 2);
            fprintf(g, "<group xh=\"%d\"><fpdm>%s</fpdm><fphm>%s</fphm><kprq>%.8s</kprq><kpsj>%s</kpsj><qmz>%s</qmz><hjje>%s</hjje></group>",
                    ++count, sqlite3_column_text(st, 0), sqlite3_column_text(st, 1), kprq, kprq + 8, sqlite3_column_text(st, 3), sqlite3_column_text(st, 4));
        }
        fclose(g);
        sqlite3_finalize(st);
        if (count == 0) fail("09D106", "发票不存在");
        else { ok(); fprintf(out, "<fpxx count=\"%d\">%s</fpxx>", count, groups); }
        free(groups);
    } else {
        char fpdm[32], fphm[16];
        split_cxtj(cxtj, fpdm, fphm);
        sqlite3_prepare_v2(db, "select fpzt, scbz, kprq, zfrq, zfr, qmz, ykfsje, input, jshj from fp where fpdm=? and fphm=?", -1, &st, NULL);
        sqlite3_bind_text(st, 1, fpdm, -1, SQLITE_TRANSIENT);
        sqlite3_bind_text(st, 2, fphm, -1, SQLITE_TRANSIENT);
        if (sqlite3_step(st) != SQLITE_ROW) fail("09D106", "发票不存在");
        else {
            const char *kprq = (const char *)sqlite3_column_text(st, 2), *input0 = (const char *)sqlite3_column_text(st, 7);
            char buf[256], skm[80], jym[40];
            snprintf(buf, sizeof buf, "%s%s%s%s", fpdm, fphm, sqlite3_column_text(st, 8), kprq);
            digest(buf, 4, skm);
            digest(buf, 2, jym);
            ok();
            if (strcmp(cxlx, "2") == 0) {
                char *xf = tag(input0, "xhdwsbh"), *gf = tag(input0, "ghdwsbh");
                fprintf(out, "<fpqmsj>%s,%s,%s,%s,%s,%s</fpqmsj>", fpdm, fphm, kprq, sqlite3_column_text(st, 8), xf, gf);
                free(xf); free(gf);
            } else {
                char *swjgdm = dev(db, "swjgdm"), *swjgmc = dev(db, "swjgmc"), *nsrsbh = dev(db, "nsrsbh");
                /* 税控盘的记录在前（销方税号是盘的纳税人），开具时的请求内容在后（同名节点取前者） */
                fprintf(out, "<fpxx count=\"1\"><group xh=\"1\"><fpdm>%s</fpdm><fphm>%s</fphm><fpzt>%s</fpzt><scbz>%s</scbz><kprq>%.8s</kprq><kpsj>%s</kpsj>"
                        "<skm>%s</skm><jym>%.20s</jym><zfrq>%s</zfrq><zfr>%s</zfr><qmz>%s</qmz><ykfsje>%s</ykfsje><ssyf>%.6s</ssyf><swjgdm>%s</swjgdm><swjgmc>%s</swjgmc><nsrsbh>%s</nsrsbh>%s</group></fpxx>",
                        fpdm, fphm, sqlite3_column_text(st, 0), sqlite3_column_text(st, 1), kprq, kprq + 8, skm, jym,
                        sqlite3_column_text(st, 3), sqlite3_column_text(st, 4), sqlite3_column_text(st, 5), sqlite3_column_text(st, 6), kprq,
                        swjgdm, swjgmc, nsrsbh, input0);
                free(swjgdm); free(swjgmc); free(nsrsbh);
            }
        }
        sqlite3_finalize(st);
    }
    free(cxfs); free(cxlx); free(cxtj); free(fplxdm);
}

static void fpzf(sqlite3 *db, const char *input)
{
    char *fpdm = tag(input, "fpdm"), *fphm = tag(input, "fphm"), *zfr = tag(input, "zfr");
    const char *a[] = { fpdm, fphm };
    char *fpzt = q1(db, "select fpzt from fp where fpdm=? and fphm=?", 2, a);
    char *scbz = q1(db, "select scbz from fp where fpdm=? and fphm=?", 2, a);
    char zfrq[16];
    if (!*fpzt) fail("09D106", "发票不存在");
    else if (strcmp(fpzt, "0") && strcmp(fpzt, "1")) fail("09D104", "此发票已作废票处理");
    else if (strcmp(scbz, "1") == 0) fail("09D11C", "此发票已报税不能作废");
    else {
        now("%Y%m%d%H%M%S", zfrq, sizeof zfrq);
        const char *u[] = { strcmp(fpzt, "0") ? "4" : "3", zfrq, zfr, fpdm, fphm };
        exec(db, "update fp set fpzt=?, zfrq=?, zfr=? where fpdm=? and fphm=?", 5, u);
        ok();
        fprintf(out, "<zfrq>%s</zfrq><zffs>1</zffs>", zfrq);
    }
    free(fpdm); free(fphm); free(zfr); free(fpzt); free(scbz);
}

static void fpsc(sqlite3 *db, const char *input)
{
    char *fplxdm = tag(input, "fplxdm"), *czlx = tag(input, "czlx"), *fpmx = tag(input, "fpmx");
    if (strcmp(czlx, "1") == 0) {
        /* 上传回执 "发票代码,发票号码" 写回 */
        char fpdm[32] = "", fphm[16] = "";
        sscanf(fpmx, "%31[^,],%15s", fpdm, fphm);
        const char *a[] = { fpdm, fphm };
        exec(db, "update fp set scbz='1' where fpdm=? and fphm=?", 2, a);
        ok();
        fprintf(out, "<fpzs>%d</fpzs><fpmx></fpmx>", sqlite3_changes(db));
    } else {
        const char *a[] = { fplxdm };
        char *count = q1(db, "select count(*) from fp where fplxdm=? and scbz='0'", 1, a);
        ok();
        if (strcmp(czlx, "0") == 0 && atoi(count) > 0) {
            char *mx = q1(db, "select fpdm||','||fphm||','||jshj||','||(case qmz when '' then '          ' else qmz end) from fp where fplxdm=? and scbz='0' order by rowid limit 1", 1, a);
            fprintf(out, "<fpzs>1</fpzs><fpmx>%s</fpmx>", mx);
            free(mx);
        } else {
            fprintf(out, "<fpzs>%s</fpzs><fpmx></fpmx>", strcmp(czlx, "0") == 0 ? "0" : count);
        }
        free(count);
    }
    free(fplxdm); free(czlx); free(fpmx);
}

int OperateDisk(const char *xml, char *retXml)
{
    sqlite3 *db = db_open("SKPC_DB", "/tmp/skpc_standin.db", SCHEMA);
    char id[32], dqsz[16];
    char *body = NULL; size_t bl = 0;
    char *input = tag(xml, "input");
    char *skpkl = tag(input, "skpkl");
    char *pwd = dev(db, "skpkl");
    attr(xml, "id", id, sizeof id);
    out = open_memstream(&body, &bl);
    if (strlen(skpkl) != 8) fail("02000005", "税控盘口令长度错误");
    else if (strcmp(skpkl, pwd)) fail("00000006", "税控盘口令错误");
    else if (strcmp(id, "SKPXXCX") == 0) {
        const char *ks[] = { "skpbh", "nsrsbh", "nsrmc", "swjgdm", "swjgmc", "fplxdm", "kpjh", "qylx", "blxx" };
        ok();
        for (int i = 0; i < 9; i++) { char *v = dev(db, ks[i]); fprintf(out, "<%s>%s</%s>", ks[i], v, ks[i]); free(v); }
        now("%Y%m%d%H%M%S", dqsz, sizeof dqsz);
        fprintf(out, "<dqsz>%s</dqsz>", dqsz);
    } else {
        char *fplxdm = tag(input, "fplxdm"), *types = dev(db, "fplxdm");
        int known = 0;
        for (size_t i = 0; *fplxdm && i + 3 <= strlen(types); i += 3) known |= strncmp(types + i, fplxdm, 3) == 0;
        if (!known) fail("09D110", "发票类型错误、发票类型不存在");
        else if (strcmp(id, "JKSJCX") == 0) {
            char *a = dev(db, "lxkpsc"), *b = dev(db, "lxzsljje"), *c = dev(db, "dzkpxe");
            ok();
            fprintf(out, "<ptlx>1</ptlx><ptxh>%s01</ptxh><lxkpsc>%s</lxkpsc><lxzsljje>%s</lxzsljje><dzkpxe>%s</dzkpxe>", fplxdm, a, b, c);
            free(a); free(b); free(c);
        }
        else if (strcmp(id, "GPXXCX") == 0) gpxxcx(db, fplxdm);
        else if (strcmp(id, "FPKJ") == 0) fpkj(db, input);
        else if (strcmp(id, "FPCX") == 0) fpcx(db, input);
        else if (strcmp(id, "FPZF") == 0) fpzf(db, input);
        else if (strcmp(id, "FPSC") == 0) fpsc(db, input);
        else if (strcmp(id, "FPGX") == 0) {
            char *fpdm = tag(input, "fpdm"), *fphm = tag(input, "fphm"), *qmz = tag(input, "qmz");
            const char *a[] = { qmz, fpdm, fphm };
            exec(db, "update fp set qmz=? where fpdm=? and fphm=?", 3, a);
            if (sqlite3_changes(db) == 1) ok(); else fail("09D106", "发票不存在");
            free(fpdm); free(fphm); free(qmz);
        }
        else fail("092000", "非法的命令代码");
        free(fplxdm); free(types);
    }
    fclose(out);
    char *reply = malloc(bl + 256);
    sprintf(reply, "<?xml version=\"1.0\" encoding=\"gbk\"?><business id=\"%s\"><body><output>%s</output></body></business>", id, body);
    to_gbk(reply, retXml, 1024 * 1024);
    free(reply); free(body); free(input); free(skpkl); free(pwd);
    sqlite3_close(db);
    return 0;
}
