#!/usr/bin/env python3
"""Stands in for the company's tachograph server, which cannot be had here.

python3 stubs/tachoserver.py [--port N] [--data DIR] [--companies FILE]
Listens on 127.0.0.1 only (port 0: a free one), prints the value for Url as its
first line and serves until stopped. The path is taken from the request target,
which through a proxy is a whole URL, so it stands in for a proxy too.
"""
import argparse, hashlib, os, datetime
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs


def form_parts(headers, body):
    """The multipart/form-data parts as (name, bytes); the unnamed file part has name None."""
    message = BytesParser(policy=HTTP).parsebytes(
        b"Content-Type: " + headers.get("Content-Type", "").encode() + b"\r\n\r\n" + body)
    if not message.is_multipart():
        return []
    return [(part.get_param("name", header="content-disposition"), part.get_payload(decode=True))
            for part in message.iter_parts()]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        target = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(target.query).items()}
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        parts = form_parts(self.headers, body)
        fields = lambda name: [value.decode() for key, value in parts if key == name]
        files = [value for key, value in parts if key is None]
        dump = files[0] if files else b""
        routes = {
            "/Home/": lambda: (200, "True"),
            "/Home/GetCompanyName": lambda: (200, self.company(fields("token"), 2)),
            "/Home/GetCompanyId": lambda: (200, self.company(fields("token"), 1)),
            "/api/DumpAcc/Upload": lambda: self.upload(query, dump),
            "/api/DumpAcc/UploadStatsFile": lambda: self.upload_stats(dump),
            "/api/DumpAcc/GetDriversStats": lambda: (200, self.stats(fields("drivers"), fields("files"))),
        }
        code, text = routes.get(target.path, lambda: (404, "Not found"))()
        reply = text.encode()
        self.send_response(code)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)

    def company(self, tokens, column):
        """Column 1 of companies.txt is the id, 2 the name; an unknown token gets ''."""
        company = self.server.companies.get(tokens[0] if tokens else "")
        return company[column] if company else ""

    def upload(self, query, dump):
        company = self.server.companies.get(query.get("token", ""))
        if not company:
            return 200, "Error: неизвестный токен"
        if not dump:
            return 200, "Error: пустой файл"
        try:
            read = datetime.datetime.strptime(query.get("read", ""), "%Y-%m-%d").strftime("%Y-%m-%d")
        except ValueError:
            return 200, "Error: неверная дата чтения"
        folder = os.path.join(self.server.data, "dumps", company[1])
        os.makedirs(folder, exist_ok=True)
        name = read + "_" + hashlib.md5(dump).hexdigest() + ".ddd"
        with open(os.path.join(folder, name), "wb") as f:
            f.write(dump)
        return 200, "Принято: " + company[2] + ", " + name

    def upload_stats(self, dump):
        if not dump:
            return 400, "Empty file"
        folder = os.path.join(self.server.data, "stats")
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, hashlib.md5(dump).hexdigest().upper() + ".ddd"), "wb") as f:
            f.write(dump)
        return 200, "OK"

    def stats(self, drivers, files):
        """d;f;k;s;u: drivers sent, files sent, of those the ones kept, files kept, dumps kept."""
        stats_dir = os.path.join(self.server.data, "stats")
        kept = set(os.listdir(stats_dir)) if os.path.isdir(stats_dir) else set()
        dumps = sum(len(names) for _, _, names in os.walk(os.path.join(self.server.data, "dumps")))
        known = sum(1 for f in set(files) if f + ".ddd" in kept)
        return f"{len(set(drivers))};{len(set(files))};{known};{len(kept)};{dumps}"


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description="Stand-in for the tachograph server")
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--data", default=os.path.join(here, "data"))
    parser.add_argument("--companies", default=os.path.join(here, "companies.txt"))
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.data = args.data
    with open(args.companies, encoding="utf-8") as f:
        rows = [line.rstrip("\n").split(";", 2) for line in f if line.strip()]
    server.companies = {row[0]: row for row in rows}
    print(f"http://127.0.0.1:{server.server_address[1]}/Home/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
