# Stand-in for the mail server that BugReportSender mails to: SMTP on 127.0.0.1:587 with STARTTLS,
# taking any login, storing each mail in the Maildir stubs/mail. Started by stubs/start.sh.
import os
import ssl
import threading

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult

here = os.path.dirname(os.path.abspath(__file__))

# Mono's SmtpClient asks for TLS 1.0 only.
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers("DEFAULT:@SECLEVEL=0")
context.load_cert_chain(os.path.join(here, "cert.pem"), os.path.join(here, "key.pem"))

Controller(
    Mailbox(os.path.join(here, "mail")),
    hostname="127.0.0.1",
    port=587,
    tls_context=context,
    require_starttls=True,
    authenticator=lambda *args: AuthResult(success=True),
).start()
threading.Event().wait()
