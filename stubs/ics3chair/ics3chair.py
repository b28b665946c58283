#!/usr/bin/env python3
"""Stand-in for an ICS3 chair: the master of the chair's control system and its nodes, as the
program reaches them over a COM port (RnetSerialHandler) or through the R-net dongle
(RnetDongleHandler, via stubs/DongleInterface).

It keeps the chair's state (settings, parameters, serial numbers, revisions, parameter lists),
loads it from a JSON file (see sample-chair.json), answers the program's ICS3 frames from it
and stores what the program writes (back into the file with --save).

    ics3chair.py STATE.json --dir WORKDIR [--port COM7] [--dongle-socket PATH] [--save] [--trace FILE]

--port: creates a pseudo-terminal and links it as WORKDIR/COM<n>, where Mono opens the port
        name as a relative path (the program then needs stubs/ptyfix through LD_PRELOAD).
--dongle-socket: listens on this unix socket for the dongle stand-in library, which carries the
        frames of Download/Upload(server, 0xFF0100, ...) to and from this chair (default
        WORKDIR/RnetDongle.sock; "" for none).
The links and the socket are removed on SIGTERM/SIGINT (with --stdin: also when standard input
closes, as the tests stop it).
--trace: appends a line to FILE for each frame received: its link ("port" or "dongle") and command.

Programming (RnetHandler.ProgramMaster/RescueMaster and ProgramNode): the stand-in takes the hex
lines through the master's and the node's bootloader and learns the revision of what was programmed
from a mark in the image's data: "ICS3-MASTER-REV=<n>", "ICS3-MODEL-REV=<n>" or "ICS3-UI-REV=<n>"
sets the master's firmware, model or UI revision (parameters 7, 10, 11), "ICS3-NODE-REV=<n>" the
programmed node's firmware revision (the node at the system id programmed, else the node of that
node type, as a rescue addresses it). An image without a mark leaves the revisions as they are.

Frames, as MiriRio's RnetHandler builds and parses them: 02 LEN ... SUM, LEN+2 bytes in
all, SUM = 255 - (sum of the other bytes, carry folded twice); command at [3]. Command 0x12
carries the request type at [7] and an inner checksum before SUM.
"""
import argparse
import json
import re
import os
import select
import signal
import socket
import sys
import threading
import time
import tty

TEXT_SETTINGS = range(68, 76)   # LastSavedBy1..8: 32-byte strings in four 8-byte rows x = 0..3
NODE_INFO = 103                 # IdNodeInfo: x 1 function node index, 7 required, 8 error mask
MASTER = 16                     # SystemId.Master
ACK_OK, ACK_INCORRECT_ID = 0, 3
# Parameter numbers of the named node fields and their lengths (little-endian on the wire).
NAMED = {"serial": (2, 3), "nodeType": (3, 1), "actuatorType": (6, 2), "firmware": (7, 2),
         "model": (10, 2), "ui": (11, 2)}
NODE_INFO_FIELDS = {"index": 1, "required": 7, "errorMask": 8}
LIST_FIELDS = ["min", "max", "default", "speedIn", "speedOut", "errorsMask"]
REVISION_MARK = re.compile(rb"ICS3-(MASTER|MODEL|UI|NODE)-REV=([0-9]+)")
MARK_PARAMETER = {b"MASTER": 7, b"MODEL": 10, b"UI": 11, b"NODE": 7}
SETTINGS_DOWNLOADED = (41, 0, 1)


def outer_checksum(frame):
    total = sum(frame[:-1])
    total = (total & 0xFF) + (total >> 8)
    total = (total & 0xFF) + (total >> 8)
    return (255 - total) & 0xFF


def finish(frame):
    """Sets the checksums as PacketIcs3.CalculateChecksums does."""
    frame = bytearray(frame)
    if frame[3] == 0x12:
        frame[-2] = (0xFF - sum(frame[5:-2])) & 0xFF
    frame[-1] = outer_checksum(frame)
    return bytes(frame)


