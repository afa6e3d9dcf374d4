# Stand-in for the storage key configuration server: serves Azurite's development account as JSON.
# Usage: python3 storage-key-config.py [port]
import http.server, json, sys

account = "http://127.0.0.1:%d/devstoreaccount1"
body = json.dumps({"AccountName": "devstoreaccount1",
                   "AccountKey": "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==",
                   "BlobEndpoint": account % 10000, "QueueEndpoint": account % 10001, "Container": "logs", "Queue": "logs"}).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.end_headers()
        self.wfile.write(body)


http.server.HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 10010), Handler).serve_forever()
