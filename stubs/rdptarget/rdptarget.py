#!/usr/bin/env python3
"""Stand-in for a PC's Remote Desktop service (Windows' TermService on TCP 3389), which Linux doesn't have.

It listens on 127.0.0.1 and answers what the program's pre-flight probe asks before it lets the Remote
Desktop control dial: the X.224 Connection Request is confirmed with TLS as the chosen security protocol
(or refused with SSL_REQUIRED_BY_SERVER when TLS wasn't offered), then a TLS handshake is served with a
certificate this stand-in makes at start with openssl. No RDP session follows: the line ends there.

Usage: rdptarget.py <dir>. Once it listens it writes <dir>/port and <dir>/cert-sha256: the SHA-256 of the
DER certificate in lowercase hex, what the Hub hands out as certSha256. Each finished handshake adds a line
to <dir>/handshakes.
"""
import hashlib, os, socket, ssl, subprocess, sys, threading

folder = sys.argv[1]
os.makedirs(folder, exist_ok=True)
cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj",
                "/CN=" + socket.gethostname(), "-keyout", key, "-out", cert], check=True, capture_output=True)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert, key)


def read(conn, n):
    data = b""
    while len(data) < n:
        chunk = conn.recv(n - len(data))
        if not chunk:
            raise ConnectionError("the caller hung up")
        data += chunk
    return data


def serve(conn):
    with conn:
        try:
            conn.settimeout(10)
            tpkt = read(conn, 4)
            tpdu = read(conn, max(0, int.from_bytes(tpkt[2:4], "big") - 4))
            if tpkt[0] != 3 or len(tpdu) < 7 or tpdu[1] != 0xE0:
                return  # not an X.224 Connection Request
            # RDP_NEG_REQ (type 1) carries requestedProtocols; bit 0 is TLS.
            asked = int.from_bytes(tpdu[11:15], "little") if len(tpdu) >= 15 and tpdu[7] == 1 else 0
            negotiation = bytes([2, 0, 8, 0, 1, 0, 0, 0]) if asked & 1 else bytes([3, 0, 8, 0, 1, 0, 0, 0])
            conn.sendall(bytes([3, 0, 0, 19, 14, 0xD0, 0, 0, 0x12, 0x34, 0]) + negotiation)
            if asked & 1:
                with tls.wrap_socket(conn, server_side=True) as session:
                    with open(os.path.join(folder, "handshakes"), "a") as out:
                        out.write(session.version() + "\n")
                    session.recv(1)  # until the caller hangs up
        except (OSError, ConnectionError):
            pass


listener = socket.create_server(("127.0.0.1", 0))
with open(cert) as pem:
    digest = hashlib.sha256(ssl.PEM_cert_to_DER_cert(pem.read())).hexdigest()
with open(os.path.join(folder, "cert-sha256"), "w") as out:
    out.write(digest)
with open(os.path.join(folder, "port"), "w") as out:
    out.write(str(listener.getsockname()[1]))
while True:
    conn, _ = listener.accept()
    threading.Thread(target=serve, args=(conn,), daemon=True).start()