def simple(command, payload=b"", sid=0):
    return finish(bytes([0x02, len(payload) + 3, sid, command]) + bytes(payload) + b"\x00")


def ack(status=ACK_OK):
    return simple(0xFD, bytes([status]))


def function_id_nr(sid):
    # RnetHandler.ReadFunctionId: the master (0x10) keeps it in parameter 4, nodes in 19.
    return 4 if sid == MASTER else 19


class Chair:
    def __init__(self, path, save):
        self.path, self.save_file = path, save
        self.lock = threading.Lock()
        with open(path) as f:
            state = json.load(f)
        self.extra = {k: v for k, v in state.items()
                      if k not in ("settings", "texts", "master", "nodes", "parameterLists")}
        self.settings = {}
        for key, value in state.get("settings", {}).items():
            self.settings[tuple(int(p) for p in key.split(","))] = int(value)
        self.texts = {}
        for key, value in state.get("texts", {}).items():
            self.set_text(int(key), value.encode("latin-1"))
        self.params = {}
        self.nodes = []
        for node in [dict(state.get("master", {}), sid=MASTER)] + state.get("nodes", []):
            sid = int(node["sid"])
            self.nodes.append(sid)
            for name, (nr, length) in NAMED.items():
                if name in node:
                    self.params[(sid, nr)] = int(node[name]).to_bytes(length, "little")
            if "function" in node:
                self.params[(sid, function_id_nr(sid))] = bytes([int(node["function"])])
            for nr, data in node.get("parameters", {}).items():
                self.params[(sid, int(nr))] = bytes(data)
            if sid != MASTER:
                for name, x in NODE_INFO_FIELDS.items():
                    if name in node:
                        self.settings[(NODE_INFO, x, sid - 1)] = int(node[name])
        self.lists = {}
        for entry in state.get("parameterLists", []):
            header = bytearray(16)
            header[0:4] = bytes([entry["functionId"], entry["functionType"], entry["nodeTypeId"],
                                 entry["actuatorType"]])
            for i, name in enumerate(LIST_FIELDS):
                header[4 + 2 * i:6 + 2 * i] = int(entry.get(name, 0)).to_bytes(2, "little")
            params = bytearray(4 * 32)
            for i, (index, length, data) in enumerate(entry.get("parameters", [])):
                params[4 * i:4 * i + 4] = bytes([index, length]) + int(data).to_bytes(2, "little")
            key = (header[0], header[1], header[3])
            self.lists[key] = {"headerLength": entry.get("headerLength", 16), "header": header,
                               "params": params}

    # --- state ------------------------------------------------------------------------------

    def set_text(self, sid, data):
        data = bytes(data[:32]).ljust(32, b"\x00")
        for x in range(4):
            self.texts[(sid, x)] = data[8 * x:8 * x + 8]

    def text(self, sid):
        data = b"".join(self.texts.get((sid, x), bytes(8)) for x in range(4))
        return data.split(b"\x00")[0].decode("latin-1")

    def save(self):
        if not self.save_file:
            return
        state = dict(self.extra)
        nodes = []
        for sid in self.nodes:
            node = {"sid": sid} if sid != MASTER else {}
            for name, (nr, length) in NAMED.items():
                if (sid, nr) in self.params:
                    node[name] = int.from_bytes(self.params[(sid, nr)], "little")
            if (sid, function_id_nr(sid)) in self.params:
                node["function"] = self.params[(sid, function_id_nr(sid))][0]
            if sid != MASTER:
                for name, x in NODE_INFO_FIELDS.items():
                    if (NODE_INFO, x, sid - 1) in self.settings:
                        node[name] = self.settings[(NODE_INFO, x, sid - 1)]
            named = {nr for nr, _ in NAMED.values()} | {function_id_nr(sid)}
            other = {str(nr): list(v) for (s, nr), v in sorted(self.params.items())
                     if s == sid and nr not in named}
            if other:
                node["parameters"] = other
            nodes.append(node)
        state["master"] = nodes[0]
        state["nodes"] = nodes[1:]
        state["settings"] = {"%d,%d,%d" % k: v for k, v in sorted(self.settings.items())
                             if not (k[0] == NODE_INFO and k[1] in NODE_INFO_FIELDS.values()
                                     and k[2] + 1 in self.nodes)}
        state["texts"] = {str(sid): self.text(sid) for sid in sorted({s for s, _ in self.texts})}
        lists = []
        for entry in self.lists.values():
            h = entry["header"]
            item = {"functionId": h[0], "functionType": h[1], "nodeTypeId": h[2],
                    "actuatorType": h[3], "headerLength": entry["headerLength"]}
            for i, name in enumerate(LIST_FIELDS):
                item[name] = int.from_bytes(h[4 + 2 * i:6 + 2 * i], "little")
            p = entry["params"]
            item["parameters"] = [[p[i], p[i + 1], int.from_bytes(p[i + 2:i + 4], "little")]
                                  for i in range(0, len(p), 4)]
            lists.append(item)
        state["parameterLists"] = lists
        temp = self.path + ".tmp"
        with open(temp, "w") as f:
            json.dump(state, f, indent=2)
        os.replace(temp, self.path)

    # --- frames -----------------------------------------------------------------------------

    def answer(self, frame, link):
        """Gives the reply bytes to one well-formed frame."""
        command = frame[3]
        if command == 0x12 and len(frame) == 22:
            return self.answer_request(frame)
        if command == 3:                                    # configuration mode on/off
            self.extra["configurationMode"] = frame[5]
            return ack()
        if command == 7:                                    # clear system id
            if frame[5] == 1:                               # reset a node type's address (rescue)
                self.address_reset = frame[6]
            return ack()
        if command == 32:                                   # reset: ACK, then the start-up text
            # Settings once downloaded and cleared since (an update of a node) are downloaded
            # to the nodes again at start-up.
            if self.settings.get(SETTINGS_DOWNLOADED) == 0 and self.extra.get("settingsWritten"):
                self.settings[SETTINGS_DOWNLOADED] = 1
            link.later(0.3, b"\r\nICS3 master running\r\n")
            return ack()
        if command == 29 and str(frame[2]) in self.extra.get("strokes", {}):
            # drive an actuator with a stroke: the speed moves its position, which stops at 0 and
            # at the stroke with error bit 4 (the end stop the calibration drives into)
            stroke = self.extra["strokes"][str(frame[2])]
            position = self.extra.setdefault("positions", {}).get(str(frame[2]), [0, 0])[0]
            moved = position + int.from_bytes(frame[5:7], "little", signed=True)
            self.extra["positions"][str(frame[2])] = [min(max(moved, 0), stroke),
                                                       4 if not 0 <= moved <= stroke else 0]
            self.save()
            return ack()
        if command in (9, 29, 34):                          # calibrate type, drive node, UI checksum
            return ack()
        if command == 33:                                   # joystick icon: axis, type, icon
            icons = self.extra.setdefault("icons", {})
            icons["%d,%d" % (frame[5], frame[6])] = int.from_bytes(frame[7:11], "little")
            self.save()
            return ack()
        if command == 28:                                   # position of a node: two shorts
            position = self.extra.get("positions", {}).get(str(frame[2]), [0, 0])
            return simple(28, b"\x00" + b"".join(int(v).to_bytes(2, "little", signed=True)
                                                 for v in position), frame[2])
        if command == 12:                                   # errors and positions of system ids 1..13
            # (as verify and live status take them) from byte 14 on: the error word of "errors"
            # (the end stop's error answers only the drive's position reads)
            data = bytearray(10)
            for sid in range(1, 14):
                position = self.extra.get("positions", {}).get(str(sid), [0, 0])[0]
                error = self.extra.get("errors", {}).get(str(sid), 0)
                data += int(error).to_bytes(2, "big") + int(position).to_bytes(2, "big", signed=True)
            return simple(12, data)
        if command == 26:                                   # write a parameter list page
            return self.write_list_page(frame)
        if command == 27:                                   # write one parameter list entry
            return self.write_list_entry(frame)
        if command == 30:                                   # clear the parameter lists
            self.lists.clear()
            self.save()
            return ack()
        if command == 31:                                   # read a parameter list page
            return self.read_list_page(frame)
        if command == 0x0A:                                 # erase master: ACK, "+P", then hex lines
            link.mode, link.target, link.image = "master", MASTER, bytearray()
            return ack() + b"+P"
        if command == 5 and frame[5] == 1:                  # program node: ACK, then its bootloader
            link.mode, link.target, link.image = "node", self.node_at(frame[2]), bytearray()
            return ack()
        if command == 0x0D:                                 # read bootloader: ACK, 2 bytes, 8 KB
            return ack() + b"\x00\x00" + bytes(self.extra.get("bootloader", [0xFF] * 8192))
        return ack(ACK_INCORRECT_ID)

    def answer_request(self, frame):
        reply = bytearray(frame)
        kind, sid = frame[7], frame[8]
        if kind in (2, 3, 6):                               # read / write / live value of a setting
            sid, x, y = frame[8], frame[9], frame[10]
            if kind == 3:
                if sid in TEXT_SETTINGS:
                    self.texts[(sid, x)] = bytes(frame[11:19])
                else:
                    self.settings[(sid, x, y)] = frame[11] | (frame[12] << 8)
                    if (sid, x, y) == SETTINGS_DOWNLOADED and self.settings[(sid, x, y)]:
                        self.extra["settingsWritten"] = True
                self.save()
            elif sid in TEXT_SETTINGS:
                reply[11:19] = self.texts.get((sid, x), bytes(8))
            elif kind == 6:                                 # live: the program asks with y 0
                value = next((v for (i, vx, _), v in sorted(self.settings.items()) if (i, vx) == (sid, x)), 0)
                reply[11:13] = self.settings.get((sid, x, y), value).to_bytes(2, "big")
            else:
                reply[11:13] = self.settings.get((sid, x, y), 0).to_bytes(2, "big")
            return finish(reply)
        if kind in (7, 8):                                  # read / write a node's parameter
            nr, length = frame[9], frame[10]
            if sid not in self.nodes or not 0 < length <= 8:
                reply[10] = 0                               # no node answered
                return finish(reply)
            if kind == 8:
                self.params[(sid, nr)] = bytes(frame[11:11 + length])
                self.save()
            else:
                reply[11] = 0
                reply[12:12 + length] = self.params.get((sid, nr), b"").ljust(length, b"\x00")[:length]
            return finish(reply)
        return ack(ACK_INCORRECT_ID)

    def write_list_page(self, frame):
        page, msg = frame[4], frame[5:-1]
        header_length = len(msg) - 32
        key = (msg[0], msg[1], msg[3])
        entry = self.lists.setdefault(key, {"headerLength": header_length, "header": bytearray(16),
                                            "params": bytearray(4 * 32)})
        entry["headerLength"] = header_length
        entry["header"][0:header_length] = msg[0:header_length]
        entry["params"][32 * page:32 * page + 32] = msg[header_length:]
        self.save()
        return ack()

    def write_list_entry(self, frame):
        key = (frame[5], frame[6], frame[7])
        index, length, data = frame[8], frame[9], frame[10:12]
        entry = self.lists.get(key)
        if entry is None:
            header = bytearray(16)
            header[0], header[1], header[3] = key
            entry = self.lists[key] = {"headerLength": 16, "header": header,
                                       "params": bytearray(4 * 32)}
        params = entry["params"]
        slots = [i for i in range(0, len(params), 4) if params[i] == index and params[i + 1]]
        slots += [i for i in range(0, len(params), 4) if params[i] == 0 and params[i + 1] == 0]
        if not slots:
            return ack(ACK_INCORRECT_ID)
        params[slots[0]:slots[0] + 4] = bytes([index, length]) + data
        self.save()
        return ack()

    def read_list_page(self, frame):
        page, key = frame[4], (frame[5], frame[6], frame[7])
        entry = self.lists.get(key)
        if entry is None or page > 3:
            return simple(31, b"\x00")                      # 6 bytes: no such entry
        msg = bytes(entry["header"][:entry["headerLength"]]) + bytes(entry["params"][32 * page:32 * page + 32])
        return simple(31, bytes([page]) + msg)

    # --- bootloaders (raw bytes, no frames) -------------------------------------------------

    def node_at(self, sid):
        """The node programmed at sid: the node with that system id, else one of that node type
        (first the node type whose address a rescue reset)."""
        if sid in self.nodes and sid != getattr(self, "address_reset", None):
            return sid
        return next((s for s in self.nodes if s != MASTER and self.params.get((s, 3), b"\0")[0] == sid), sid)

    def programmed(self, link):
        """The image is written: the revision marks in its data set the revisions."""
        for kind, revision in REVISION_MARK.findall(bytes(link.image)):
            if (kind == b"NODE") == (link.target != MASTER):
                self.params[(link.target, MARK_PARAMETER[kind])] = int(revision).to_bytes(2, "little")
        link.image = bytearray()
        self.save()

    @staticmethod
    def record_data(line):
        """The data of a data record (type 0) of a hex line's bytes."""
        return line[4:-1] if len(line) > 5 and line[3] == 0 else b""

    def bootloader(self, link):
        """Consumes raw bootloader bytes of link.buffer; returns False when more are needed."""
        buf = link.buffer
        if link.mode == "master":
            if buf[0] == 0x02:                              # a frame again (the reset after the lines)
                link.mode = "frames"
                self.programmed(link)
                return True
            if buf[0] != ord(":"):
                del buf[0]
                return True
            line = self.hex_line(buf, 0)
            if line is None:
                return False
            link.image += self.record_data(line)
            link.send(b"\x02")                              # line written
            return True
        # node: 0x55 until echoed, CONNECT / OK!, "S<line>F" answered "S<hex sum>\r", "SS", 0x02
        if buf[0] == 0x55:
            del buf[0]
            link.send(b"\x55CONNECT")
            return True
        if buf[:3] == b"OK!":
            del buf[:3]
            link.send(b"OK!")
            return True
        if buf[:2] == b"SS":
            del buf[:2]
            return True
        if buf[0] == ord("S"):
            line = self.hex_line(buf, 1)
            if line is None:
                return False
            link.image += self.record_data(line)
            link.send(b"S" + ("%02X" % (sum(line[:-1]) & 0xFF)).encode() + b"\r")
            return True
        if buf[0] == 0x02:                                  # end of programming
            del buf[0]
            link.mode = "frames"
            self.programmed(link)
            return True
        if len(buf) < 3 and b"OK!".startswith(bytes(buf)):
            return False
        del buf[0]
        return True

    @staticmethod
    def hex_line(buf, trailer):
        """Takes one ASCII hex record (start char, count, address, type, data, checksum, then
        `trailer` more bytes) from buf and gives its bytes, or None when incomplete."""
        if len(buf) < 3:
            return None
        try:
            count = int(bytes(buf[1:3]).decode(), 16)
        except ValueError:
            del buf[0]
            return b""
        size = 1 + 2 * (count + 5) + trailer
        if len(buf) < size:
            return None
        text = bytes(buf[1:1 + 2 * (count + 5)]).decode("latin-1")
        del buf[:size]
        try:
            return bytes.fromhex(text)
        except ValueError:
            return b""


