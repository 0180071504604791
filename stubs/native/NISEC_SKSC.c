/* 代替品：BW 税控服务器钥匙接口 NISEC_SKSC.dll 的 PostAndRecvEx。读 DranoRia 发来的请求
 * （business@id 为业务号，body 下为字段），按状态库（环境变量 NISEC_SKSC_DB，默认 /tmp/nisec_sksc.db）里的
 * 钥匙信息、服务器参数、空白发票库存、已开发票和红字信息表作答，回复 GBK 编码的 business/body/{returncode, returnmsg, returndata}。 */
#include "standin.h"

static const char *SCHEMA =
    "create table if not exists device(k primary key, v);"
    "insert or ignore into device values('nsrsbh','91320100MA1KEY001Z'),('keyno','499000000001'),('keypwd','12345678'),"
    "('fplxdm','004007026'),('bmbbbh','33.0'),('servletip',''),('servletport',''),('servlettype','');"
    "create table if not exists stock(fplxdm, fpdm, qshm, zzhm, fpfs, syfs, lgrq, lgry);"
    "insert into stock select * from (values('004','3200194130','00000001','00000050',50,50,'20240101','管理员'),"
    "('007','3200194320','00000001','00000050',50,50,'20240101','管理员'),('026','032001900111','00000001','00000050',50,50,'20240101','管理员'))"
    " where not exists(select 1 from stock);"
    "create table if not exists fp(fplxdm, fpdm, fphm, kprq, fpzt, zfrq, zfr, jshj, kpzdbs, input);"
    "create table if not exists ybj(fplxdm primary key, top, left);"
    "create table if not exists hzxxb(sqdh primary key, yfpdm, yfphm, xxbbh, clzt);";

static FILE *out;

static void ret(const char *code, const char *msg) { fprintf(out, "<returncode>%s</returncode><returnmsg>%s</returnmsg>", code, msg); }

static void gpxxcx(sqlite3 *db, const char *fplxdm)
{
    char fpdm[32] = "", fphm[16] = "";
    const char *a[] = { fplxdm };
    char *zsyfs = q1(db, "select ifnull(sum(syfs),0) from stock where fplxdm=?", 1, a);
    char *n = q1(db, "select count(*) from stock where fplxdm=?", 1, a);
    if (atoi(n) == 0) ret("1", "税控设备没有数据");
    else {
        current(db, fplxdm, fpdm, fphm);
        ret("0", "成功");
        fprintf(out, "<returndata><dqfpdm>%s</dqfpdm><dqfphm>%s</dqfphm><zsyfs>%s</zsyfs><lgxx count=\"%s\">", fpdm, fphm, zsyfs, n);
        sqlite3_stmt *st;
        sqlite3_prepare_v2(db, "select fpdm, qshm, zzhm, fpfs, syfs, lgrq, lgry from stock where fplxdm=?", -1, &st, NULL);
        sqlite3_bind_text(st, 1, fplxdm, -1, SQLITE_TRANSIENT);
        for (int i = 1; sqlite3_step(st) == SQLITE_ROW; i++)
            fprintf(out, "<group xh=\"%d\"><fpdm>%s</fpdm><qshm>%s</qshm><zzhm>%s</zzhm><fpfs>%d</fpfs><syfs>%d</syfs><lgrq>%s</lgrq><lgry>%s</lgry></group>",
                    i, sqlite3_column_text(st, 0), sqlite3_column_text(st, 1), sqlite3_column_text(st, 2),
                    sqlite3_column_int(st, 3), sqlite3_column_int(st, 4), sqlite3_column_text(st, 5), sqlite3_column_text(st, 6));
        sqlite3_finalize(st);
        fprintf(out, "</lgxx></returndata>");
    }
    free(zsyfs); free(n);
}

