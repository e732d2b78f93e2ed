#!/usr/bin/env python3
"""Stand-in for an OpenAI-compatible chat-completions endpoint (the AI narrative that
OpenAiCompatibleLlmClient asks for). Python 3 standard library only, bound to 127.0.0.1.

Usage: python3 stubs/openai_chat.py PORT
Point the `ai.settings` Endpoint at http://127.0.0.1:PORT/v1/chat/completions.
Any POST answers `choices[0].message.content`, built from the insights in the user message it
received under DETECT / EXPLAIN / RECOMMEND / MEASURE headings; a request without messages or
model gets 400.
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

INSIGHT = re.compile(r"^- \[(?P<kind>[^\]]+)\] (?P<title>[^:]+):")


def narrative(messages):
    user = "\n".join(str(m.get("content", "")) for m in messages if m.get("role") == "user")
    found = [INSIGHT.match(l) for l in user.splitlines()]
    found = [m for m in found if m]
    titles = [m.group("title").strip() for m in found]
    summary = user.split("FACTUAL SHOP SUMMARY:", 1)[-1].strip().splitlines()
    lines = [
        f"DETECT — {len(titles)} insight(s) received: " + ("; ".join(titles) if titles else "none"),
        "EXPLAIN — summary supplied: " + (summary[0].strip() if summary else "(none)"),
        "RECOMMEND — review first: " + (titles[0] if titles else "the factual summary"),
        "MEASURE — kinds to track: " + (", ".join(sorted({m.group('kind') for m in found})) or "none"),
    ]
    return "\n".join(lines)


class Handler(BaseHTTPRequestHandler):
    def _send(self, status, payload):
        data = json.dumps(payload).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            body = json.loads(raw or b"{}")
        except ValueError:
            body = {}
        messages = body.get("messages") if isinstance(body, dict) else None
        if not isinstance(messages, list) or not messages:
            self._send(400, {"error": {"message": "'messages' is required", "type": "invalid_request_error"}})
            return
        if not str(body.get("model") or "").strip():
            self._send(400, {"error": {"message": "'model' is required", "type": "invalid_request_error"}})
            return
        self._send(200, {
            "object": "chat.completion",
            "model": body.get("model", ""),
            "choices": [{"index": 0, "finish_reason": "stop",
                         "message": {"role": "assistant", "content": narrative(messages)}}],
        })


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
