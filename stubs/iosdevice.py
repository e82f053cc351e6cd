#!/usr/bin/env python3
"""Stand-in for an iOS device on USB and the usbmuxd daemon that libimobiledevice talks to.

It serves the usbmuxd socket protocol (16-byte header, plist messages): ListDevices, Listen
(Attached / Detached notices), Connect to a port of the device. On the device, port 62078 is
lockdownd (QueryType, GetValue for the device's name, Goodbye) and port 9876 is joined to the
console stand-in given by --console. libusbmuxd finds this stand-in through
USBMUXD_SOCKET_ADDRESS ("UNIX:/path" or "127.0.0.1:port").

    python3 stubs/iosdevice.py --socket UNIX:/tmp/usbmuxd --console 127.0.0.1:19610 [--attached]

Commands on stdin: attach, detach, quit (the device starts detached unless --attached).
"""
import argparse, os, plistlib, socket, struct, sys, threading

LOCKDOWN_PORT = 62078
RESULT_OK, RESULT_BADDEV, RESULT_CONNREFUSED = 0, 2, 3


class Muxd:
    def __init__(self, args):
        self.args = args
        self.device_id = 1
        self.attached = False
        self.lock = threading.Lock()
        self.listeners = []     # sockets of clients that sent Listen
        self.links = []         # sockets of device connections, dropped on detach

    def device_props(self):
        return {"ConnectionSpeed": 480000000, "ConnectionType": "USB", "DeviceID": self.device_id,
                "LocationID": 0, "ProductID": 0x12a8, "SerialNumber": self.args.udid}

    def attached_msg(self):
        return {"MessageType": "Attached", "DeviceID": self.device_id, "Properties": self.device_props()}

    # --- usbmuxd packets
    @staticmethod
    def send(sock, tag, msg):
        body = plistlib.dumps(msg, fmt=plistlib.FMT_XML)
        sock.sendall(struct.pack("<IIII", 16 + len(body), 1, 8, tag) + body)

    @staticmethod
    def recv_exact(sock, n):
        data = b""
        while len(data) < n:
            chunk = sock.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def result(self, sock, tag, number):
        self.send(sock, tag, {"MessageType": "Result", "Number": number})

    def serve_client(self, sock):
        try:
            while True:
                header = self.recv_exact(sock, 16)
                if header is None:
                    break
                length, version, message, tag = struct.unpack("<IIII", header)
                msg = plistlib.loads(self.recv_exact(sock, length - 16)) if length > 16 else {}
                kind = msg.get("MessageType")
                if kind == "ListDevices":
                    with self.lock:
                        devices = [self.attached_msg()] if self.attached else []
                    self.send(sock, tag, {"DeviceList": devices})
                elif kind == "Listen":
                    with self.lock:
                        self.result(sock, tag, RESULT_OK)
                        self.listeners.append(sock)
                        if self.attached:
                            self.send(sock, 0, self.attached_msg())
                elif kind == "Connect":
                    # PortNumber arrives in network byte order inside the integer.
                    port = struct.unpack("<H", struct.pack(">H", msg.get("PortNumber", 0)))[0]
                    self.connect(sock, tag, msg.get("DeviceID"), port)
                    return
                elif kind == "ReadBUID":
                    self.send(sock, tag, {"BUID": "00000000-0000-0000-0000-000000000000"})
                else:
                    self.result(sock, tag, 1)
        except OSError:
            pass
        with self.lock:
            if sock in self.listeners:
                self.listeners.remove(sock)
        sock.close()

    def connect(self, sock, tag, device_id, port):
        with self.lock:
            ok = self.attached and device_id == self.device_id
        if not ok:
            self.result(sock, tag, RESULT_BADDEV)
            sock.close()
            return
        if port == LOCKDOWN_PORT:
            self.result(sock, tag, RESULT_OK)
            self.track(sock)
            self.lockdownd(sock)
            return
        if port != self.args.port:
            self.result(sock, tag, RESULT_CONNREFUSED)
            sock.close()
            return
        host, cport = self.args.console.rsplit(":", 1)
        try:
            peer = socket.create_connection((host, int(cport)), timeout=5)
            peer.settimeout(None)
        except OSError:
            self.result(sock, tag, RESULT_CONNREFUSED)
            sock.close()
            return
        self.result(sock, tag, RESULT_OK)
        self.track(sock)
        self.track(peer)
        print("connected port %d to console %s" % (port, self.args.console), flush=True)
        threading.Thread(target=self.pump, args=(peer, sock), daemon=True).start()
        self.pump(sock, peer)

    def track(self, sock):
        with self.lock:
            self.links.append(sock)

    def pump(self, src, dst):
        try:
            while True:
                data = src.recv(65536)
                if not data:
                    break
                dst.sendall(data)
        except OSError:
            pass
        for s in (src, dst):
            try:
                s.shutdown(socket.SHUT_RDWR)
            except OSError:
                pass

    # --- lockdownd on the device: [big-endian length][plist]
    def lockdownd(self, sock):
        try:
            while True:
                header = self.recv_exact(sock, 4)
                if header is None:
                    break
                req = plistlib.loads(self.recv_exact(sock, struct.unpack(">I", header)[0]))
                request = req.get("Request")
                reply = {"Request": request}
                values = {"DeviceName": self.args.name, "UniqueDeviceID": self.args.udid}
                if request == "QueryType":
                    reply["Type"] = "com.apple.mobile.lockdown"
                elif request == "GetValue":
                    key = req.get("Key")
                    if key is None:
                        reply["Value"] = values
                    elif key in values:
                        reply["Key"] = key
                        reply["Value"] = values[key]
                    else:
                        reply["Error"] = "MissingValue"
                elif request != "Goodbye":
                    reply["Error"] = "InvalidService"
                body = plistlib.dumps(reply, fmt=plistlib.FMT_XML)
                sock.sendall(struct.pack(">I", len(body)) + body)
                if request == "Goodbye":
                    break
        except OSError:
            pass
        sock.close()

    # --- plugging in and out
    def set_attached(self, attached):
        with self.lock:
            if attached == self.attached:
                return
            self.attached = attached
            msg = self.attached_msg() if attached else {"MessageType": "Detached", "DeviceID": self.device_id}
            for s in list(self.listeners):
                try:
                    self.send(s, 0, msg)
                except OSError:
                    self.listeners.remove(s)
            links, self.links = self.links, []
            if not attached:
                self.device_id += 1     # usbmuxd numbers every plug-in anew
        for s in links:
            try:
                s.shutdown(socket.SHUT_RDWR)
            except OSError:
                pass
        print("attached" if attached else "detached", self.args.udid, flush=True)


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--socket", default=os.environ.get("USBMUXD_SOCKET_ADDRESS", "UNIX:/var/run/usbmuxd"))
    p.add_argument("--udid", default="0123456789abcdef0123456789abcdef01234567")
    p.add_argument("--name", default="GameTalk iPhone")
    p.add_argument("--port", type=int, default=9876, help="device port joined to the console")
    p.add_argument("--console", default="127.0.0.1:9876", help="host:port of the console stand-in")
    p.add_argument("--attached", action="store_true")
    args = p.parse_args()

    muxd = Muxd(args)
    if args.socket.startswith("UNIX:"):
        path = args.socket[5:]
        if os.path.exists(path):
            os.unlink(path)
        server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
        server.bind(path)
    else:
        host, port = args.socket.rsplit(":", 1)
        server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        server.bind((host, int(port)))
    server.listen(16)

    def accept():
        while True:
            sock, _ = server.accept()
            threading.Thread(target=muxd.serve_client, args=(sock,), daemon=True).start()
    threading.Thread(target=accept, daemon=True).start()
    print("usbmuxd stand-in on %s, device %s (%s)" % (args.socket, args.udid, args.name), flush=True)
    if args.attached:
        muxd.set_attached(True)

    for line in sys.stdin:
        cmd = line.strip().lower()
        if cmd == "attach":
            muxd.set_attached(True)
        elif cmd == "detach":
            muxd.set_attached(False)
        elif cmd == "quit":
            break
        elif cmd:
            print("commands: attach, detach, quit", flush=True)
    if args.socket.startswith("UNIX:"):
        os.unlink(args.socket[5:])


if __name__ == "__main__":
    main()