static void fpkj(sqlite3 *db, const char *body)
{
    char *fplxdm = tag(body, "fplxdm"), *kpzdbs = tag(body, "kpzdbs"), *jshj = tag(body, "jshj");
    char *kplx = tag(body, "kplx"), *yfpdm = tag(body, "yfpdm"), *yfphm = tag(body, "yfphm"), *ip = dev(db, "servletip");
    char fpdm[32], fphm[16], kprq[16], buf[256], skm[80];
    const char *blue[] = { yfpdm, yfphm };
    char *bluezt = q1(db, "select fpzt from fp where fpdm=? and fphm=?", 2, blue);
    if (!*ip) ret("1", "未设置服务器参数");
    else if (!*kpzdbs) ret("1", "开票终端标识为空");
    else if (!current(db, fplxdm, fpdm, fphm)) ret("09D103", "发票已用完");
    else if (strcmp(kplx, "1") == 0 && strcmp(bluezt, "0")) ret("092400", "命令中的参数有错");
    else {
        now("%Y%m%d%H%M%S", kprq, sizeof kprq);
        snprintf(buf, sizeof buf, "%s%s%s%s", fpdm, fphm, jshj, kprq);
        digest(buf, 4, skm);
        const char *a[] = { fplxdm, fpdm, fphm, kprq, strcmp(kplx, "1") ? "0" : "1", jshj, kpzdbs, body };
        exec(db, "insert into fp values(?,?,?,?,?,'','',?,?,?)", 8, a);
        exec(db, "update stock set syfs=syfs-1 where rowid=(select rowid from stock where fplxdm=? and fpdm=? and syfs>0 limit 1)", 2, a);
        ret("0", "成功");
        fprintf(out, "<returndata><fpdm>%s</fpdm><fphm>%s</fphm><kprq>%s</kprq><skm>%s</skm></returndata>", fpdm, fphm, kprq, skm);
    }
    free(fplxdm); free(kpzdbs); free(jshj); free(kplx); free(yfpdm); free(yfphm); free(ip); free(bluezt);
}

/* 其他项目：按税率合计明细的金额、税额 */
static void qtxm(const char *fyxm, FILE *f)
{
    char sls[16][32]; double je[16], se[16]; int n = 0;
    for (const char *p = strstr(fyxm, "<group"); p && n < 16; p = strstr(p + 1, "<group")) {
        char *sl = tag(p, "sl"), *j = tag(p, "je"), *s = tag(p, "se");
        int k = 0;
        while (k < n && strcmp(sls[k], sl)) k++;
        if (k == n) { snprintf(sls[n], 32, "%s", sl); je[n] = se[n] = 0; n++; }
        je[k] += atof(j); se[k] += atof(s);
        free(sl); free(j); free(s);
    }
    fprintf(f, "<qtxm count=\"%d\">", n);
    for (int k = 0; k < n; k++) fprintf(f, "<group xh=\"%d\"><sl>%s</sl><je>%.2f</je><se>%.2f</se></group>", k + 1, sls[k], je[k], se[k]);
    fprintf(f, "</qtxm><zhsl>%s</zhsl>", n == 1 ? sls[0] : "99.01");
}

static void fpcx(sqlite3 *db, const char *body)
{
    char *cxtj = tag(body, "cxtj");
    char fpdm[32] = "", fphm[16] = "";
    size_t n = strlen(cxtj);
    if (n >= 16) { snprintf(fpdm, sizeof fpdm, "%.*s", (int)(n - 16), cxtj); snprintf(fphm, sizeof fphm, "%.8s", cxtj + n - 16); }
    sqlite3_stmt *st;
    sqlite3_prepare_v2(db, "select fpzt, kprq, zfrq, zfr, input, jshj from fp where fpdm=? and fphm=?", -1, &st, NULL);
    sqlite3_bind_text(st, 1, fpdm, -1, SQLITE_TRANSIENT);
    sqlite3_bind_text(st, 2, fphm, -1, SQLITE_TRANSIENT);
    if (sqlite3_step(st) != SQLITE_ROW) ret("09D106", "发票不存在");
    else {
        const char *kprq = (const char *)sqlite3_column_text(st, 1), *input = (const char *)sqlite3_column_text(st, 4);
        char buf[256], skm[80], jym[40], *keyno = dev(db, "keyno"), *bmbbbh = dev(db, "bmbbbh"), *fyxm = tag(input, "fyxm"), *qdbz = tag(input, "qdbz"), *spmc = tag(fyxm, "spmc");
        snprintf(buf, sizeof buf, "%s%s%s%s", fpdm, fphm, sqlite3_column_text(st, 5), kprq);
        digest(buf, 4, skm);
        digest(buf, 2, jym);
        ret("0", "成功");
        /* 钥匙的记录在前，开具时的请求内容在后（同名节点取前者） */
        fprintf(out, "<returndata><kpxx count=\"1\"><group xh=\"1\"><fpdm>%s</fpdm><fphm>%s</fphm><fpzt>%s</fpzt><scbz>0</scbz><kprq>%s</kprq><jqbh>%s</jqbh>"
                "<skm>%s</skm><jym>%.20s</jym><zfrq>%s</zfrq><zfr>%s</zfr><ssyf>%.6s</ssyf><kpjh>0</kpjh><jmbbh>0</jmbbh><zyspmc>%s</zyspmc><spsm></spsm><bmbbbh>%s</bmbbbh>"
                "<qmcs>0000004282000000</qmcs><qmz>%s</qmz><ykfsje>0</ykfsje>",
                fpdm, fphm, sqlite3_column_text(st, 0), kprq, keyno, skm, jym, sqlite3_column_text(st, 2), sqlite3_column_text(st, 3), kprq, spmc, bmbbbh, skm);
        qtxm(fyxm, out);
        if (strcmp(qdbz, "1") == 0) fprintf(out, "<qdxm count=\"%d\">%s</qdxm>", (int)(strstr(input, "<fyxm count=\"") ? atoi(strstr(input, "<fyxm count=\"") + 13) : 0), fyxm);
        fprintf(out, "%s</group></kpxx></returndata>", input);
        free(keyno); free(bmbbbh); free(fyxm); free(qdbz); free(spmc);
    }
    sqlite3_finalize(st);
    free(cxtj);
}

