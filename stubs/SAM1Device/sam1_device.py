#!/usr/bin/env python3
"""Stand-in for the SAM 1 detector (a device, not rebuilt): it answers the line protocol that
SAM_Communication speaks, on a pseudo-terminal whose far end it prints first.

Usage: python3 sam1_device.py DATA.json

Requests end in CR LF; replies begin "OK\r\n". Everything it answers comes from DATA.json:
"configuration" (the fields of SAM_Configuration, sent as JSON; a string is sent as it stands),
"temperature", "humidity" and "distance" (the readings, sent as text) and "modem" (the modem-check
lines that CheckGSM streams). It ends when its standard input closes.
"""
import json
import os
import pty
import select
import sys
import time
import tty

READINGS = {"GetTemp": "temperature", "GetHum": "humidity", "GetDistance": "distance"}


def answer(data, line, send):
    command, _, argument = line.partition("=")
    if command == "PrintJson":
        configuration = data["configuration"]
        send("OK\r\n" + (configuration if isinstance(configuration, str) else json.dumps(configuration)))
    elif command in ("GSMConfig", "FactoryConfig"):
        data["configuration"].update(json.loads(argument))
        send("OK\r\n")
    elif command == "RESET":
        send("OK\r\n")
    elif command in READINGS:
        send("OK\r\n" + data[READINGS[command]])
    elif command == "CheckGSM":
        send("OK\r\n")
        for modem_line in data["modem"]:
            time.sleep(0.3)
            send(modem_line + "\r\n")
    else:
        send("ERROR\r\n")


def main():
    with open(sys.argv[1]) as data_file:
        data = json.load(data_file)
    master, slave = pty.openpty()
    tty.setraw(slave)
    print(os.ttyname(slave), flush=True)
    send = lambda text: os.write(master, text.encode("ascii"))
    pending = b""
    while True:
        readable, _, _ = select.select([master, sys.stdin], [], [])
        if sys.stdin in readable and not sys.stdin.buffer.read1(1024):
            return
        if master in readable:
            pending += os.read(master, 1024)
            while b"\r\n" in pending:
                line, pending = pending.split(b"\r\n", 1)
                try:
                    answer(data, line.decode("ascii"), send)
                except (ValueError, KeyError, AttributeError):
                    send("ERROR\r\n")


if __name__ == "__main__":
    main()