class Link:
    """One way into the chair: the pty master or a dongle socket connection."""

    def __init__(self, chair, fd, write):
        self.chair, self.fd, self.write = chair, fd, write
        self.buffer = bytearray()
        self.mode = "frames"
        self.target, self.image = MASTER, bytearray()

    def send(self, data):
        try:
            self.write(data)
        except OSError:
            pass

    def later(self, seconds, data):
        timer = threading.Timer(seconds, lambda: self.send(data))
        timer.daemon = True
        timer.start()

    def received(self, data):
        self.buffer += data
        with self.chair.lock:
            while self.buffer:
                if self.mode != "frames":
                    if not self.chair.bootloader(self):
                        return
                    continue
                if self.buffer[0] != 0x02:
                    del self.buffer[0]
                    continue
                if len(self.buffer) < 2 or len(self.buffer) < self.buffer[1] + 2:
                    return
                frame = bytes(self.buffer[:self.buffer[1] + 2])
                del self.buffer[:len(frame)]
                if self.chair.trace:
                    with open(self.chair.trace, "a") as f:
                        f.write("%s %d\n" % ("port" if isinstance(self.fd, int) else "dongle", frame[3]))
                if frame[1] < 4 or outer_checksum(frame) != frame[-1]:
                    self.send(simple(0xFE, bytes([2])))     # master error: wrong SUM / LEN
                    continue
                self.send(self.chair.answer(frame, self))


