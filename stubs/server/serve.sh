#!/bin/bash
# Stands in for the maker's download server, which serves installer.url (http://127.0.0.1:8080/aulauncher.exe).
# It signs a copy of the launcher stand-in as aulauncher.exe with a test certificate that it makes, has Mono trust
# it (the test root in the machine stores Trust and CA with a CRL of that root, the signer in the store
# "PelviMex, Inc." that the tool checks), and serves that file on 127.0.0.1:8080 while the command it is given runs.
# Then it stops serving and takes out of the stores all that it added, store folders that it created included.
#   serve.sh command [arguments]     exits with the command's exit code
set -e
launcher=$(cd "$(dirname "$0")/.." && pwd)/launcher/bin/Debug/net48/launcher.exe
certs=/usr/share/.mono/certs
signer_store="$certs/PelviMex, Inc."
stores=("$certs/Trust" "$certs/CA" "$signer_store")
new=()
for dir in /usr/share/.mono "$certs" "${stores[@]}"; do
    [ -d "$dir" ] || new+=("$dir")
done
store_files() { find "${stores[@]}" -type f 2>/dev/null | sort; }
before=$(store_files)
work=$(mktemp -d)
server=
stop() {
    set +e
    [ -z "$server" ] || { kill "$server"; wait "$server"; }
    comm -13 <(echo "$before") <(store_files) | while IFS= read -r file; do rm -f "$file"; done
    rm -rf "${new[@]}" "$work"
}
trap stop EXIT
trap 'exit 130' INT TERM

cd "$work"
quiet() { "$@" >> steps.log 2>&1 || { cat steps.log >&2; exit 1; }; }
mkdir www
cp "$launcher" www/aulauncher.exe
quiet makecert -r -n "CN=Valrorel Test Root" -sv root.pvk root.cer
quiet makecert -n "CN=Valrorel Test Signer" -ic root.cer -iv root.pvk -eku 1.3.6.1.5.5.7.3.3 -sv signer.pvk signer.cer
quiet cert2spc signer.cer signer.spc
quiet signcode -spc signer.spc -v signer.pvk -a sha1 www/aulauncher.exe
quiet openssl rsa -inform PVK -in root.pvk -passin pass: -out root.key
quiet openssl x509 -inform DER -in root.cer -out root.pem
touch index.txt
printf '[ca]\ndefault_ca=root\n[root]\ndatabase=index.txt\ndefault_md=sha256\ndefault_crl_days=30\n' > ca.cnf
quiet openssl ca -config ca.cnf -gencrl -keyfile root.key -cert root.pem -out root.crl.pem
quiet openssl crl -in root.crl.pem -outform DER -out root.crl
quiet certmgr -add -c -m Trust root.cer
quiet certmgr -add -c -m CA root.cer
quiet certmgr -add -crl -m CA root.crl
# certmgr knows only the standard stores; Mono reads every .cer file in a store's folder.
mkdir -p "$signer_store"
cp signer.cer "$signer_store/valrorel-test-signer.cer"

python3 -m http.server 8080 --bind 127.0.0.1 --directory www > /dev/null 2>&1 &
server=$!
until (: > /dev/tcp/127.0.0.1/8080) 2> /dev/null; do
    kill -0 "$server"
    sleep 0.1
done
cd - > /dev/null
"$@"
