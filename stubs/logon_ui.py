#!/usr/bin/env python3
"""Stand-in for the logon UI (credential provider): reads the unlock state that KyMonitor publishes
in the named mapping Global\\UsbKey.UnlockState (a file in $KY_STUB_DIR under the Windows
stand-in) and prints decision, sequence, user, domain and password length, never the password.
With --watch it prints again each time the UnlockEvent is set."""
import os
import struct
import sys
import time

state = os.environ.get("KY_STUB_DIR") or "/tmp/kystub"
MAP = os.path.join(state, "shm-Global_UsbKey.UnlockState")
EVENT = os.path.join(state, "event-Global_UsbKey.UnlockEvent")
DECISIONS = {0: "None", 1: "Allow", 2: "Deny"}


def read_state():
    if not os.path.exists(MAP):
        return "no unlock state published"
    with open(MAP, "rb") as f:
        data = f.read()
    magic, _version, seq, decision = struct.unpack_from("<IIqI", data, 0)
    if magic != 0x594B5342:
        return "unlock state not initialised"
    user_len, domain_len, password_len = struct.unpack_from("<iii", data, 40)
    blob = data[52:]
    user = blob[: user_len * 2].decode("utf-16-le")
    domain = blob[user_len * 2 : (user_len + domain_len) * 2].decode("utf-16-le")
    return (f"decision={DECISIONS.get(decision, decision)} seq={seq} user={user} "
            f"domain={domain} password_length={password_len}")


def events():
    try:
        with open(EVENT) as f:
            return int(f.read().strip() or 0)
    except FileNotFoundError:
        return 0


def main():
    print(read_state(), flush=True)
    if "--watch" not in sys.argv:
        return
    seen = events()
    while True:
        time.sleep(0.2)
        now = events()
        if now != seen:
            seen = now
            print(read_state(), flush=True)


if __name__ == "__main__":
    main()
