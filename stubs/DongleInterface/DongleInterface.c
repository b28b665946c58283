/*
 * Stand-in for DongleInterface.dll, the native Windows library of the R-net USB dongle
 * (C++ class CRnetInterfacePublic, called by 002's RnetInterface through mangled entry points).
 * Built by 002's project as libDongleInterface.so next to the assembly; the assembly's
 * FENLANEXRNetInterface.dll.config maps ".\DongleInterface.dll" and each mangled entry point to
 * the plain C functions below, whose parameters follow the managed declarations.
 * For now no dongle is ever connected: the status is NoConnection and every transfer answers
 * RB_ERROR NoConnection.
 */
#include <stdint.h>

/* ConnectionStatus (CXTN_STATUS) and RebusError (RB_ERROR) values the managed enums mirror. */
enum { CXTN_NO_CONNECTION = 0 };
enum { RB_NO_CONNECTION = 37 };

typedef void (*progress_handler)(const uint32_t *byte_count);

/* ?Open@CRnetInterfacePublic@@QAEXXZ */
void dongle_open(void) { }

/* ?Close@CRnetInterfacePublic@@QAEXXZ */
void dongle_close(void) { }

/* ?GetConnectionStatus@CRnetInterfacePublic@@QAE?AW4CXTN_STATUS@1@XZ */
int32_t dongle_get_connection_status(void) { return CXTN_NO_CONNECTION; }

/* ?ReadProductID@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@EAAG@Z */
int32_t dongle_read_product_id(uint8_t node_id, uint16_t *product_id)
{
    (void)node_id;
    *product_id = 0;
    return RB_NO_CONNECTION;
}

/* ?QuickUploadDWORD@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@EKAAK@Z */
int32_t dongle_quick_upload_dword(uint8_t node_id, uint32_t odi, uint32_t *value)
{
    (void)node_id; (void)odi;
    *value = 0;
    return RB_NO_CONNECTION;
}

/* ?QuickDownloadDWORD@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@EKK@Z */
int32_t dongle_quick_download_dword(uint8_t node_id, uint32_t odi, uint32_t data)
{
    (void)node_id; (void)odi; (void)data;
    return RB_NO_CONNECTION;
}

/* ?Download@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@HKPAEH_NAAKP6AXABK@Z@Z
 * (bool crc arrives as a 4-byte Win32 BOOL, the marshaller's default) */
int32_t dongle_download(int32_t node_id, uint32_t odi, uint8_t *buffer, int32_t number_bytes,
                        int32_t crc, uint32_t *abort_code, progress_handler callback)
{
    (void)node_id; (void)odi; (void)buffer; (void)number_bytes; (void)crc; (void)callback;
    *abort_code = 0;
    return RB_NO_CONNECTION;
}

/* ?Upload@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@HKPAEAAK_NK1P6AXABK@Z@Z */
int32_t dongle_upload(int32_t node_id, uint32_t odi, uint8_t *buffer, uint32_t *number_bytes,
                      int32_t crc, uint32_t block, uint32_t *abort_code, progress_handler callback)
{
    (void)node_id; (void)odi; (void)buffer; (void)crc; (void)block; (void)callback;
    *number_bytes = 0;
    *abort_code = 0;
    return RB_NO_CONNECTION;
}
