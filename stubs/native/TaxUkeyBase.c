/* Stand-in for TaxUkeyBase.dll, the tax UKey driver (vendor native library, not in the repo).
 * The key present is the device "YYTK": its 12-character number is the skpbh= line of
 * <TAXDEVICE_HOME>/YYTK.ini (the working folder when unset). UK_OpenApp opens application n (0, the
 * invoicing application) and writes the key number into result; no key gives a non-zero result. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int UK_OpenApp(unsigned char n, unsigned char *result)
{
    char path[4096], line[512];
    const char *home = getenv("TAXDEVICE_HOME");
    int rc = 1;
    FILE *f;
    if (n != 0)
        return 2;
    snprintf(path, sizeof path, "%s/YYTK.ini", home ? home : ".");
    f = fopen(path, "r");
    if (!f)
        return 1;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, "skpbh=", 6) == 0) {
            size_t len = strcspn(line + 6, "\r\n");
            memset(result, 0, 20);
            memcpy(result, line + 6, len < 12 ? len : 12);
            rc = 0;
        }
    fclose(f);
    return rc;
}