static void fpzf(sqlite3 *db, const char *body)
{
    char *fpdm = tag(body, "fpdm"), *fphm = tag(body, "fphm"), *zfr = tag(body, "zfr");
    const char *a[] = { fpdm, fphm };
    char *fpzt = q1(db, "select fpzt from fp where fpdm=? and fphm=?", 2, a), zfrq[16];
    if (!*fpzt) ret("09D106", "发票不存在");
    else if (strcmp(fpzt, "0") && strcmp(fpzt, "1")) ret("09D104", "此发票已作废票处理");
    else {
        now("%Y%m%d%H%M%S", zfrq, sizeof zfrq);
        const char *u[] = { strcmp(fpzt, "0") ? "4" : "3", zfrq, zfr, fpdm, fphm };
        exec(db, "update fp set fpzt=?, zfrq=?, zfr=? where fpdm=? and fphm=?", 5, u);
        ret("0", "成功");
        fprintf(out, "<returndata><zfrq>%s</zfrq></returndata>", zfrq);
    }
    free(fpdm); free(fphm); free(zfr); free(fpzt);
}

/* 红字信息表：ywlx 0 申请，1 查询（原发票存在为审核通过 2，否则不通过 3） */
static void hzxxb(sqlite3 *db, const char *body)
{
    char *ywlx = tag(body, "ywlx"), *yfpdm = tag(body, "yfpdm"), *yfphm = tag(body, "yfphm"), *nsrsbh = dev(db, "nsrsbh");
    const char *a[] = { yfpdm, yfphm };
    if (strcmp(ywlx, "0") == 0) {
        char *n = q1(db, "select count(*) + 1 from hzxxb", 0, NULL), sqdh[40], xxbbh[40];
        char *blue = q1(db, "select fpzt from fp where fpdm=? and fphm=?", 2, a);
        snprintf(sqdh, sizeof sqdh, "%s%06d", nsrsbh, atoi(n));
        snprintf(xxbbh, sizeof xxbbh, "%.12s%04d", nsrsbh, atoi(n));
        const char *r[] = { sqdh, yfpdm, yfphm, strcmp(blue, "0") ? "" : xxbbh, strcmp(blue, "0") ? "3" : "2" };
        exec(db, "insert into hzxxb values(?,?,?,?,?)", 5, r);
        ret("0", "申请已提交");
        free(n); free(blue);
    } else {
        char *sqdh = q1(db, "select sqdh from hzxxb where yfpdm=? and yfphm=? order by rowid desc limit 1", 2, a);
        const char *s[] = { sqdh };
        char *xxbbh = q1(db, "select xxbbh from hzxxb where sqdh=?", 1, s), *clzt = q1(db, "select clzt from hzxxb where sqdh=?", 1, s);
        if (!*sqdh) ret("1", "没有红字信息表申请");
        else { ret("0", "成功"); fprintf(out, "<returndata><clzt>%s</clzt><xxbbh>%s</xxbbh><sqdh>%s</sqdh></returndata>", clzt, xxbbh, sqdh); }
        free(sqdh); free(xxbbh); free(clzt);
    }
    free(ywlx); free(yfpdm); free(yfphm); free(nsrsbh);
}