def main():
    parser = argparse.ArgumentParser(description="Stand-in ICS3 chair")
    parser.add_argument("state")
    parser.add_argument("--dir", default=".")
    parser.add_argument("--port", default="")
    parser.add_argument("--dongle-socket", default=None)
    parser.add_argument("--save", action="store_true")
    parser.add_argument("--stdin", action="store_true", help="stop when standard input closes")
    parser.add_argument("--trace", default="")
    args = parser.parse_args()
    chair = Chair(args.state, args.save)
    chair.trace = args.trace
    workdir = os.path.abspath(args.dir)
    created = []
    readers = {}

    def identity(path):
        status = os.lstat(path)
        return status.st_ino, status.st_ctime_ns

    def stop(*_):
        # A link or socket that a later stand-in has put in its place by now stays.
        for path, ident in created:
            try:
                if identity(path) == ident:
                    os.unlink(path)
            except OSError:
                pass
        sys.exit(0)

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)

    if args.port:
        master, slave = os.openpty()
        tty.setraw(slave)                                   # no echo before the program sets it
        link_path = os.path.join(workdir, args.port)
        if os.path.islink(link_path) or os.path.exists(link_path):
            os.unlink(link_path)
        os.symlink(os.ttyname(slave), link_path)
        created.append((link_path, identity(link_path)))
        readers[master] = Link(chair, master, lambda d, fd=master: os.write(fd, d))
    listener = None
    socket_path = args.dongle_socket if args.dongle_socket is not None else os.path.join(workdir, "RnetDongle.sock")
    if socket_path:
        if os.path.exists(socket_path):
            os.unlink(socket_path)
        listener = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
        listener.bind(socket_path)
        listener.listen(4)
        created.append((socket_path, identity(socket_path)))
    if args.stdin:
        def watch():
            while sys.stdin.buffer.read(4096):
                pass
            os.kill(os.getpid(), signal.SIGTERM)
        threading.Thread(target=watch, daemon=True).start()
    print("ready", flush=True)

    while True:
        fds = list(readers) + ([listener.fileno()] if listener else [])
        ready, _, _ = select.select(fds, [], [])
        for fd in ready:
            if listener and fd == listener.fileno():
                conn, _ = listener.accept()
                readers[conn.fileno()] = Link(chair, conn, conn.sendall)
                continue
            link = readers[fd]
            try:
                data = os.read(fd, 4096) if isinstance(link.fd, int) else link.fd.recv(4096)
            except OSError:
                data = b""
            if not data:
                if isinstance(link.fd, int):
                    time.sleep(0.05)                        # pty without a reader: wait
                    continue
                del readers[fd]
                link.fd.close()
                continue
            link.received(data)


if __name__ == "__main__":
    main()
