#!/bin/bash
# Prepara esta máquina para rodar o Starter com os stand-ins:
# 1. certificado de teste autoassinado (Subject "NOME:CNPJ", como CertUtils.ObterCNPJ lê sem a extensão
#    ICP-Brasil), válido por um ano, importado com a chave privada no store "My" do usuário (Mono); o certmgr
#    grava "MY" em "My", mas o X509Store do Mono diferencia maiúsculas: "MY" (EmitirEventoNfe) aponta para "My";
# 2. CUPS com a fila "PDF" (cups-pdf), que faz as vezes da impressora de etiquetas.
set -euo pipefail
CNPJ=12345678000195
lista=$(certmgr -list -c My 2>/dev/null || true)
if ! grep -q "$CNPJ" <<<"$lista"; then
  dir=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=EMPRESA TESTE LTDA:$CNPJ" \
    -keyout "$dir/chave.pem" -out "$dir/cert.pem" 2>/dev/null
  openssl pkcs12 -export -inkey "$dir/chave.pem" -in "$dir/cert.pem" -out "$dir/teste.pfx" -passout pass:teste \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
  certmgr -add -c -p teste My "$dir/teste.pfx" >/dev/null
  rm -rf "$dir"
fi
lojas="${XDG_CONFIG_HOME:-$HOME/.config}/.mono/certs"
[ -e "$lojas/MY" ] || ln -s My "$lojas/MY"
if command -v cupsd >/dev/null; then
  pgrep -x cupsd >/dev/null || cupsd
  for i in $(seq 1 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
  lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -v cups-pdf:/ -E -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
fi
