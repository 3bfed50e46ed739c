#!/bin/bash
# Starts the stand-ins of stubs/ in the background, each only when it is not already running:
# the mail server (smtp.py on 127.0.0.1:587) and the log server (log.php on 127.0.0.1:8080).
cd "$(dirname "$0")" || exit 1
up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

if [ ! -f cert.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout key.pem -out cert.pem \
    -subj /CN=localhost -addext subjectAltName=DNS:localhost 2>/dev/null || exit 1
fi
# cert-sync files a certificate under its subject's hash, so replacing an earlier stand-in's certificate
# for localhost removes the new one too: a second run adds it back.
cert-sync --user cert.pem >/dev/null && cert-sync --user cert.pem >/dev/null || exit 1

up 587 || setsid /usr/bin/python3 smtp.py >smtp.out 2>&1 </dev/null &
up 8080 || setsid php -S 127.0.0.1:8080 -t . >php.out 2>&1 </dev/null &

for i in $(seq 50); do
  up 587 && up 8080 && exit 0
  sleep 0.2
done
echo "a stand-in did not start: see stubs/smtp.out and stubs/php.out" >&2
exit 1
