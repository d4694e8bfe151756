#!/usr/bin/env python3
"""Stand-in for the vendor's licence, branding and update service. Every licence call (check,
register, branding) is refused with a reason: this stand-in never grants a licence. Update checks
answer from --packages DIR, which holds <version>.zip packages (optional <version>.notes.txt and a
<version>.mandatory marker): the newest version, its notes, the mandatory flag, the package address,
its SHA-256 and an HMAC-SHA256 signature made with --api-key; the package itself is served from
/packages/. Every call needs the X-Api-Key header. Test and local use only, on 127.0.0.1."""
import argparse
import hashlib
import hmac
import json
import os
import re

from stubserver import Handler, serve


def version_key(name):
    return tuple(int(p) for p in name.split("."))


class Vendor(Handler):
    def authorized(self):
        if self.headers.get("X-Api-Key") != self.args.api_key:
            self.send_json({"reason": "接口密钥无效"}, 401)
            return False
        return True

    def do_POST(self):
        body = json.loads(self.body().decode("utf-8") or "{}")
        if not self.authorized():
            return
        if self.route() in ("/api/v1/license/check", "/api/v1/license/register", "/api/v1/license/branding"):
            key = body.get("licenseKey") or ""
            reason = "缺少授权码" if not key else "授权码 %s 无效或未激活" % key
            return self.send_json({"licensed": False, "reason": reason}, 403)
        self.send_json({"reason": "not found"}, 404)

    def do_GET(self):
        if self.route().startswith("/packages/"):
            return self.package(os.path.basename(self.route()))
        if not self.authorized():
            return
        if self.route() != "/api/v1/update/check":
            return self.send_json({"reason": "not found"}, 404)
        q = self.query()
        versions = sorted((f[:-4] for f in os.listdir(self.args.packages) if re.fullmatch(r"\d+(\.\d+)*\.zip", f)), key=version_key)
        if not versions:
            return self.send_json({"latestVersion": q.get("currentVersion"), "mandatory": False})
        latest = versions[-1]
        base = os.path.join(self.args.packages, latest)
        with open(base + ".zip", "rb") as f:
            sha256 = hashlib.sha256(f.read()).hexdigest()
        notes = open(base + ".notes.txt", encoding="utf-8").read() if os.path.exists(base + ".notes.txt") else ""
        mandatory = os.path.exists(base + ".mandatory")
        url = "http://%s/packages/%s.zip" % (self.headers.get("Host"), latest)
        text = "\n".join([q.get("productCode", ""), latest, "1" if mandatory else "0", url, sha256])
        signature = hmac.new(self.args.api_key.encode(), text.encode(), hashlib.sha256).hexdigest()
        self.send_json({"latestVersion": latest, "releaseNotes": notes, "mandatory": mandatory,
                        "packageUrl": url, "sha256": sha256, "signature": signature})

    def package(self, name):
        path = os.path.join(self.args.packages, name)
        if not re.fullmatch(r"\d+(\.\d+)*\.zip", name) or not os.path.exists(path):
            return self.send_json({"reason": "not found"}, 404)
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/zip")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--packages", required=True, help="folder of <version>.zip update packages")
    p.add_argument("--api-key", default="YOUR_API_KEY", help="the X-Api-Key the clients send, also the signing key")
    serve(Vendor, p)
