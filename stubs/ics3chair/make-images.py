#!/usr/bin/env python3
"""Makes the small firmware, model, UI and rescue images the program ships for the stand-in chairs
(run in WheelchairBuilder): Data/Firmware/Master_<rev>.hex and Actuator_<rev>.hex (named as
GetFirmwarePath looks them up), Data/Model/Model_12.hex, Data/Ui/Ui_7.hex (named in Sample.icscfg),
and Firmware/Rescue/*. Each image holds the revision mark its stand-in takes ("ICS3-MASTER-REV=",
"ICS3-MODEL-REV=", "ICS3-UI-REV=", "ICS3-NODE-REV=", "ICS4-MAIN-REV=", "ICS4-SEAT-REV=").
ICS3 master images lie from 0xC00000 (firmware), 0xC20000 (model), 0xC30000 (UI), as
Ics3MasterHexFile and the master's erase sectors take them (the ARM rescue images from 0); node
images are 64-byte records from 0 with the mark at 0x80, in the range the node bootloader is sent;
ICS4 rescue images carry the executable properties 0x1000 past their start (8 KiB), as
HexFile.ConvertToBinFile needs."""
import os, sys
def rec(addr, typ, data):
    b = bytes([len(data), (addr >> 8) & 0xFF, addr & 0xFF, typ]) + data
    return ":" + (b + bytes([(-sum(b)) & 0xFF])).hex().upper()
def image(base, mark, size, line):
    data = mark.encode().ljust(size, b"\xff")
    out = []
    if base >> 16:
        out.append(rec(0, 4, bytes([base >> 24, (base >> 16) & 0xFF])))
    for off in range(0, size, line):
        out.append(rec((base + off) & 0xFFFF, 0, data[off:off + line]))
    out.append(rec(0, 1, b""))
    return "\r\n".join(out) + "\r\n"
def node(mark):
    # 64-byte records from 0; the node bootloader is sent only 0x0080..0x7680, where the mark sits
    data = bytearray(b"\xff" * 0xC0)
    data[0x80:0x80 + len(mark)] = mark.encode()
    out = [rec(off, 0, bytes(data[off:off + 64])) for off in range(0, 0xC0, 64)]
    out.append(rec(0, 1, b""))
    return "\r\n".join(out) + "\r\n"
root = sys.argv[1]
def w(path, text):
    os.makedirs(os.path.dirname(os.path.join(root, path)), exist_ok=True)
    open(os.path.join(root, path), "w", newline="").write(text)
for rev in (3300, 3400):
    w("Data/Firmware/Master_%d.hex" % rev, image(0xC00000, "ICS3-MASTER-REV=%d" % rev, 128, 32))
for rev in (119, 120):
    w("Data/Firmware/Actuator_%d.hex" % rev, node("ICS3-NODE-REV=%d" % rev))
w("Data/Model/Model_12.hex", image(0xC20000, "ICS3-MODEL-REV=12", 64, 32))
w("Data/Ui/Ui_7.hex", image(0xC30000, "ICS3-UI-REV=7", 64, 32))
w("Firmware/Rescue/Rescue_CitrusSystem_Ics3.hex", image(0xC00000, "ICS3-MASTER-REV=3000", 64, 32))
w("Firmware/Rescue/Rescue_Speedie_Ics3.hex", image(0xC00000, "ICS3-MASTER-REV=3000", 64, 32))
w("Firmware/Rescue/Rescue_CitrusSystem_Ics3_Arm.hex", image(0x000000, "ICS3-MASTER-REV=3000", 64, 32))
w("Firmware/Rescue/Rescue_Speedie_Ics3_Arm.hex", image(0x000000, "ICS3-MASTER-REV=3000", 64, 32))
def ics4(base, mark):
    # marker at the start; the executable properties 0x1000 on: Start, Size (8 KiB), org, product, version
    props = base.to_bytes(4, "little") + (0x2000).to_bytes(4, "little") + (1).to_bytes(2, "little") + (1).to_bytes(2, "little") + (1).to_bytes(2, "little") + bytes(2)
    out = [rec(0, 4, bytes([base >> 24, (base >> 16) & 0xFF]))]
    out.append(rec(base & 0xFFFF, 0, mark.encode().ljust(32, b"\xff")))
    out.append(rec((base + 0x1000) & 0xFFFF, 0, props))
    out.append(rec(0, 1, b""))
    return "\r\n".join(out) + "\r\n"
w("Firmware/Rescue/Rescue_CitrusSystem_Ics4.hex", ics4(0x08000000, "ICS4-MAIN-REV=1"))
w("Firmware/Rescue/Rescue_S200_CitrusSystem_Ics4.hex", ics4(0x08080000, "ICS4-SEAT-REV=1"))
