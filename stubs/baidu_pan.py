#!/usr/bin/env python3
"""Stand-in for Baidu's OAuth token endpoint and the netdisk file API that BaiduPanUploader calls
(precreate, superfile2 block upload, create for files and folders). Uploaded files are kept under
--root; block MD5s and sizes are checked; unknown or expired tokens are refused (errno -6 / 111).
Test and local use only, on 127.0.0.1."""
import argparse
import hashlib
import json
import os
import secrets
import threading
import time
from email.parser import BytesParser
from email.policy import HTTP

from stubserver import Handler, serve

LOCK = threading.Lock()
CODES = {}      # code -> client_id
ACCESS = {}     # access token -> expiry time
REFRESH = {}    # refresh token -> client_id
UPLOADS = {}    # uploadid -> {"path", "size", "blocks": [md5], "parts": {seq: bytes}}


def issue(client_id):
    access, refresh = secrets.token_hex(16), secrets.token_hex(16)
    ACCESS[access] = time.time() + Pan.args.token_lifetime
    REFRESH[refresh] = client_id
    return {"access_token": access, "refresh_token": refresh, "expires_in": Pan.args.token_lifetime, "scope": "basic netdisk"}


class Pan(Handler):
    def do_GET(self):
        q = self.query()
        if self.route() == "/oauth/2.0/authorize":
            code = secrets.token_hex(8)
            with LOCK:
                CODES[code] = q.get("client_id", "")
            return self.send_json({"code": code})
        if self.route() == "/oauth/2.0/token":
            return self.token(q)
        self.send_json({"error": "not_found"}, 404)

    def token(self, q):
        if q.get("client_id") != self.args.app_key or q.get("client_secret") != self.args.secret_key:
            return self.send_json({"error": "invalid_client", "error_description": "unknown client id or secret"}, 401)
        with LOCK:
            if q.get("grant_type") == "authorization_code" and CODES.pop(q.get("code", ""), None) == q["client_id"]:
                return self.send_json(issue(q["client_id"]))
            if q.get("grant_type") == "refresh_token" and REFRESH.pop(q.get("refresh_token", ""), None) == q["client_id"]:
                return self.send_json(issue(q["client_id"]))
        self.send_json({"error": "invalid_grant", "error_description": "code or refresh token is invalid"}, 400)

    def do_POST(self):
        q = self.query()
        body = self.body()
        with LOCK:
            expiry = ACCESS.get(q.get("access_token", ""))
            if expiry is None:
                return self.send_json({"errno": -6, "errmsg": "access token invalid"})
            if expiry < time.time():
                return self.send_json({"errno": 111, "errmsg": "access token expired"})
            if self.route() == "/rest/2.0/pcs/superfile2" and q.get("method") == "upload":
                return self.upload_block(q, body)
            if self.route() == "/rest/2.0/xpan/file":
                form = self.form(body)
                if q.get("method") == "precreate":
                    return self.precreate(form)
                if q.get("method") == "create":
                    return self.create(form)
        self.send_json({"errno": 2, "errmsg": "unknown method"})

    def precreate(self, form):
        blocks = json.loads(form.get("block_list", "[]"))
        upload_id = secrets.token_hex(12)
        UPLOADS[upload_id] = {"path": form["path"], "size": int(form["size"]), "blocks": blocks, "parts": {}}
        self.send_json({"errno": 0, "uploadid": upload_id, "return_type": 1, "block_list": list(range(len(blocks)))})

    def upload_block(self, q, body):
        upload = UPLOADS.get(q.get("uploadid", ""))
        if upload is None or upload["path"] != q.get("path"):
            return self.send_json({"errno": 31299, "errmsg": "unknown upload"})
        message = BytesParser(policy=HTTP).parsebytes(
            b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + body)
        data = next(p.get_payload(decode=True) for p in message.iter_parts() if p.get_param("name", header="content-disposition") == "file")
        upload["parts"][int(q["partseq"])] = data
        self.send_json({"md5": hashlib.md5(data).hexdigest(), "partseq": q["partseq"]})

    def create(self, form):
        target = os.path.join(self.args.root, form["path"].lstrip("/"))
        if form.get("isdir") == "1":
            os.makedirs(target, exist_ok=True)
            return self.send_json({"errno": 0, "path": form["path"], "isdir": 1})
        upload = UPLOADS.pop(form.get("uploadid", ""), None)
        if upload is None or upload["path"] != form["path"]:
            return self.send_json({"errno": 31299, "errmsg": "unknown upload"})
        parts = [upload["parts"].get(i) for i in range(len(upload["blocks"]))]
        if any(p is None for p in parts) or [hashlib.md5(p).hexdigest() for p in parts] != upload["blocks"]:
            return self.send_json({"errno": 31363, "errmsg": "block missing or md5 mismatch"})
        data = b"".join(parts)
        if len(data) != upload["size"] or str(len(data)) != form.get("size"):
            return self.send_json({"errno": 31364, "errmsg": "size mismatch"})
        os.makedirs(os.path.dirname(target), exist_ok=True)
        with open(target, "wb") as f:
            f.write(data)
        self.send_json({"errno": 0, "path": form["path"], "size": len(data), "isdir": 0})


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--root", required=True, help="folder that holds the uploaded files")
    p.add_argument("--app-key", default="test-app-key")
    p.add_argument("--secret-key", default="test-secret-key")
    p.add_argument("--token-lifetime", type=int, default=2592000)
    serve(Pan, p)
