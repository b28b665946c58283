/*
 * Stand-in for DongleInterface.dll, the native Windows library of the R-net USB dongle
 * (C++ class CRnetInterfacePublic, called by 002's RnetInterface through mangled entry points).
 * Built by 002's project as libDongleInterface.so next to the assembly; the assembly's
 * FENLANEXRNetInterface.dll.config maps ".\DongleInterface.dll" and each mangled entry point to
 * the plain C functions below, whose parameters follow the managed declarations.
 *
 * The dongle is a tunnel to a stand-in chair (stubs/ics3chair): the chair listens on a unix
 * socket, named by the environment variable RNET_DONGLE_SOCKET or else RnetDongle.sock in the
 * working directory. While that socket accepts a connection the bus is up (status Rnet): node 0
 * is the chair's server node (ODI 0x00C1 = 0x0102, product id 0x5003 ICS3) and holds the
 * repository key (ODI 0x0080, claimed by writing 0x1F); Download(0, 0xFF0100, [seq] + frame)
 * sends the frame to the chair, Upload(0, 0xFF0100, ...) gives [seq] + the bytes the chair has
 * sent since (none: just [seq]). Without the socket no dongle is connected: the status is
 * NoConnection and every transfer answers RB_ERROR NoConnection.
 */
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

/* ConnectionStatus (CXTN_STATUS) and RebusError (RB_ERROR) values the managed enums mirror. */
enum { CXTN_NO_CONNECTION = 0, CXTN_RNET = 3 };
enum { RB_NONE = 0, RB_INVALID_NODE = 6, RB_INVALID_PARAMETER = 7, RB_NO_CONNECTION = 37 };

enum { SERVER_NODE = 0, UPLOAD_DEFAULT = 65 };

typedef void (*progress_handler)(const uint32_t *byte_count);

static int chair = -1;          /* connection to the stand-in chair */
static uint32_t repository_key; /* ODI 0x0080 of the server node */
static uint8_t tx_sequence;     /* first byte of the last download, echoed by uploads */

static void disconnect(void)
{
    if (chair >= 0)
        close(chair);
    chair = -1;
    repository_key = 0;
}

static int connected(void)
{
    if (chair >= 0)
        return 1;
    const char *path = getenv("RNET_DONGLE_SOCKET");
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    strncpy(address.sun_path, path && *path ? path : "RnetDongle.sock", sizeof address.sun_path - 1);
    chair = socket(AF_UNIX, SOCK_STREAM, 0);
    if (chair >= 0 && connect(chair, (struct sockaddr *)&address, sizeof address) != 0)
        disconnect();
    return chair >= 0;
}

static int32_t check_node(int32_t node_id)
{
    if (!connected())
        return RB_NO_CONNECTION;
    return node_id == SERVER_NODE ? RB_NONE : RB_INVALID_NODE;
}

/* ?Open@CRnetInterfacePublic@@QAEXXZ */
void dongle_open(void) { connected(); }

/* ?Close@CRnetInterfacePublic@@QAEXXZ */
void dongle_close(void) { disconnect(); }

/* ?GetConnectionStatus@CRnetInterfacePublic@@QAE?AW4CXTN_STATUS@1@XZ */
int32_t dongle_get_connection_status(void) { return connected() ? CXTN_RNET : CXTN_NO_CONNECTION; }

/* ?ReadProductID@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@EAAG@Z */
int32_t dongle_read_product_id(uint8_t node_id, uint16_t *product_id)
{
    int32_t error = check_node(node_id);
    *product_id = error == RB_NONE ? 0x5003 : 0;
    return error;
}

/* ?QuickUploadDWORD@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@EKAAK@Z */
int32_t dongle_quick_upload_dword(uint8_t node_id, uint32_t odi, uint32_t *value)
{
    int32_t error = check_node(node_id);
    *value = 0;
    if (error != RB_NONE)
        return error;
    if (odi == 0x00C1)
        *value = 0x0102;
    else if (odi == 0x0080)
        *value = repository_key;
    else
        return RB_INVALID_PARAMETER;
    return RB_NONE;
}

/* ?QuickDownloadDWORD@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@EKK@Z */
int32_t dongle_quick_download_dword(uint8_t node_id, uint32_t odi, uint32_t data)
{
    int32_t error = check_node(node_id);
    if (error != RB_NONE)
        return error;
    if (odi != 0x0080)
        return RB_INVALID_PARAMETER;
    repository_key = data;
    return RB_NONE;
}

/* ?Download@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@HKPAEH_NAAKP6AXABK@Z@Z
 * (bool crc arrives as a 4-byte Win32 BOOL, the marshaller's default) */
int32_t dongle_download(int32_t node_id, uint32_t odi, uint8_t *buffer, int32_t number_bytes,
                        int32_t crc, uint32_t *abort_code, progress_handler callback)
{
    (void)crc; (void)callback;
    int32_t error = check_node(node_id);
    *abort_code = 0;
    if (error != RB_NONE)
        return error;
    if (odi != 0xFF0100 || number_bytes < 1)
        return RB_INVALID_PARAMETER;
    tx_sequence = buffer[0];
    for (int32_t sent = 1, n; sent < number_bytes; sent += n)
        if ((n = (int32_t)send(chair, buffer + sent, number_bytes - sent, MSG_NOSIGNAL)) <= 0) {
            disconnect();
            return RB_NO_CONNECTION;
        }
    return RB_NONE;
}

/* ?Upload@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@HKPAEAAK_NK1P6AXABK@Z@Z
 * number_bytes holds the buffer's size on entry (the managed variable is passed as it is), else
 * the handler's default buffer of 65 bytes is assumed. */
int32_t dongle_upload(int32_t node_id, uint32_t odi, uint8_t *buffer, uint32_t *number_bytes,
                      int32_t crc, uint32_t block, uint32_t *abort_code, progress_handler callback)
{
    (void)crc; (void)block; (void)callback;
    int32_t error = check_node(node_id);
    uint32_t size = *number_bytes >= 2 && *number_bytes <= UPLOAD_DEFAULT ? *number_bytes : UPLOAD_DEFAULT;
    *number_bytes = 0;
    *abort_code = 0;
    if (error != RB_NONE)
        return error;
    if (odi != 0xFF0100)
        return RB_INVALID_PARAMETER;
    buffer[0] = tx_sequence;
    *number_bytes = 1;
    struct pollfd ready = { .fd = chair, .events = POLLIN };
    if (poll(&ready, 1, 20) > 0) {
        ssize_t n = recv(chair, buffer + 1, size - 1, 0);
        if (n <= 0) {
            disconnect();
            return RB_NO_CONNECTION;
        }
        *number_bytes += (uint32_t)n;
    }
    return RB_NONE;
}
