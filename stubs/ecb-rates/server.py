#!/usr/bin/env python3
"""Stand-in for the ECB data API's daily euro reference rates, for machines that can't reach it.

It answers the one request ExchangeRateService makes,
    GET {endpoint}D.{CUR}.EUR.SP00.A?startPeriod=YYYY-MM-DD&endPeriod=YYYY-MM-DD&format=csvdata&detail=dataonly
with CSV (TIME_PERIOD and OBS_VALUE columns among others) from the rates in rates.csv beside it: a few
currencies, weekdays only, October and November 2026. No rate in the period gives 404, as the ECB does.

    python3 stubs/ecb-rates/server.py [port]      (default 8089, on 127.0.0.1)
    EVCT_ECB_ENDPOINT=http://127.0.0.1:8089/service/data/EXR/
"""
import csv
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "rates.csv"), newline="") as f:
    RATES = list(csv.DictReader(f))

SERIES = re.compile(r"/D\.([A-Z]{3})\.EUR\.SP00\.A$")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        series = SERIES.search(url.path)
        if not series:
            self.send_error(404, "unknown series")
            return
        query = parse_qs(url.query)
        start = query.get("startPeriod", ["0000-00-00"])[0]
        end = query.get("endPeriod", ["9999-99-99"])[0]
        currency = series.group(1)
        rows = [r for r in RATES if r["CURRENCY"] == currency and start <= r["TIME_PERIOD"] <= end]
        if not rows:
            self.send_error(404, "no data")
            return
        lines = ["KEY,FREQ,CURRENCY,CURRENCY_DENOM,EXR_TYPE,EXR_SUFFIX,TIME_PERIOD,OBS_VALUE"]
        lines += [f"EXR.D.{currency}.EUR.SP00.A,D,{currency},EUR,SP00,A,{r['TIME_PERIOD']},{r['OBS_VALUE']}" for r in rows]
        body = ("\r\n".join(lines) + "\r\n").encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/csv")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8089
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
