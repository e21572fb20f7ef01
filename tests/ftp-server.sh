#!/usr/bin/env bash
# Starts or stops a local ProFTPD for the FTP plug-in: FTP with explicit FTPS, implicit FTPS and SFTP on loopback.
# Usage: ftp-server.sh start|stop DIR
# Ports: FTP_PORT (2121), FTPS_IMPLICIT_PORT (2990), SFTP_PORT (2222). User tester, password tester.
# DIR/home is the user's home, DIR/id_rsa its SFTP key (passphrase "secret").
set -euo pipefail
cmd=${1:?start or stop}
dir=$(mkdir -p "${2:?folder}" && cd "$2" && pwd)
ftp_port=${FTP_PORT:-2121}
implicit_port=${FTPS_IMPLICIT_PORT:-2990}
sftp_port=${SFTP_PORT:-2222}

if [ "$cmd" = stop ]; then
  [ -f "$dir/proftpd.pid" ] && kill "$(cat "$dir/proftpd.pid")" 2>/dev/null || true
  rm -f "$dir/proftpd.pid"
  exit 0
fi

mkdir -p "$dir/home" "$dir/keys"
chmod 777 "$dir/home"
[ -f "$dir/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
  -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
[ -f "$dir/ssh_host_rsa_key" ] || ssh-keygen -q -t rsa -b 2048 -m PEM -N '' -f "$dir/ssh_host_rsa_key"
[ -f "$dir/id_rsa" ] || ssh-keygen -q -t rsa -b 2048 -m PEM -N secret -f "$dir/id_rsa"
ssh-keygen -e -f "$dir/id_rsa.pub" > "$dir/keys/tester"
chmod 600 "$dir/key.pem" "$dir/ssh_host_rsa_key"
echo "tester:$(openssl passwd -1 tester):65534:65534::$dir/home:/bin/false" > "$dir/ftpd.passwd"
chmod 600 "$dir/ftpd.passwd"

cat > "$dir/proftpd.conf" <<CONF
ServerName "AutoMate FTP plug-in test server"
ServerType standalone
DefaultAddress 127.0.0.1
SocketBindTight on
Port $ftp_port
UseIPv6 off
User nobody
Group nogroup
PidFile $dir/proftpd.pid
ScoreboardFile $dir/proftpd.scoreboard
DelayTable none
SystemLog $dir/proftpd.log
WtmpLog off
UseReverseDNS off
MaxInstances 50
ModulePath /usr/lib/proftpd
LoadModule mod_tls.c
LoadModule mod_digest.c
LoadModule mod_sftp.c
<Global>
  AuthUserFile $dir/ftpd.passwd
  AuthOrder mod_auth_file.c
  RequireValidShell off
  DefaultRoot ~
  AllowOverwrite on
  AllowStoreRestart on
  AllowRetrieveRestart on
  AllowForeignAddress on
  PassivePorts 30000 30200
  TimesGMT on
  Umask 022
  DigestEngine on
</Global>
TLSEngine on
# TLS 1.2 only: ProFTPD loses uploads on TLS 1.3 data connections (426, "unexpected eof while reading").
TLSProtocol TLSv1.2
TLSRSACertificateFile $dir/cert.pem
TLSRSACertificateKeyFile $dir/key.pem
TLSOptions NoSessionReuseRequired
TLSRequired off
TLSVerifyClient off
<VirtualHost 127.0.0.1>
  Port $implicit_port
  TLSEngine on
  TLSProtocol TLSv1.2
  TLSRSACertificateFile $dir/cert.pem
  TLSRSACertificateKeyFile $dir/key.pem
  TLSOptions UseImplicitSSL NoSessionReuseRequired
  TLSVerifyClient off
</VirtualHost>
<VirtualHost 127.0.0.1>
  Port $sftp_port
  SFTPEngine on
  SFTPHostKey $dir/ssh_host_rsa_key
  SFTPAuthorizedUserKeys file:$dir/keys/%u
  SFTPLog $dir/sftp.log
</VirtualHost>
CONF

for port in $ftp_port $implicit_port $sftp_port; do
  if (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null; then echo "Port $port is already in use" >&2; exit 1; fi
done
proftpd -t -c "$dir/proftpd.conf" >/dev/null 2>&1 || proftpd -t -c "$dir/proftpd.conf"
proftpd -c "$dir/proftpd.conf"
for _ in $(seq 50); do
  (echo > /dev/tcp/127.0.0.1/$ftp_port) 2>/dev/null && (echo > /dev/tcp/127.0.0.1/$sftp_port) 2>/dev/null && exit 0
  sleep 0.1
done
echo "ProFTPD did not start; see $dir/proftpd.log" >&2
exit 1
