/* 代替品：NisecSslNet.dll（USB 证书签名与到税局服务器的 SSL 报文通道）。这里不连网：
 * 签名由证书口令校验后按被签数据算出；PostAndRecv 由本库按报文（tripPackage，业务内容 Base64/GBK）
 * 充当税局服务器作答：发票上传回执、红字信息表上传/下载/撤销、车架号查验。
 * 状态与税控盘代替品共用（环境变量 SKPC_DB，默认 /tmp/skpc_standin.db）：证书口令、红字信息表、车辆。 */
#include "standin.h"

static const char *SCHEMA =
    "create table if not exists device(k primary key, v);"
    "insert or ignore into device values('certpwd','12345678');"
    "create table if not exists cl(clsbdh primary key, hgzh, fdjhm, cllx, jmmx);"
    "create table if not exists xxb(xxbbh primary key, nsrsbh, zt, bill, tkrq);";

static int connected;

static sqlite3 *open_db(void) { return db_open("SKPC_DB", "/tmp/skpc_standin.db", SCHEMA); }

static int check_cert(const char *password, char *err)
{
    sqlite3 *db = open_db();
    char *pwd = dev(db, "certpwd");
    int bad = password == NULL || strcmp(password, pwd) != 0;
    if (bad) to_gbk("证书口令错误", err, 1024);
    free(pwd);
    sqlite3_close(db);
    return bad;
}

int SetEngineParam(const char *lib, const char *cert, const char *password, char *err)
{
    return check_cert(password, err);
}

int SetTimeOutParam(int sendTime, int recvTime) { return 0; }

int ConnectServer(const char *ip, int port, const char *url, char *err)
{
    connected = ip != NULL && *ip != 0 && port > 0;
    if (!connected) to_gbk("服务器地址或端口为空", err, 1024);
    return !connected;
}

int UsbKeySignData(const char *password, const char *xml, char *sig, char *err)
{
    if (check_cert(password, err)) return 1;
    digest(xml, 4, sig);
    return 0;
}

int VerifyUsbKeyPwd(const char *password, char *err)
{
    return check_cert(password, err);
}

static const char B64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static size_t b64dec(const char *in, unsigned char *out)
{
    size_t n = 0; int bits = 0; unsigned v = 0;
    for (; *in; in++) {
        const char *p = strchr(B64, *in);
        if (!p || *in == '=') continue;
        v = (v << 6) | (p - B64); bits += 6;
        if (bits >= 8) { bits -= 8; out[n++] = (v >> bits) & 0xFF; }
    }
    return n;
}

static void b64enc(const unsigned char *in, size_t n, char *out)
{
    size_t o = 0;
    for (size_t i = 0; i < n; i += 3) {
        unsigned v = in[i] << 16 | (i + 1 < n ? in[i + 1] << 8 : 0) | (i + 2 < n ? in[i + 2] : 0);
        out[o++] = B64[v >> 18 & 63]; out[o++] = B64[v >> 12 & 63];
        out[o++] = i + 1 < n ? B64[v >> 6 & 63] : '=';
        out[o++] = i + 2 < n ? B64[v & 63] : '=';
    }
    out[o] = 0;
}

static void reply(FILE *f, const char *code, const char *mess) { fprintf(f, "<CODE>%s</CODE><MESS>%s</MESS>", code, mess); }

