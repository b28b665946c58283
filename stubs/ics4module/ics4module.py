#!/usr/bin/env python3
"""Stand-in for the ICS4 master module (vendor 0x20C7, product 0xA0FC), which a chair's control
system presents over FTDI USB as a serial port. Here the port is a pseudo-terminal linked as
COM<n> in a folder (the program's working directory, where Mono opens "COM<n>" as a relative
path), beside a COM<n>.wmi descriptor through which the System.Management stand-in lists it with
the module's FTDI device id (and so FtdiDeviceHandler finds it).

It answers, from a state kept in a small JSON file (saved back on every change):
  - the segment layer of TlvHandler: 10 02 | H | message <= 61 | CRC-16 hi lo | 10 03, 0x10
    doubled inside; H = 0x80 End, 0x40 Start, 0x20 Finish, bits 3-2 transmit counter, 1-0
    receive counter; CRC-16/CCITT-FALSE over H and the message. Every request segment is
    acknowledged by an empty one (the last one by a final acknowledgement with Finish, which the
    program echoes); the answer goes back in segments the program acknowledges, and its final
    acknowledgement is answered by one more.
  - the payload: composite 0xA0 {command, arguments} and an unsigned int CRC over it; the answer
    has the same form. Commands: 0 status, 1 configuration information, 2 write file, 3 read
    file, 4 write parameters, 5 read parameters {first, last}, 8 seat mode. Others, and bad
    arguments: status 1. A payload of another form or with a wrong CRC gets no answer. A
    parameter write that succeeds clears the status error 0x2F07 (invalid parameters stored).
  - a restart: the program reopens the port for a reset (FtdiDeviceHandler.Reset, which also
    empties the port's input buffer). The module notices that flush (pty packet mode) and starts
    afresh: link state dropped, seat mode back to normal.
  - the bootloader (STM32 USART protocol, Enums.BootloaderCommands, ACK 0x79, NACK 0x1F): a 0x7F
    as the first byte after a restart enters it. Get, Get version, Get id, Read memory, Write
    memory, Erase, Extended erase, Go. On Go the module runs again; where the programmed image
    holds "ICS4-MAIN-REV=<n>" or "ICS4-SEAT-REV=<n>" the firmware or seat plug-in revision it
    reports becomes <n>.

Usage: ics4module.py <workdir> [--com COM4] [--state file.json] [--sample file.json]
A missing state file is copied from the sample. SIGTERM/SIGINT remove COM<n> and COM<n>.wmi.
"""
import argparse
import fcntl
import json
import os
import re
import select
import shutil
import signal
import struct
import sys
import termios
import time
import tty

HERE = os.path.dirname(os.path.abspath(__file__))

# Parameter types (RnetFtdiHandler.ParameterTypes).
TYPES = ["Void", "Int8", "Uint8", "Int16", "Uint16", "Int32", "Uint32", "Float32",
         "Int8Array", "Uint8Array", "Int16Array", "Uint16Array", "Int32Array", "Uint32Array", "Float32Array",
         "Int8Matrix", "Uint8Matrix", "Int16Matrix", "Uint16Matrix", "Int32Matrix", "Uint32Matrix", "Float32Matrix"]

ACK, NACK = 0x79, 0x1F
FLASH_START, FLASH_SIZE = 0x08000000, 0x100000


def log(*args):
    if os.environ.get("ICS4MODULE_LOG"):
        print("ics4module:", *args, file=sys.stderr, flush=True)


def crc16(data):
    """CRC-16/CCITT-FALSE (ChecksumMethods.GetIcs4PacketChecksum and GetFlashChecksum)."""
    crc = 0xFFFF
    for b in data:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021) & 0xFFFF if crc & 0x8000 else (crc << 1) & 0xFFFF
    return crc


# ---- TLV (TlvEntry) ----