void PostAndRecvEx(const char *xml, char *retXml)
{
    sqlite3 *db = db_open("NISEC_SKSC_DB", "/tmp/nisec_sksc.db", SCHEMA);
    char id[16];
    char *reply = NULL; size_t rl = 0;
    char *body = tag(xml, "body");
    attr(xml, "id", id, sizeof id);
    out = open_memstream(&reply, &rl);
    fprintf(out, "<?xml version=\"1.0\" encoding=\"gbk\"?><business id=\"%s\"><body>", id);
    if (strcmp(id, "20001") == 0 || strcmp(id, "20002") == 0) {
        char *pwd = tag(body, "keypwd"), *skpkl = tag(body, "skpkl"), *keypwd = dev(db, "keypwd");
        if (strcmp(*pwd ? pwd : skpkl, keypwd)) ret("1", "钥匙口令错误");
        else if (strcmp(id, "20002") == 0) {
            char *keyno = dev(db, "keyno"), *nsrsbh = dev(db, "nsrsbh");
            ret("0", "成功");
            fprintf(out, "<returndata><keyno>%s</keyno><nsrsbh>%s</nsrsbh></returndata>", keyno, nsrsbh);
            free(keyno); free(nsrsbh);
        } else {
            char *ip = tag(body, "servletip"), *port = tag(body, "servletport"), *type = tag(body, "servlettype");
            const char *a[] = { ip, port, type };
            if (!*ip || atoi(port) <= 0) ret("1", "服务器地址或端口错误");
            else {
                exec(db, "update device set v=?1 where k='servletip'", 1, a);
                exec(db, "update device set v=?1 where k='servletport'", 1, a + 1);
                exec(db, "update device set v=?1 where k='servlettype'", 1, a + 2);
                ret("0", "成功");
            }
            free(ip); free(port); free(type);
        }
        free(pwd); free(skpkl); free(keypwd);
    } else {
        char *fplxdm = tag(body, "fplxdm"), *types = dev(db, "fplxdm");
        int known = 0;
        for (size_t i = 0; *fplxdm && i + 3 <= strlen(types); i += 3) known |= strncmp(types + i, fplxdm, 3) == 0;
        if (!known) ret("09D110", "发票类型错误、发票类型不存在");
        else if (strcmp(id, "10005") == 0) gpxxcx(db, fplxdm);
        else if (strcmp(id, "10008") == 0) fpkj(db, body);
        else if (strcmp(id, "10009") == 0) fpzf(db, body);
        else if (strcmp(id, "10010") == 0) fpcx(db, body);
        else if (strcmp(id, "11008") == 0) hzxxb(db, body);
        else if (strcmp(id, "20003") == 0) {
            char *top = tag(body, "top"), *left = tag(body, "left");
            const char *a[] = { fplxdm, top, left };
            exec(db, "insert or replace into ybj values(?,?,?)", 3, a);
            ret("0", "成功");
            free(top); free(left);
        } else if (strcmp(id, "20004") == 0) {
            char *fpdm = tag(body, "fpdm"), *fphm = tag(body, "fphm"), *printer = tag(body, "printername");
            const char *a[] = { fpdm, fphm };
            char *zt = q1(db, "select fpzt from fp where fpdm=? and fphm=?", 2, a);
            if (!*zt) ret("09D106", "发票不存在");
            else if (!*printer) ret("1", "未指定打印机");
            else ret("0", "成功");
            free(fpdm); free(fphm); free(printer); free(zt);
        } else if (strcmp(id, "10006") == 0) {
            char *fpdm = tag(body, "fpdm"), *qshm = tag(body, "qshm"), *fpfs = tag(body, "fpfs"), zzhm[16], lgrq[16];
            snprintf(zzhm, sizeof zzhm, "%08d", atoi(qshm) + atoi(fpfs) - 1);
            now("%Y%m%d", lgrq, sizeof lgrq);
            const char *a[] = { fplxdm, fpdm, qshm, zzhm, fpfs, fpfs, lgrq };
            if (atoi(fpfs) <= 0) ret("1", "分发份数错误");
            else { exec(db, "insert into stock values(?,?,?,?,cast(? as integer),cast(? as integer),?,'')", 7, a); ret("0", "成功"); }
            free(fpdm); free(qshm); free(fpfs);
        } else ret("092000", "非法的命令代码");
        free(fplxdm); free(types);
    }
    fprintf(out, "</body></business>");
    fclose(out);
    to_gbk(reply, retXml, 64 * 1024);
    free(reply); free(body);
    sqlite3_close(db);
}
