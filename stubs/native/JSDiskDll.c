/* Stand-in for JSDiskDll.dll, the HX tax disk driver (vendor native library, not in the repo).
 * The disk present is the device "YYTC": its number is the skpbh= line of <TAXDEVICE_HOME>/YYTC.ini
 * (the working folder when unset); no such line means no disk. OpenJsp opens it; CallCmdQiYe answers
 * the enterprise commands the code sends: 0xE3 selects the application (sub-steps 1, 2) and, with a
 * reply buffer (step 3), returns the disk information with the disk number in bytes 116..121
 * (byte 121 least significant). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static int opened;

static unsigned long long disk_number(int *found)
{
    char path[4096], line[512];
    const char *home = getenv("TAXDEVICE_HOME");
    unsigned long long value = 0;
    FILE *f;
    *found = 0;
    snprintf(path, sizeof path, "%s/YYTC.ini", home ? home : ".");
    f = fopen(path, "r");
    if (!f)
        return 0;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, "skpbh=", 6) == 0) {
            value = strtoull(line + 6, NULL, 10);
            *found = 1;
        }
    fclose(f);
    return value;
}

int OpenJsp(void)
{
    int found;
    disk_number(&found);
    opened = found;
    return found ? 1 : 0;
}

int CallCmdQiYe(unsigned char bICType, unsigned char bUkeyType, unsigned char bFunc, unsigned char bSubFunc,
                unsigned char bInLen, unsigned short uBufLen, unsigned char *pi)
{
    int found, i;
    unsigned long long number;
    if (!opened)
        return -1;
    if (bFunc != 0xE3)
        return -2;
    if (uBufLen == 0)
        return bUkeyType == 1 || bUkeyType == 2 ? 0 : -3;
    number = disk_number(&found);
    if (!found || uBufLen < 122)
        return -4;
    memset(pi, 0, uBufLen);
    for (i = 0; i < 6; i++)
        pi[121 - i] = (unsigned char)(number >> (8 * i));
    return 0;
}