int PostAndRecv(const char *inputXml, char *outXml, char *a3, int *a4, char *err)
{
    if (!connected) { to_gbk("未连接服务器", err, 1024); return 1; }
    char *code = tag(inputXml, "interfaceCode"), *nsrsbh = tag(inputXml, "nsrsbh"), *content64 = tag(inputXml, "businessContent");
    unsigned char *raw = malloc(strlen(content64) + 4);
    size_t rl = b64dec(content64, raw);
    char *content = malloc(rl * 2 + 16);
    from_gbk((char *)raw, rl, content, rl * 2 + 16);
    sqlite3 *db = open_db();
    char *body = NULL; size_t bl = 0;
    FILE *f = open_memstream(&body, &bl);
    fprintf(f, "<FPXT><OUTPUT>");
    if (strcmp(code, "FPSC") == 0) {
        /* 发票明细 "代码,号码,价税合计,签名值" */
        char fpdm[32] = "", fphm[16] = "", jshj[32] = "", qmz[256] = "";
        sscanf(content, "%31[^,],%15[^,],%31[^,],%255s", fpdm, fphm, jshj, qmz);
        if (!*qmz) reply(f, "0001", "发票签名值为空");
        else { reply(f, "0000", "上传成功"); fprintf(f, "<DATA>%s,%s</DATA>", fpdm, fphm); }
    } else if (strcmp(code, "HZXXBSC") == 0) {
        char *bill = tag(content, "RedInvReqBill"), tkrq[16], no[32];
        if (!*bill) reply(f, "0001", "红字信息表内容为空");
        else {
            char *n = q1(db, "select count(*) + 1 from xxb", 0, NULL);
            now("%Y%m%d", tkrq, sizeof tkrq);
            snprintf(no, sizeof no, "%.12s%04d", nsrsbh, atoi(n));
            const char *a[] = { no, nsrsbh, bill, tkrq };
            exec(db, "insert into xxb values(?,?,'0',?,?)", 4, a);
            reply(f, "0000", "成功");
            fprintf(f, "<DATA><RedInvReqBill><ReqBillNo>%s</ReqBillNo><StatusDM>TZD0000</StatusDM><StatusMC>审核通过</StatusMC>%s</RedInvReqBill></DATA>", no, bill);
            free(n);
        }
        free(bill);
    } else if (strcmp(code, "HZXXBXZ") == 0) {
        char *no = tag(content, "XXBBH"), *q = tag(content, "TKRQ_Q"), *z = tag(content, "TKRQ_Z");
        sqlite3_stmt *st;
        sqlite3_prepare_v2(db, "select xxbbh, bill from xxb where nsrsbh=? and zt='0' and (?='' or xxbbh=?) and (?='' or tkrq between ? and ?)", -1, &st, NULL);
        const char *a[] = { nsrsbh, no, no, q, q, z };
        for (int i = 0; i < 6; i++) sqlite3_bind_text(st, i + 1, a[i], -1, SQLITE_TRANSIENT);
        reply(f, "0000", "成功");
        fprintf(f, "<DATA>");
        while (sqlite3_step(st) == SQLITE_ROW)
            fprintf(f, "<RedInvReqBill><ReqBillNo>%s</ReqBillNo><StatusDM>TZD0000</StatusDM><StatusMC>审核通过</StatusMC>%s</RedInvReqBill>",
                    sqlite3_column_text(st, 0), sqlite3_column_text(st, 1));
        fprintf(f, "</DATA>");
        sqlite3_finalize(st);
        free(no); free(q); free(z);
    } else if (strcmp(code, "HZXXBCX") == 0) {
        char *no = tag(content, "XXBBH");
        const char *a[] = { no, nsrsbh };
        exec(db, "update xxb set zt='1' where xxbbh=? and nsrsbh=? and zt='0'", 2, a);
        if (sqlite3_changes(db) == 1) reply(f, "0000", "撤销成功"); else reply(f, "0001", "红字信息表不存在或已撤销");
        free(no);
    } else if (strcmp(code, "CJHCX") == 0) {
        char *cjh = tag(content, "CLSBDH");
        const char *a[] = { cjh };
        char *v = q1(db, "select hgzh||','||fdjhm||','||cllx||','||jmmx from cl where clsbdh=?", 1, a);
        if (!*v) reply(f, "0002", "未查询到车辆信息");
        else { reply(f, "0000", "成功"); fprintf(f, "<DATA>%s</DATA>", v); }
        free(cjh); free(v);
    } else reply(f, "9999", "不支持的接口");
    fprintf(f, "</OUTPUT></FPXT>");
    fclose(f);
    char *gbk = malloc(bl * 2 + 16), *b64 = malloc(bl * 3 + 64);
    to_gbk(body, gbk, bl * 2 + 16);
    b64enc((unsigned char *)gbk, strlen(gbk), b64);
    sprintf(outXml, "<?xml version=\"1.0\" encoding=\"gbk\"?><tripPackage><businessContent>%s</businessContent></tripPackage>", b64);
    *a4 = (int)strlen(outXml);
    sqlite3_close(db);
    free(code); free(nsrsbh); free(content64); free(raw); free(content); free(body); free(gbk); free(b64);
    return 0;
}
