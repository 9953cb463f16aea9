#!/usr/bin/env bash
# Starts the program on http://127.0.0.1:5000 with everything it needs on this machine: MariaDB
# (scripts/mariadb.sh start) and, in the background, the stand-in servers of stubs/: licensing
# (http://127.0.0.1:5101), mail sink (SMTP 127.0.0.1:2525, Graph http://127.0.0.1:5102, messages
# written to .run/mail), OpenAI (http://127.0.0.1:5103) and sign-in (Okta, CAIA and OIDC: http://127.0.0.1:5105,
# https://127.0.0.1:5106); their output goes to .run/*.log. The stand-ins are stopped when the program
# stops (Ctrl+C).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/mariadb.sh start
mkdir -p .run/mail
for stub in LicensingServer MailSink AiServer SignInServer; do
    dotnet build "stubs/$stub/$stub.csproj" -v q -nologo
done

pids=()
trap 'for pid in "${pids[@]}"; do kill -- "-$pid" 2>/dev/null || true; done' EXIT
# Each stand-in runs in a process group of its own, so stopping it also stops the server that
# `dotnet run` started.
background() {
    local name="$1"
    shift
    setsid dotnet run --no-build --project "stubs/$name" -- "$@" >".run/$name.log" 2>&1 &
    pids+=("$!")
}
background LicensingServer --urls http://127.0.0.1:5101
# MSAL takes only https token authorities: the mail sink also serves https on 5104 with a
# self-signed loopback certificate, which the program trusts through Email:GraphTrustedCertificate.
# The OpenID Connect handler reads Okta's metadata only over https: the sign-in stand-in serves it on
# 5106 with the same certificate, which the program and the Okta SDK stand-ins trust through
# Okta__TrustedCertificate.
if [ ! -f .run/sink.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -keyout .run/sink.key -out .run/sink.crt -days 365 \
        -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 2>/dev/null
fi
export Email__GraphTrustedCertificate="$PWD/.run/sink.crt"
background MailSink --urls "http://127.0.0.1:5102;https://127.0.0.1:5104" --SmtpPort 2525 --MailFolder "$PWD/.run/mail" \
    --Kestrel:Certificates:Default:Path="$PWD/.run/sink.crt" --Kestrel:Certificates:Default:KeyPath="$PWD/.run/sink.key"
background AiServer --urls http://127.0.0.1:5103
export Okta__TrustedCertificate="$PWD/.run/sink.crt"
background SignInServer --urls "http://127.0.0.1:5105;https://127.0.0.1:5106" --Directory "$PWD/stubs/SignInServer/directory.example.json" \
    --Kestrel:Certificates:Default:Path="$PWD/.run/sink.crt" --Kestrel:Certificates:Default:KeyPath="$PWD/.run/sink.key"

# The pages' client libraries (001_NorvaVel/package.json) come from npm into wwwroot/lib, when
# that folder is missing or older than the lock file.
cd 001_NorvaVel
if [ ! -d wwwroot/lib ] || [ package-lock.json -nt wwwroot/lib ]; then
    npm ci --no-audit --no-fund
    rm -rf wwwroot/lib
    mkdir -p wwwroot/lib/devextreme/css wwwroot/lib/devextreme-aspnet-data wwwroot/lib/microsoft
    cp -r node_modules/jquery/dist wwwroot/lib/jquery
    cp -r node_modules/bootstrap/dist wwwroot/lib/bootstrap
    cp -r node_modules/devextreme-dist/js wwwroot/lib/devextreme/js
    cp -r node_modules/devextreme-dist/css/dx.light.css node_modules/devextreme-dist/css/icons node_modules/devextreme-dist/css/fonts wwwroot/lib/devextreme/css
    cp node_modules/devextreme-aspnet-data/js/dx.aspnet.data.js wwwroot/lib/devextreme-aspnet-data
    cp -r node_modules/@microsoft/signalr/dist/browser wwwroot/lib/microsoft/signalr
    cp -r node_modules/qrcode-generator/dist wwwroot/lib/qrcode-generator
fi
dotnet run -- --urls http://127.0.0.1:5000
