#!/usr/bin/env python3
"""Stand-in of the e-invoice exchange web service, for running and testing PrilaRen.Drivers here.

It serves the exchange/... endpoints that the driver posts to, on the port of App.config's `server`,
checks the credentials against subjects.json and keeps the exchanged documents in memory.
Start: python3 stubs/exchange_service.py"""
import datetime, itertools, json, os, re, threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
UBL = "urn:oasis:names:specification:ubl:schema:xsd:"
NS = {"inv": UBL + "Invoice-2", "cbc": UBL + "CommonBasicComponents-2", "cac": UBL + "CommonAggregateComponents-2"}
CUSTOMER = "cac:AccountingCustomerParty/cac:Party/"
SUPPLIER = "cac:AccountingSupplierParty/cac:Party/"
SUBJECTS = json.load(open(os.path.join(HERE, "subjects.json"), encoding="utf-8"))
DOCUMENTS = []  # dicts: id, sender, receiver, number, time, status, xml
LISTS = {}      # (caller's Oib, list kind) -> entries stored
NEXT_ID = itertools.count(1)
LOCK = threading.Lock()


class Failure(Exception):
    def __init__(self, code, message):
        super().__init__(message)
        self.code = code


def response(status, message):
    return "<Response><Status>%s</Status><Message>%s</Message></Response>" % (status, escape(message))


def date(text):
    return datetime.datetime.strptime(text, "%Y-%m-%dT%H:%M:%S")


def parse_invoice(text):
    try:
        root = ET.fromstring((text or "").encode("utf-8"))
    except ET.ParseError:
        raise Failure(400, "File is not XML")
    if root.tag != "{%s}Invoice" % NS["inv"]:
        raise Failure(400, "File is not an invoice")
    return root


def own_document(caller, doc_id):
    doc = next((d for d in DOCUMENTS if str(d["id"]) == doc_id), None)
    if doc is None or caller["Oib"] not in (doc["sender"], doc["receiver"]):
        raise Failure(404, "Document %s not found" % doc_id)
    return doc


def invoice_array(caller, docs):
    parts = []
    for doc in docs:
        if doc["receiver"] == caller["Oib"]:
            doc["status"] = "Received"
        parts.append("<OutgoingInvoicesData><ElectronicId>%d</ElectronicId>%s</OutgoingInvoicesData>" % (doc["id"], doc["xml"]))
    return "<OutgoingInvoicesDataArray>%s</OutgoingInvoicesDataArray>" % "".join(parts)


def statuses(docs):
    rows = "".join("<Document><ElectronicId>%d</ElectronicId><Number>%s</Number><Status>%s</Status><Time>%s</Time></Document>"
                   % (d["id"], escape(d["number"]), d["status"], d["time"].isoformat(timespec="seconds")) for d in docs)
    return "<Documents>%s</Documents>" % rows


def in_range(entity, doc):
    return date(entity["StartDate"]) <= doc["time"] <= date(entity["EndDate"])


def store_list(caller, entity, kind, entry):
    try:
        entries = ET.fromstring((entity.get("File") or "").encode("utf-8")).findall(entry)
    except ET.ParseError:
        raise Failure(400, "File is not XML")
    LISTS[(caller["Oib"], kind)] = [(e.findtext("Oib"), e.findtext("Naziv")) for e in entries]
    return response("ok", "%d entries stored" % len(entries))


