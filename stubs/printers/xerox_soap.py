#!/usr/bin/env python3
# Stand-in for the SOAP fault-state endpoint of the Xerox VersaLink printer (stubs/printers/xerox.conf):
# answers POST /ssm/Management/Anonymous/DeviceFaultState with a SOAP 1.1 envelope holding one FailCode
# (with its PrimaryChainLink) per code listed on the config's "# soap-fault-codes:" line.
# Usage: xerox_soap.py CONFIG ADDRESS PORT
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from xml.sax.saxutils import escape

DFS = "http://www.fujixerox.co.jp/2014/08/ssm/management/devicefaultstate"
PATH = "/ssm/Management/Anonymous/DeviceFaultState"


def fault_codes(config):
    with open(config, encoding="utf-8") as f:
        for line in f:
            if line.startswith("# soap-fault-codes:"):
                return line.split(":", 1)[1].split()
    return []


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != PATH:
            self.send_error(404)
            return
        # Read on every request, so an edited config shows at once.
        fails = "".join("<dfs:FailCode><dfs:PrimaryChainLink>%s</dfs:PrimaryChainLink></dfs:FailCode>" % escape(c)
                        for c in fault_codes(sys.argv[1]))
        body = ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/">'
                '<soap:Body><dfs:GetDeviceFaultStateResponse xmlns:dfs="%s"><dfs:DeviceFaultState>%s</dfs:DeviceFaultState>'
                '</dfs:GetDeviceFaultStateResponse></soap:Body></soap:Envelope>' % (DFS, fails)).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stdout.write("%s %s\n" % (self.address_string(), fmt % args))
        sys.stdout.flush()


if __name__ == "__main__":
    HTTPServer((sys.argv[2], int(sys.argv[3])), Handler).serve_forever()
