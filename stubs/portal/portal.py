#!/usr/bin/env python3
"""Doublure (stand-in) du serveur portal.example : version, téléchargement et page de l'application.

python3 stubs/portal/portal.py [EXE VERSION [champ=valeur ...]]

Fait pointer portal.example sur cette machine (certificat auto-signé de confiance, /etc/hosts ;
il faut être root), puis sert HTTPS sur 127.0.0.1:443 jusqu'à son arrêt. Avec EXE et VERSION,
/studio/api/version publie EXE ; chaque champ=valeur remplace ce champ du JSON (champ= l'enlève).
Chaque requête est écrite sur la sortie standard : méthode, chemin, User-Agent et Cookie.
"""
import hashlib, html, http.server, json, os, ssl, subprocess, sys, uuid
from urllib.parse import parse_qs, urlsplit

ICI = os.path.dirname(os.path.abspath(__file__))
CERT, CLE = os.path.join(ICI, "portal.pem"), os.path.join(ICI, "portal.key")
CONFIANCE = "/usr/local/share/ca-certificates/portal.example.crt"
TELECHARGEMENT = "/studio/telechargement/Syrilio.exe"


def pointer_ici():
    if not os.path.exists(CERT):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=portal.example/OU=" + uuid.uuid4().hex, "-addext", "subjectAltName=DNS:portal.example",
                        "-keyout", CLE, "-out", CERT], check=True, capture_output=True)
    pem = open(CERT).read()
    if not os.path.exists(CONFIANCE) or open(CONFIANCE).read() != pem:
        with open(CONFIANCE, "w") as f:
            f.write(pem)
        subprocess.run(["update-ca-certificates", "--fresh"], check=True, capture_output=True)
    with open("/etc/hosts") as f:
        hotes = f.read().split()
    if "portal.example" not in hotes:
        with open("/etc/hosts", "a") as f:
            f.write("\n127.0.0.1 portal.example\n")


def main(args):
    exe, publie = None, None
    if len(args) >= 2:
        exe = args[0]
        publie = {"version": args[1], "url": "https://portal.example" + TELECHARGEMENT,
                  "sha256": hashlib.sha256(open(exe, "rb").read()).hexdigest()}
        for champ, _, valeur in (a.partition("=") for a in args[2:]):
            if valeur:
                publie[champ] = valeur
            else:
                publie.pop(champ, None)

    class Portail(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            print(self.command, self.path, "| User-Agent:", self.headers.get("User-Agent"),
                  "| Cookie:", self.headers.get("Cookie"), flush=True)
            chemin = urlsplit(self.path)
            if chemin.path == "/studio/api/version" and exe:
                self.repondre(json.dumps(publie).encode(), "application/json")
            elif chemin.path == TELECHARGEMENT and exe:
                self.repondre(open(exe, "rb").read(), "application/octet-stream")
            elif chemin.path == "/studio/app":
                q = parse_qs(chemin.query)
                page = "<!doctype html><meta charset=utf-8><h1>Syrilio</h1><p>Appareil : %s</p><p>Version : %s</p>" % (
                    html.escape(q.get("device", ["?"])[0]), html.escape(q.get("v", ["?"])[0]))
                cookie = None if self.headers.get("Cookie") else "session=%s; Path=/" % uuid.uuid4().hex
                self.repondre(page.encode(), "text/html; charset=utf-8", cookie)
            else:
                self.send_error(404)

        def repondre(self, corps, type_, cookie=None):
            self.send_response(200)
            self.send_header("Content-Type", type_)
            self.send_header("Content-Length", str(len(corps)))
            if cookie:
                self.send_header("Set-Cookie", cookie)
            self.end_headers()
            self.wfile.write(corps)

        def log_message(self, *args):
            pass

    pointer_ici()
    serveur = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Portail)
    contexte = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    contexte.load_cert_chain(CERT, CLE)
    serveur.socket = contexte.wrap_socket(serveur.socket, server_side=True)
    print("portal : prêt sur https://portal.example/", flush=True)
    try:
        serveur.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main(sys.argv[1:])