def tlv(identifier, value):
    value = bytes(value)
    n = len(value)
    if n < 128:
        length = bytes([n])
    else:
        lb = n.to_bytes((n.bit_length() + 7) // 8, "big")
        length = bytes([0x80 + len(lb)]) + lb
    return bytes([identifier]) + length + value


def t_uint(v):
    v = int(v) & 0xFFFFFFFF
    return tlv(0xC0, v.to_bytes(max(1, (v.bit_length() + 7) // 8), "big"))


def t_int(v):
    v = int(v)
    b = (v & 0xFFFFFFFF).to_bytes(4, "big")
    while len(b) > 1 and ((b[0] == 0 and b[1] < 0x80) or (b[0] == 0xFF and b[1] >= 0x80)):
        b = b[1:]
    return tlv(0xC1, b)


def t_float(v):
    return tlv(0xC2, struct.pack(">f", float(v)))


def t_seq(*items):
    return tlv(0x30, b"".join(items))


def parse(data):
    """List of (identifier, value bytes); raises ValueError on a malformed entry."""
    entries, i = [], 0
    while i < len(data):
        ident, value, i = parse_at(data, i)
        entries.append((ident, value))
    return entries


def parse_at(data, i):
    """The entry at i: (identifier, value bytes, index after it). Definite short and long form,
    and indefinite form (nested entries up to 00 00)."""
    if i + 2 > len(data):
        raise ValueError("short TLV")
    ident, l = data[i], data[i + 1]
    if l == 0x80:
        j = i + 2
        while data[j:j + 2] != b"\x00\x00":
            if j >= len(data):
                raise ValueError("unterminated TLV")
            j = parse_at(data, j)[2]
        return ident, data[i + 2:j], j + 2
    if l < 0x80:
        start, n = i + 2, l
    else:
        start = i + 2 + (l - 0x80)
        n = int.from_bytes(data[i + 2:start], "big")
    if start + n > len(data):
        raise ValueError("TLV longer than its data")
    return ident, data[start:start + n], start + n


def v_uint(entry):
    ident, value = entry
    if ident != 0xC0 or not value:
        raise ValueError("not an unsigned int")
    return int.from_bytes(value, "big")


def v_number(entry):
    ident, value = entry
    if ident == 0xC0 and value:
        return int.from_bytes(value, "big")
    if ident == 0xC1 and value:
        return int.from_bytes(value, "big", signed=True)
    if ident == 0xC2 and len(value) == 4:
        return struct.unpack(">f", value)[0]
    raise ValueError("not a number")


# ---- Parameters: {"Type": name, "Value": number | [numbers] | [[numbers]]} ----

def encode_scalar(type_name, v):
    if type_name.startswith("Float"):
        return t_float(v)
    if type_name.startswith("Int"):
        return t_int(v)
    return t_uint(v)


def encode_parameter(pid, p):
    t = p["Type"]
    inner = t_uint(pid) + t_uint(TYPES.index(t))
    if t == "Void":
        pass
    elif t.endswith("Array"):
        inner += t_seq(t_uint(len(p["Value"])), *[encode_scalar(t, v) for v in p["Value"]])
    elif t.endswith("Matrix"):
        rows = p["Value"]
        cols = len(rows[0]) if rows else 0
        inner += t_seq(t_uint(len(rows)), t_uint(cols), *[encode_scalar(t, v) for row in rows for v in row])
    else:
        inner += encode_scalar(t, p["Value"])
    return tlv(0x61, inner)


def decode_parameter(entry):
    """(id, type name, value) of a parameter TLV as the program writes it."""
    ident, value = entry
    if ident != 0x61:
        raise ValueError("not a parameter")
    items = parse(value)
    pid, t = v_uint(items[0]), TYPES[v_uint(items[1])]
    if t == "Void":
        return pid, t, None
    if t.endswith("Array") or t.endswith("Matrix"):
        if items[2][0] != 0x30:
            raise ValueError("not a sequence")
        seq = parse(items[2][1])
        if t.endswith("Array"):
            n = v_uint(seq[0])
            values = [v_number(e) for e in seq[1:]]
            if len(values) != n:
                raise ValueError("array count")
            return pid, t, values
        rows, cols = v_uint(seq[0]), v_uint(seq[1])
        values = [v_number(e) for e in seq[2:]]
        if len(values) != rows * cols:
            raise ValueError("matrix size")
        return pid, t, [values[r * cols:(r + 1) * cols] for r in range(rows)]
    return pid, t, v_number(items[2])


# ---- The module ----

class Module:
    def __init__(self, workdir, com, state_path):
        self.workdir, self.com, self.state_path = workdir, com, state_path
        with open(state_path) as f:
            self.state = json.load(f)
        self.master, slave = os.openpty()
        tty.setraw(slave)
        # Our own slave descriptor stays open, so the master never reads EIO between opens.
        self.slave = slave
        fcntl.ioctl(self.master, termios.TIOCPKT, struct.pack("i", 1))
        self.link = os.path.join(workdir, com)
        self.wmi = self.link + ".wmi"
        for p in (self.link, self.wmi):
            if os.path.lexists(p):
                os.remove(p)
        os.symlink(os.ttyname(slave), self.link)
        with open(self.wmi, "w") as f:
            f.write("ICS4 Master Module\nFTDIBUS\\VID_20C7+PID_A0FC+%s&REV_%04X\\0000\n"
                    % (self.state.get("UsbSerial", "ICS40001"), int(self.state.get("HardwareRevision", 3))))
        self.flash = bytearray(b"\xFF" * FLASH_SIZE)
        self.restart()

    def save(self):
        tmp = self.state_path + ".tmp"
        with open(tmp, "w") as f:
            json.dump(self.state, f, indent=2)
        os.replace(tmp, self.state_path)

    def remove(self):
        for p in (self.link, self.wmi):
            if os.path.lexists(p):
                os.remove(p)

    def send(self, data):
        log("send", bytes(data).hex()[:40])
        os.write(self.master, bytes(data))

    def restart(self):
        """The module (re)starts: link state dropped, seat mode normal, bootloader on 0x7F."""
        self.fresh = True
        self.boot = None
        self.rx = bytearray()
        self.phase = "idle"
        self.request = bytearray()
        self.expected_tx = 0
        self.last_ack = None
        self.response = []
        self.index = 0
        self.sent_at = 0.0
        self.retries = 0
        self.seat_mode = 0

    def run(self):
        while True:
            ready = select.select([self.master], [], [], 0.05)[0]
            if ready:
                data = os.read(self.master, 4096)
                if data and data[0] != 0:
                    # Packet mode status: the program flushed its input, which it does on every
                    # (re)open of the port, i.e. a reset.
                    if data[0] & termios.TIOCPKT_FLUSHREAD:
                        log("restart")
                        self.restart()
                elif data:
                    log("recv", data[1:].hex()[:40])
                    self.received(data[1:])
            self.timers()

    def received(self, data):
        for b in data:
            if self.boot is not None:
                try:
                    self.boot.send(b)
                except StopIteration:
                    pass
            elif self.fresh and b == 0x7F and not self.rx:
                log("bootloader")
                self.boot = self.bootloader()
                next(self.boot)
                self.send([ACK])
            else:
                self.fresh = False
                self.rx.append(b)
        if self.boot is None:
            self.frames()

    # ---- segment layer ----

    def frames(self):
        while True:
            start = self.rx.find(b"\x10\x02")
            if start < 0:
                del self.rx[:max(0, len(self.rx) - 1)]
                return
            del self.rx[:start]
            body, i, end = bytearray(), 2, None
            while i + 1 < len(self.rx):
                if self.rx[i] == 0x10:
                    nxt = self.rx[i + 1]
                    if nxt == 0x10:
                        body.append(0x10)
                        i += 2
                        continue
                    if nxt == 0x03:
                        end = i + 2
                    else:
                        end = -(i)  # broken frame: drop up to here
                    break
                body.append(self.rx[i])
                i += 1
            if end is None:
                return
            if end < 0:
                del self.rx[:-end]
                continue
            del self.rx[:end]
            if len(body) >= 3 and crc16(body[:-2]) == (body[-2] << 8 | body[-1]):
                self.segment(body[0], bytes(body[1:-2]))
            else:
                log("bad segment", body.hex())

    @staticmethod
    def header(start, end, finish, tx, rx):
        return (0x80 if end else 0) | (0x40 if start else 0) | (0x20 if finish else 0) | ((tx & 3) << 2) | (rx & 3)

    def put(self, header, message=b""):
        body = bytes([header]) + bytes(message)
        crc = crc16(body)
        body += bytes([crc >> 8, crc & 0xFF])
        self.send(b"\x10\x02" + body.replace(b"\x10", b"\x10\x10") + b"\x10\x03")

    def segment(self, h, msg):
        start, end, finish, tx, rx = h & 0x40, h & 0x80, h & 0x20, (h >> 2) & 3, h & 3
        if msg:
            if start:
                self.phase, self.request, self.expected_tx = "receiving", bytearray(), 0
            if self.phase in ("receiving", "echo") and tx == (self.expected_tx - 1) & 3 and self.last_ack is not None:
                self.put(self.last_ack)  # a repeat: our acknowledgement was lost
            elif self.phase == "receiving" and tx == self.expected_tx:
                self.request += msg
                self.expected_tx = (tx + 1) & 3
                if end:
                    self.last_ack = self.header(start, end, True, 0, self.expected_tx)
                    self.phase, self.sent_at = "echo", time.time()
                else:
                    self.last_ack = self.header(start, end, False, 0, self.expected_tx)
                self.put(self.last_ack)
            return
        if self.phase == "echo" and finish:
            self.answer()
        elif self.phase == "sending":
            current = self.response[self.index]
            if rx != (((current[0] >> 2) & 3) + 1) & 3:
                return
            if self.index == len(self.response) - 1:
                if finish:
                    self.put(self.header(False, True, True, 0, rx))
                    self.phase = "idle"
            else:
                self.index += 1
                self.send_current()

    def timers(self):
        now = time.time()
        if self.phase == "echo" and now - self.sent_at > 0.5:
            self.answer()
        elif self.phase == "sending" and now - self.sent_at > 0.3:
            self.retries += 1
            if self.retries > 5:
                self.phase = "idle"
            else:
                self.send_current(retry=True)

    def answer(self):
        reply = self.handle(bytes(self.request))
        self.phase = "idle"
        if reply is None:
            return
        chunks = [reply[i:i + 61] for i in range(0, len(reply), 61)]
        self.response = [(self.header(i == 0, i == len(chunks) - 1, False, i & 3, 0), c) for i, c in enumerate(chunks)]
        self.index, self.phase = 0, "sending"
        self.send_current()

    def send_current(self, retry=False):
        if not retry:
            self.retries = 0
        self.sent_at = time.time()
        self.put(*self.response[self.index])

    # ---- commands ----

    def handle(self, payload):
        try:
            entries = parse(payload)
            if len(entries) != 2 or entries[0][0] != 0xA0:
                raise ValueError("not a command")
            command = tlv(*entries[0])
            if crc16(command) != v_uint(entries[1]):
                raise ValueError("bad payload checksum")
            args = parse(entries[0][1])
            cmd = v_uint(args[0])
        except (ValueError, IndexError) as e:
            log("refused:", e, payload.hex())
            return None
        log("command", cmd)
        handler = {0: self.status, 1: self.configuration, 2: self.write_file, 3: self.read_file,
                   4: self.write_parameters, 5: self.read_parameters, 8: self.seat}.get(cmd)
        try:
            body = handler(args[1:]) if handler else t_uint(1)
        except (ValueError, IndexError, KeyError) as e:
            log("bad arguments:", e)
            body = t_uint(1)
        answer = tlv(0xA0, t_uint(cmd) + body)
        return answer + t_uint(crc16(answer))

    def parameters(self):
        return {int(k): v for k, v in self.state["Parameters"].items()}

    def read_parameters(self, args):
        first, last = v_uint(args[0]), v_uint(args[1])
        found = [encode_parameter(pid, p) for pid, p in sorted(self.parameters().items()) if first <= pid <= last]
        return t_seq(*found) + t_uint(0)

    def write_parameters(self, args):
        if args[0][0] != 0x30:
            return t_uint(1)
        known = self.state["Parameters"]
        written = []
        for entry in parse(args[0][1]):
            try:
                pid, t, value = decode_parameter(entry)
            except (ValueError, IndexError):
                return t_uint(1)
            if str(pid) not in known:
                return t_uint(2)
            if known[str(pid)]["Type"] != t:
                return t_uint(1)
            written.append((str(pid), value))
        for pid, value in written:
            known[pid]["Value"] = value
        # Valid parameters are stored now: the "invalid parameters stored" error (0x2F07) clears.
        self.state["Status"]["ErrorCodes"] = [e for e in self.state["Status"]["ErrorCodes"] if e[0] != 0x2F07]
        self.save()
        return t_uint(0)

    def configuration(self, args):
        m = self.state["Master"]
        master = tlv(0xA0, t_uint(self.parameters().get(256, {}).get("Value", 0)) + t_uint(m["OrganisationId"])
                     + t_uint(m["ProductId"]) + t_uint(m["CommandProtocolVersion"]) + t_uint(m["Version"])
                     + t_uint(m["SeatPluginVersion"]) + t_uint(m["SeatPluginType"]))
        nodes = tlv(0xA1, b"".join(t_seq(*[t_uint(n[k]) for k in ("Id", "LinBus", "NodeType", "ActuatorType", "FunctionId",
                                                                   "SoftwareVersion", "SerialNumber")])
                                   for n in self.state["Nodes"]))
        firmwares = tlv(0xA2, b"".join(t_seq(t_uint(f["NodeType"]), t_uint(f["SoftwareVersion"]))
                                       for f in self.state["NodeFirmwares"]))
        return master + nodes + firmwares + t_uint(0)

    def status(self, args):
        s = self.state["Status"]
        blocks = tlv(0xA1, t_uint(s["Dongle"]))
        blocks += tlv(0xA2, b"".join(t_seq(t_uint(c), t_uint(a)) for c, a in s["ErrorCodes"]))
        blocks += tlv(0xA3, b"".join(t_seq(t_uint(x["Id"]), t_uint(x["Status"]), *[t_int(x[k]) for k in (
            "Position", "Speed", "SpeedMin", "SpeedMinLimiter", "SpeedMax", "SpeedMaxLimiter")]) for x in s["Seat"]))
        blocks += tlv(0xA4, b"".join(t_seq(t_uint(a["Id"]), t_int(a["Position"]), t_uint(a["Status"])) for a in s["Actuators"]))
        blocks += tlv(0xA5, b"".join(t_seq(t_uint(b["Id"]), t_uint(b["Buttons"]), t_uint(b["Status"])) for b in s["Switchboxes"]))
        return blocks + t_uint(0)

    def write_file(self, args):
        file_id = v_uint(args[0])
        if args[1][0] != 0x04:
            return t_uint(1)
        data = args[1][1]
        self.state.setdefault("Files", {})[str(file_id)] = data.hex()
        self.save()
        return t_uint(0) + t_uint(crc16(data))

    def read_file(self, args):
        data = self.state.get("Files", {}).get(str(v_uint(args[0])))
        if data is None:
            return tlv(0x04, b"") + t_uint(1)
        data = bytes.fromhex(data)
        return tlv(0x04, data) + t_uint(0) + t_uint(crc16(data))

    def seat(self, args):
        mode = v_uint(args[0])
        if mode not in (0, 1):
            return t_uint(1)
        if mode == self.seat_mode:
            return t_uint(2)
        self.seat_mode = mode
        return t_uint(0)

    # ---- bootloader ----

    def bootloader(self):
        """Fed one byte at a time; answers as the STM32 USART bootloader."""
        commands = [0x00, 0x01, 0x02, 0x11, 0x21, 0x31, 0x43, 0x44]

        def take(n):
            got = []
            for _ in range(n):
                got.append((yield))
            return got

        def xor(bs):
            x = 0
            for b in bs:
                x ^= b
            return x

        while True:
            c = yield
            if c == 0x7F:
                self.send([ACK])
                continue
            if (yield) != c ^ 0xFF or c not in commands:
                self.send([NACK])
                continue
            self.send([ACK])
            if c == 0x00:
                self.send(bytes([len(commands), 0x31] + commands + [ACK]))
            elif c == 0x01:
                self.send([0x31, 0, 0, ACK])
            elif c == 0x02:
                self.send([1, 0x04, 0x13, ACK])
            elif c in (0x11, 0x21, 0x31):
                a = (yield from take(5))
                address = int.from_bytes(bytes(a[:4]), "big")
                if xor(a) != 0 or not FLASH_START <= address < FLASH_START + FLASH_SIZE:
                    self.send([NACK])
                    continue
                self.send([ACK])
                offset = address - FLASH_START
                if c == 0x21:
                    self.go()
                    return
                n = yield
                if c == 0x11:
                    if (yield) != n ^ 0xFF:
                        self.send([NACK])
                        continue
                    self.send([ACK])
                    self.send(self.flash[offset:offset + n + 1].ljust(n + 1, b"\xFF"))
                else:
                    data = (yield from take(n + 1))
                    if (yield) != xor([n] + data) or offset + n + 1 > FLASH_SIZE:
                        self.send([NACK])
                        continue
                    self.flash[offset:offset + n + 1] = bytes(data)
                    self.send([ACK])
            elif c == 0x43:
                n = yield
                yield from take(1 if n == 0xFF else n + 2)
                self.flash[:] = b"\xFF" * FLASH_SIZE
                self.send([ACK])
            elif c == 0x44:
                a = (yield from take(2))
                n = a[0] << 8 | a[1]
                if n < 0xFFF0:
                    a += (yield from take(2 * (n + 1)))
                check = yield
                if xor(a) != check:
                    self.send([NACK])
                    continue
                self.flash[:] = b"\xFF" * FLASH_SIZE
                self.send([ACK])

    def go(self):
        """Leaves the bootloader; the programmed image's revisions become the reported ones."""
        image = bytes(self.flash)
        for key, marker in (("Version", b"ICS4-MAIN-REV="), ("SeatPluginVersion", b"ICS4-SEAT-REV=")):
            m = re.search(re.escape(marker) + rb"([0-9]+)", image)
            if m:
                self.state["Master"][key] = int(m.group(1))
        self.save()
        self.boot = None
        self.fresh = False
        log("go: revisions", self.state["Master"]["Version"], self.state["Master"]["SeatPluginVersion"])


def main():
    ap = argparse.ArgumentParser(description="Stand-in ICS4 master module on COM<n> in <workdir>")
    ap.add_argument("workdir")
    ap.add_argument("--com", default="COM4")
    ap.add_argument("--state", help="state file (default <workdir>/ics4module.json)")
    ap.add_argument("--sample", default=os.path.join(HERE, "Sample.json"))
    a = ap.parse_args()
    workdir = os.path.abspath(a.workdir)
    state = a.state or os.path.join(workdir, "ics4module.json")
    if not os.path.exists(state):
        shutil.copyfile(a.sample, state)
    module = Module(workdir, a.com.upper(), state)

    def stop(*_):
        module.remove()
        sys.exit(0)

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    print("ICS4 master module on", module.link, flush=True)
    try:
        module.run()
    finally:
        module.remove()


if __name__ == "__main__":
    main()
