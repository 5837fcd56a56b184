#!/usr/bin/env python3
"""Stand-in for the Electron shell (its main process), which can't be had here.

Starts a desktop program (Cpq.Cad, Cpq.Viewer or Cpq.Autopilot) with --electron-rpc, sends it the
RPC calls given on the command line as {"type":"rpc","id":N,"method":...,"params":...} lines on
stdin, prints every line the program answers on stdout, waits for each call's rpc-result/rpc-error,
then closes stdin so the program exits.

    xvfb-run -a python3 stubs/rpc-host.py PROGRAM.exe 'getAppState' 'setWorkspaceTab {"tab":"run"}'

Each call is a method name, optionally followed by a space and its params as a JSON object.
"""
import json
import os
import subprocess
import sys
import threading

def main(argv):
    timeout = 60.0
    if len(argv) > 2 and argv[0] == "--timeout":
        timeout, argv = float(argv[1]), argv[2:]
    if len(argv) < 1:
        print(__doc__.strip(), file=sys.stderr)
        return 2
    exe, calls = argv[0], argv[1:]
    cmd = [exe, "--electron-rpc"]
    if exe.lower().endswith(".exe") and os.name != "nt":
        cmd.insert(0, "mono")
    proc = subprocess.Popen(cmd, stdin=subprocess.PIPE, stdout=subprocess.PIPE, text=True, encoding="utf-8")
    replies = {}
    got = threading.Condition()

    def read():
        for line in proc.stdout:
            line = line.strip()
            if not line:
                continue
            print(line, flush=True)
            try:
                msg = json.loads(line)
            except ValueError:
                continue
            kind = msg.get("event") or msg.get("type")
            if kind in ("rpc-result", "rpc-error"):
                with got:
                    replies[msg.get("id")] = msg
                    got.notify_all()
        with got:
            replies["eof"] = True
            got.notify_all()

    threading.Thread(target=read, daemon=True).start()
    failed = 0
    for i, call in enumerate(calls, 1):
        method, _, params = call.strip().partition(" ")
        line = {"type": "rpc", "id": i, "method": method, "params": json.loads(params) if params.strip() else {}}
        print(">> " + json.dumps(line, ensure_ascii=False), flush=True)
        proc.stdin.write(json.dumps(line, ensure_ascii=False) + "\n")
        proc.stdin.flush()
        with got:
            if not got.wait_for(lambda: i in replies or 0 in replies or "eof" in replies, timeout):
                print("!! no reply to id %d within %.0f s" % (i, timeout), file=sys.stderr)
                failed = 1
                break
            if replies.pop(i, None) is None and replies.pop(0, None) is None:
                failed = 1
                break
    proc.stdin.close()
    try:
        rc = proc.wait(timeout)
    except subprocess.TimeoutExpired:
        proc.kill()
        rc = proc.wait()
    print("== exit %d" % rc, flush=True)
    return failed or rc

if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
