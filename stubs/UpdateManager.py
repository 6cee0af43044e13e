#!/usr/bin/env python3
"""Stand-in for the UpdateManager web service, a licence server: it always refuses. To every
GetSentinelLicenseInfo call it answers, in a SOAP 1.1 reply, that no module is licensed (an empty
string), and appends the key serial number it was asked for to a log file, a line a request.
Usage: UpdateManager.py PORT LOGFILE (it listens on 127.0.0.1)."""
import re
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

REPLY = ('<?xml version="1.0" encoding="utf-8"?>'
         '<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>'
         '<GetSentinelLicenseInfoResponse xmlns="http://tempuri.org/">'
         '<GetSentinelLicenseInfoResult></GetSentinelLicenseInfoResult>'
         '</GetSentinelLicenseInfoResponse></soap:Body></soap:Envelope>').encode()


class UpdateManager(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers['Content-Length'])).decode()
        serial = re.search(r'<keySerialNumber>(.*?)</keySerialNumber>', body, re.S)
        with open(sys.argv[2], 'a') as log:
            log.write((serial.group(1) if serial else '') + '\n')
        self.send_response(200)
        self.send_header('Content-Type', 'text/xml; charset=utf-8')
        self.send_header('Content-Length', str(len(REPLY)))
        self.end_headers()
        self.wfile.write(REPLY)


HTTPServer(('127.0.0.1', int(sys.argv[1])), UpdateManager).serve_forever()
