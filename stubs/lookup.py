#!/usr/bin/env python3
# Test stand-in for the three HTTPS lookup services that NodeProbe calls through each proxy:
# api64.ipify.org (the caller's exit IP), api.ipquery.io and ipwho.is (location and network of an
# IP, looked up in lookup.json beside this file). Serves TLS on 127.0.0.1:443; started by
# stubs/services, which gives it the certificate and maps the three names to this machine.
import json, os, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "lookup.json")) as f:
    RECORDS = json.load(f)


def ipquery(ip, rec):
    reply = {"ip": ip}
    if "ipquery" not in rec.get("in", []):
        return reply
    reply["location"] = {k: rec[k] for k in ("country", "city") if k in rec}
    reply["isp"] = {"asn": "AS%d" % rec["asn"], "org": rec["org"], "isp": rec["isp"]}
    reply["risk"] = {k: rec[k] for k in ("is_datacenter", "is_mobile", "is_proxy", "is_vpn", "is_tor") if k in rec}
    return reply


def ipwho(ip, rec):
    if "ipwho" not in rec.get("in", []):
        return {"success": False, "message": "No data for this IP address"}
    return {"success": True, "ip": ip, "country": rec["country"], "city": rec["city"],
            "connection": {"asn": rec["asn"], "org": rec["org"], "isp": rec["isp"]}}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0]
        path = urlsplit(self.path).path
        ip = unquote(path[1:])
        if host == "api64.ipify.org" and path == "/":
            reply = {"ip": self.client_address[0]}
        elif host == "api.ipquery.io":
            reply = ipquery(ip, RECORDS.get(ip, {}))
        elif host == "ipwho.is":
            reply = ipwho(ip, RECORDS.get(ip, {}))
        else:
            self.send_error(404)
            return
        body = json.dumps(reply).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
