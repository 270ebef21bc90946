/* Stand-in for WebIODLL.dll, the native driver of the WebIO I/O boards, which these machines lack:
   a plain simulated board set, not the vendor's driver. The attached boards come from the environment
   variable WEBIO_DEVICES, read by WebIO_Initial: "devNo:unitID:subID:totalCh:chSize:name;...".
   A board's handle is its position + 1; it stays open until each WebIO_Open has its WebIO_Close.
   Built by the test and example projects (stubs/WebIODLL.targets) with cc -shared -fPIC. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    unsigned char btDevNo, btUnitID, btSubID, btTotalCh, btChSize;
    char szName[16];
} tagWEBIOUNIT;

static struct board
{
    tagWEBIOUNIT unit;
    int open;
    unsigned char port[256], dir[256], gain[256];
    int32_t aio[256];
} boards[32];
static short count;

static struct board *board(int hHandle)
{
    return hHandle > 0 && hHandle <= count && boards[hHandle - 1].open ? &boards[hHandle - 1] : NULL;
}

/* 0xB1..0xB8 and 0..7 both name CH1..CH8 */
static int aio_ch(unsigned char btCH)
{
    return btCH >= 0xB1 && btCH <= 0xB8 ? btCH - 0xB1 : btCH;
}

short WebIO_Initial(void)
{
    const char *p = getenv("WEBIO_DEVICES");
    unsigned dev, unit, sub, total, size;

    memset(boards, 0, sizeof boards);
    for (count = 0; p && *p && count < 32; p = strchr(p, ';') ? strchr(p, ';') + 1 : "")
    {
        struct board *b = &boards[count];
        if (sscanf(p, "%u:%u:%u:%u:%u:%15[^;]", &dev, &unit, &sub, &total, &size, b->unit.szName) != 6) continue;
        b->unit.btDevNo = dev; b->unit.btUnitID = unit; b->unit.btSubID = sub;
        b->unit.btTotalCh = total; b->unit.btChSize = size;
        memset(b->gain, 1, sizeof b->gain);
        count++;
    }
    return count;
}

int WebIO_BrowseDeviceIndex(short nIndex, tagWEBIOUNIT *pUsbIoUnit)
{
    if (nIndex < 0 || nIndex >= count) return 0;
    *pUsbIoUnit = boards[nIndex].unit;
    return 1;
}

intptr_t WebIO_Open(unsigned char btDevNo, unsigned char btUnitID)
{
    for (int i = 0; i < count; i++)
        if (boards[i].unit.btDevNo == btDevNo && boards[i].unit.btUnitID == btUnitID)
        {
            boards[i].open++;
            return i + 1;
        }
    return 0;
}

int WebIO_Close(int hHandle)
{
    struct board *b = board(hHandle);
    if (!b) return 0;
    b->open--;
    return 1;
}

short WebIO_ReadDIO(int hHandle, unsigned char btCH, unsigned char *pbtData)
{
    struct board *b = board(hHandle);
    if (!b) return -1;
    *pbtData = b->port[btCH];
    return 0;
}

short WebIO_MultiReadDIO(int hHandle, unsigned char btLen, unsigned char *pbtCH, unsigned char *pbtBuff)
{
    for (int i = 0; i < btLen; i++)
        if (WebIO_ReadDIO(hHandle, pbtCH[i], &pbtBuff[i])) return -1;
    return 0;
}

short WebIO_WriteDIO(int hHandle, unsigned char btCH, unsigned char btData, unsigned char btMask)
{
    struct board *b = board(hHandle);
    if (!b) return -1;
    if (b->dir[btCH]) return -2;
    b->port[btCH] = (b->port[btCH] & ~btMask) | (btData & btMask);
    return 0;
}

short WebIO_MultiWriteDIO(int hHandle, unsigned char btLen, unsigned char *pbtCH, unsigned char *pbtBuff, unsigned char *pbtMask)
{
    short rs = 0, r;
    for (int i = 0; i < btLen; i++)
        if ((r = WebIO_WriteDIO(hHandle, pbtCH[i], pbtBuff[i], pbtMask[i])) != 0) rs = r;
    return rs;
}

short WebIO_SetChDirDIO(int hHandle, unsigned char btLen, unsigned char *pbtDir)
{
    struct board *b = board(hHandle);
    if (!b) return -1;
    for (int i = 0; i < btLen; i++) b->dir[i] = pbtDir[i] != 0;
    return 0;
}

short WebIO_ReadAIO(int hHandle, unsigned char btCH, int32_t *plData)
{
    struct board *b = board(hHandle);
    int ch = aio_ch(btCH);
    if (!b) return -1;
    *plData = b->aio[ch] * b->gain[ch];
    return 0;
}

short WebIO_MultiReadAIO(int hHandle, unsigned char btLen, unsigned char *pbtCH, int32_t *plBuff)
{
    for (int i = 0; i < btLen; i++)
        if (WebIO_ReadAIO(hHandle, pbtCH[i], &plBuff[i])) return -1;
    return 0;
}

short WebIO_WriteAIO(int hHandle, unsigned char btCH, int32_t lData)
{
    struct board *b = board(hHandle);
    if (!b) return -1;
    b->aio[aio_ch(btCH)] = lData;
    return 0;
}

short WebIO_MultiWriteAIO(int hHandle, unsigned char btLen, unsigned char *pbtCH, int32_t *plBuff)
{
    for (int i = 0; i < btLen; i++)
        if (WebIO_WriteAIO(hHandle, pbtCH[i], plBuff[i])) return -1;
    return 0;
}

short WebIO_SetGainAIO(int hHandle, unsigned char btCH, unsigned char btGain)
{
    struct board *b = board(hHandle);
    if (!b) return -1;
    b->gain[aio_ch(btCH)] = btGain;
    return 0;
}
