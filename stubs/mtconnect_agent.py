#!/usr/bin/env python3
"""Stand-in for an MTConnect agent (the HTTP server in front of a CNC machine), for tries and tests.

Serves one simulated device on 127.0.0.1:PORT, read-only:
  /probe    the device (name, uuid, manufacturer, model) and its data items
  /current  the latest value of each data item; execution cycles ACTIVE/READY over time and the
            part count rises while ACTIVE
Any other path answers 404. Written from what MtConnectXmlParser reads and the MTConnect
standard's element names. Standard library only.

Usage: python3 stubs/mtconnect_agent.py PORT
"""
import sys
import threading
import time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

DEVICE = {"id": "d1", "name": "STUB-VMC-1", "uuid": "stub-vmc-0001",
          "manufacturer": "Stand-in Machine Works", "model": "VMC-500"}
# (id, type, category, component, element name in /current)
ITEMS = [
    ("avail", "AVAILABILITY", "EVENT", "device", "Availability"),
    ("estop", "EMERGENCY_STOP", "EVENT", "device", "EmergencyStop"),
    ("mode", "CONTROLLER_MODE", "EVENT", "controller", "ControllerMode"),
    ("system", "SYSTEM", "CONDITION", "controller", "Normal"),
    ("exec", "EXECUTION", "EVENT", "path", "Execution"),
    ("program", "PROGRAM", "EVENT", "path", "Program"),
    ("partcount", "PART_COUNT", "EVENT", "path", "PartCount"),
]
CYCLE_SECONDS, ACTIVE_SECONDS, SECONDS_PER_PART = 10, 7, 2
NS_DEVICES = "urn:mtconnect.org:MTConnectDevices:1.3"
NS_STREAMS = "urn:mtconnect.org:MTConnectStreams:1.3"

started = time.monotonic()
instance_id = str(int(time.time()))
lock = threading.Lock()
state = {}  # data item id -> (value, sequence, timestamp)
next_sequence = 1


def now_iso():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%fZ")


def values_at(elapsed):
    cycles, into = divmod(elapsed, CYCLE_SECONDS)
    active = into < ACTIVE_SECONDS
    parts = int(cycles) * (ACTIVE_SECONDS // SECONDS_PER_PART) + int(min(into, ACTIVE_SECONDS) // SECONDS_PER_PART)
    return {"avail": "AVAILABLE", "estop": "ARMED", "mode": "AUTOMATIC", "system": "",
            "exec": "ACTIVE" if active else "READY", "program": "O1001-STUB", "partcount": str(parts)}


def refresh():
    """A value that changed since the last request gets the next sequence number and a new timestamp."""
    global next_sequence
    with lock:
        for item_id, value in values_at(time.monotonic() - started).items():
            if item_id not in state or state[item_id][0] != value:
                state[item_id] = (value, next_sequence, now_iso())
                next_sequence += 1
        return dict(state), next_sequence


def header(**extra):
    attrs = {"creationTime": now_iso(), "sender": "mtconnect-stand-in", "instanceId": instance_id,
             "version": "1.3.0", "bufferSize": "1024", **extra}
    return "<Header " + " ".join(f'{k}="{v}"' for k, v in attrs.items()) + "/>"


def probe_xml():
    def items(component):
        return "".join(f'<DataItem id="{i}" type="{t}" category="{c}"/>'
                       for i, t, c, comp, _ in ITEMS if comp == component)
    d = DEVICE
    return (f'<?xml version="1.0" encoding="UTF-8"?><MTConnectDevices xmlns="{NS_DEVICES}">{header()}<Devices>'
            f'<Device id="{d["id"]}" name="{d["name"]}" uuid="{d["uuid"]}">'
            f'<Description manufacturer="{d["manufacturer"]}" model="{d["model"]}">Simulated machine</Description>'
            f'<DataItems>{items("device")}</DataItems><Components>'
            f'<Controller id="c1" name="controller"><DataItems>{items("controller")}</DataItems><Components>'
            f'<Path id="p1" name="path"><DataItems>{items("path")}</DataItems></Path>'
            f'</Components></Controller></Components></Device></Devices></MTConnectDevices>')


def current_xml():
    values, nxt = refresh()

    def observations(component, category):
        out = []
        for item_id, item_type, cat, comp, element in ITEMS:
            if comp != component or cat != category:
                continue
            value, seq, ts = values[item_id]
            type_attr = f' type="{item_type}"' if cat == "CONDITION" else ""
            out.append(f'<{element} dataItemId="{item_id}" timestamp="{ts}" sequence="{seq}"{type_attr}>{value}</{element}>')
        return "".join(out)

    def stream(component, name, comp_id):
        events, conditions = observations(component, "EVENT"), observations(component, "CONDITION")
        return (f'<ComponentStream component="{component.capitalize()}" name="{name}" componentId="{comp_id}">'
                + (f"<Events>{events}</Events>" if events else "")
                + (f"<Condition>{conditions}</Condition>" if conditions else "")
                + "</ComponentStream>")

    d = DEVICE
    return (f'<?xml version="1.0" encoding="UTF-8"?><MTConnectStreams xmlns="{NS_STREAMS}">'
            f'{header(nextSequence=nxt, firstSequence=1, lastSequence=nxt - 1)}<Streams>'
            f'<DeviceStream name="{d["name"]}" uuid="{d["uuid"]}">'
            f'{stream("device", d["name"], d["id"])}{stream("controller", "controller", "c1")}{stream("path", "path", "p1")}'
            f'</DeviceStream></Streams></MTConnectStreams>')


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = urlsplit(self.path).path
        if path == "/probe":
            self.reply(200, probe_xml())
        elif path == "/current":
            self.reply(200, current_xml())
        else:
            self.reply(404, "<html><body>Not found</body></html>", "text/html")

    def reply(self, status, body, content_type="application/xml"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    if len(sys.argv) != 2:
        sys.exit("usage: mtconnect_agent.py PORT")
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print(f"MTConnect agent stand-in on http://127.0.0.1:{sys.argv[1]}", flush=True)
    server.serve_forever()
