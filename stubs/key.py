#!/usr/bin/env python3
"""Stand-in for the USB key (HID, VID 0x5131, PID 0x2007): the other end of the Windows stand-in's
HID device, a Unix socket in $KY_STUB_DIR (key.sock).

Prints every output report the host writes, as hex. Each line typed on stdin is one of:
  a frame in hex, e.g. "07 F6 FC 20 00 00 00": sent as the input report [0][0][len+2][frame...]
  unplug / plug: the key is pulled out / put back in
  quit
"""
import os
import socket
import sys
import threading

REPORT_LEN = 65
state = os.environ.get("KY_STUB_DIR") or "/tmp/kystub"
path = os.path.join(state, "key.sock")
lock = threading.Lock()
conns = []
server = None


def say(text):
    print(text, flush=True)


def serve(srv):
    while True:
        try:
            conn, _ = srv.accept()
        except OSError:
            return
        threading.Thread(target=read_host, args=(conn,), daemon=True).start()


def read_host(conn):
    hello = conn.recv(1)
    if not hello:
        conn.close()
        return
    iface = hello[0]
    with lock:
        conns.append(conn)
    say(f"host opened interface mi_0{iface}")
    try:
        while True:
            buf = b""
            while len(buf) < REPORT_LEN:
                chunk = conn.recv(REPORT_LEN - len(buf))
                if not chunk:
                    raise EOFError
                buf += chunk
            size = buf[2] if buf[2] >= 2 else len(buf) - 1
            say("report: " + buf[: 1 + size].hex(" ").upper() + "   frame: " + buf[3 : 1 + size].hex(" ").upper())
    except (EOFError, OSError):
        pass
    with lock:
        if conn in conns:
            conns.remove(conn)
    conn.close()
    say(f"host closed interface mi_0{iface}")


def plug():
    global server
    if server:
        return
    if os.path.exists(path):
        os.unlink(path)
    server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    server.bind(path)
    server.listen(4)
    threading.Thread(target=serve, args=(server,), daemon=True).start()
    say("key plugged in")


def unplug():
    global server
    if not server:
        return
    os.unlink(path)
    server.close()
    server = None
    with lock:
        for c in conns:
            c.shutdown(socket.SHUT_RDWR)
        conns.clear()
    say("key pulled out")


def send(frame):
    report = bytes([0, 0, len(frame) + 2]) + frame
    report = report.ljust(REPORT_LEN, b"\0")
    with lock:
        targets = list(conns)
    for c in targets:
        c.sendall(report)
    say(f"sent: {frame.hex(' ').upper()} to {len(targets)} open interface(s)")


def main():
    os.makedirs(state, exist_ok=True)
    plug()
    for line in sys.stdin:
        line = line.strip()
        if not line:
            continue
        if line == "quit":
            break
        elif line == "unplug":
            unplug()
        elif line == "plug":
            plug()
        else:
            try:
                send(bytes.fromhex(line))
            except ValueError:
                say("not a hex frame: " + line)
    unplug()


if __name__ == "__main__":
    main()