def handle(path, query, entity):
    """Returns (content type, body) for one request, or raises Failure."""
    if path == "exchange/getpj":
        subject = next((s for s in SUBJECTS if s["Oib"] == query.get("oib", [""])[0]), None)
        return "application/json", json.dumps(subject["PJ"] if subject else [])
    caller = next((s for s in SUBJECTS if all(s[k] == entity.get(k) for k in ("Id", "Pass", "Oib"))), None)
    if path == "exchange/auth":
        if caller is None:
            return "application/json", json.dumps({"Status": "error", "Message": "Wrong user id, password or OIB"})
        return "application/json", json.dumps({"Status": "ok", "Message": "Authenticated as " + caller["Name"]})
    if caller is None:
        raise Failure(401, "Wrong user id, password or OIB")
    name, _, doc_id = path.partition("/")[2].partition("/")
    if name == "send":
        root = parse_invoice(entity.get("File"))
        receiver = root.findtext(CUSTOMER + "cbc:EndpointID", namespaces=NS)
        if not any(s["Oib"] == receiver for s in SUBJECTS):
            raise Failure(400, "Unknown receiver %s" % receiver)
        doc = {"id": next(NEXT_ID), "sender": caller["Oib"], "receiver": receiver, "status": "Sent",
               "number": root.findtext("cbc:ID", "", NS), "time": datetime.datetime.now(),
               "xml": re.sub(r"^\s*<\?xml[^>]*\?>\s*", "", entity["File"])}
        DOCUMENTS.append(doc)
        return "application/xml", response("ok", "Document sent with id %d" % doc["id"])
    if name == "resend":
        doc = own_document(caller, doc_id)
        if doc["sender"] != caller["Oib"]:
            raise Failure(404, "Document %s not found" % doc_id)
        doc.update(status="Sent", time=datetime.datetime.now())
        return "application/xml", response("ok", "Document %d sent again" % doc["id"])
    if name == "receive" and doc_id:
        doc = own_document(caller, doc_id)
        if doc["receiver"] == caller["Oib"]:
            doc["status"] = "Received"
        return "application/xml", doc["xml"]
    if name == "receive":
        side = {"inbox": "receiver", "outbox": "sender"}.get(entity.get("Container"))
        if side is None:
            raise Failure(400, "Container must be inbox or outbox")
        docs = [d for d in DOCUMENTS if d[side] == caller["Oib"] and in_range(entity, d)]
        return "application/xml", invoice_array(caller, docs)
    if name == "receivenew":
        docs = [d for d in DOCUMENTS if d["receiver"] == caller["Oib"] and d["status"] != "Received"]
        return "application/xml", invoice_array(caller, docs)
    if name == "getstatus":
        docs = [own_document(caller, doc_id)] if doc_id else [d for d in DOCUMENTS if caller["Oib"] in (d["sender"], d["receiver"]) and in_range(entity, d)]
        return "application/xml", statuses(docs)
    if name == "getsubjekt":
        text = query.get("query", [""])[0].lower()
        rows = "".join("<Subject><Oib>%s</Oib><Name>%s</Name></Subject>" % (s["Oib"], escape(s["Name"]))
                       for s in SUBJECTS if text in s["Name"].lower() or text in s["Oib"])
        return "application/xml", "<Subjects>%s</Subjects>" % rows
    if name == "adresar":
        return "application/xml", store_list(caller, entity, "adresar", "Partner")
    if name == "updatesblist":
        return "application/xml", store_list(caller, entity, "sblist", "Subjekt")
    if name == "ispisi":
        root = ET.fromstring(own_document(caller, doc_id)["xml"].encode("utf-8"))
        text = lambda p: root.findtext(p, "", NS)
        return "application/xml", response("ok", "Invoice %s of %s\nSupplier: %s (%s)\nCustomer: %s (%s)\nAmount: %s %s" % (
            text("cbc:ID"), text("cbc:IssueDate"), text(SUPPLIER + "cac:PartyName/cbc:Name"), text(SUPPLIER + "cbc:EndpointID"),
            text(CUSTOMER + "cac:PartyName/cbc:Name"), text(CUSTOMER + "cbc:EndpointID"),
            text("cac:LegalMonetaryTotal/cbc:PayableAmount"), text("cbc:DocumentCurrencyCode")))
    raise Failure(404, "Unknown endpoint " + path)


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        url = urlparse(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            entity = json.loads(body.decode("utf-8")) if body.strip() else {}
            with LOCK:
                code, (kind, text) = 200, handle(url.path.strip("/"), parse_qs(url.query), entity)
        except Failure as f:
            code, kind, text = f.code, "application/xml", response("error", str(f))
        data = text.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def configured_port():
    config = ET.parse(os.path.join(HERE, "..", "src", "App.config"))
    server = config.find("appSettings/add[@key='server']").get("value")
    return urlparse(server).port


if __name__ == "__main__":
    ThreadingHTTPServer(("localhost", configured_port()), Handler).serve_forever()
