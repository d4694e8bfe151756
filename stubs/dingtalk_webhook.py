#!/usr/bin/env python3
"""Stand-in for a DingTalk custom-robot webhook (POST /robot/send?access_token=...&timestamp=...&sign=...).
Checks the timestamp (within one hour) and the HMAC-SHA256 sign made with --secret, records each
accepted message's text (GET /messages lists them), and answers errcode 0, or 310000 for a bad sign.
Test and local use only, on 127.0.0.1."""
import argparse
import base64
import hashlib
import hmac
import json
import threading
import time

from stubserver import Handler, serve

MESSAGES = []
LOCK = threading.Lock()


class Robot(Handler):
    def do_GET(self):
        if self.route() == "/messages":
            with LOCK:
                return self.send_json(MESSAGES)
        self.send_json({"errcode": 404, "errmsg": "not found"}, 404)

    def do_POST(self):
        q = self.query()
        body = json.loads(self.body().decode("utf-8") or "{}")
        if self.route() != "/robot/send" or q.get("access_token") != self.args.access_token:
            return self.send_json({"errcode": 300001, "errmsg": "token is not exist"})
        if self.args.secret:
            timestamp = q.get("timestamp", "0")
            expected = base64.b64encode(hmac.new(self.args.secret.encode(), ("%s\n%s" % (timestamp, self.args.secret)).encode(), hashlib.sha256).digest()).decode()
            if abs(time.time() * 1000 - int(timestamp)) > 3600 * 1000 or not hmac.compare_digest(expected, q.get("sign", "")):
                return self.send_json({"errcode": 310000, "errmsg": "sign not match"})
        if body.get("msgtype") != "text" or not body.get("text", {}).get("content"):
            return self.send_json({"errcode": 40035, "errmsg": "missing text content"})
        with LOCK:
            MESSAGES.append(body["text"]["content"])
        self.send_json({"errcode": 0, "errmsg": "ok"})


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--access-token", default="test-robot")
    p.add_argument("--secret", default="", help="the robot's signing secret (empty: no sign check)")
    serve(Robot, p)
