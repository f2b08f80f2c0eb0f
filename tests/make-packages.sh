#!/bin/bash
# Makes the test packages in folder $1: a test root with the subject that Verify.cs trusts, its
# certificates, and Windows Installer packages built by msibuild and signed by osslsigncode, all but
# one timestamped locally by a test timestamping certificate. roots.pem holds the roots to trust.
set -e
cd "$1"
cert() { # name subject issuer [-addext extension]...
  local name=$1 subject=$2 issuer=$3
  shift 3
  openssl req -x509 -config /dev/null -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -days 30 \
    -subj "$subject" -keyout $name.key -out $name.pem ${issuer:+-CA $issuer.pem -CAkey $issuer.key} "$@" 2>/dev/null
}
ca="-addext basicConstraints=critical,CA:true"
signing="-addext extendedKeyUsage=codeSigning"
cert root "/C=US/O=Microsoft Corporation/CN=Microsoft Identity Verification Root Certificate Authority 2020" "" $ca
cert otherroot "/C=US/O=Microsoft Corporation/CN=Other Root Certificate Authority" "" $ca
cert tsa "/C=DE/CN=Test Timestamping" root -addext extendedKeyUsage=critical,timeStamping
cert ca "/C=US/O=Microsoft Corporation/CN=Microsoft ID Verified CS EOC CA 01" root $ca
cert otherca "/C=US/O=Microsoft Corporation/CN=Other Code Signing CA" root $ca
cert rootca "/C=US/O=Microsoft Corporation/CN=Microsoft ID Verified CS EOC CA 02" otherroot $ca
cert obdabex "/C=DE/O=OBDABEX GmbH/CN=OBDABEX GmbH" ca $signing
cert publisher "/C=DE/O=OBDABEX GmbH Service/CN=OBDABEX GmbH" ca $signing
cert issuer "/C=DE/O=OBDABEX GmbH/CN=OBDABEX GmbH" otherca $signing
cert chain "/C=DE/O=OBDABEX GmbH/CN=OBDABEX GmbH" rootca $signing
cat root.pem otherroot.pem > roots.pem

msi() { # name property=value...
  local name=$1 row
  shift
  msibuild $name.unsigned.msi -q 'CREATE TABLE `Property` (`Property` CHAR(72) NOT NULL, `Value` LONGCHAR NOT NULL LOCALIZABLE PRIMARY KEY `Property`)'
  for row in "$@"; do
    msibuild $name.unsigned.msi -q "INSERT INTO \`Property\` (\`Property\`, \`Value\`) VALUES ('${row%%=*}', '${row#*=}')"
  done
}
sign() { # package unsigned-package certificate issuer [-TSA-certs ...]
  local name=$1 package=$2 signer=$3 issuer=$4
  shift 4
  cat $signer.pem $issuer.pem > $signer.chain.pem
  osslsigncode sign -certs $signer.chain.pem -key $signer.key -in $package.unsigned.msi -out $name.msi "$@" >/dev/null
}
timestamp="-TSA-certs tsa.pem -TSA-key tsa.key"
code=UpgradeCode={3c9b1e27-6a54-4f0b-9d8e-2b7a61c4f513}
msi good ProductVersion=2.4.1 $code
msi code ProductVersion=2.4.1 UpgradeCode={0D6F4C1A-1E2B-4C3D-8E9F-A1B2C3D4E5F6}
msi noversion $code
sign good good obdabex ca $timestamp
sign notimestamp good obdabex ca
sign code code obdabex ca $timestamp
sign noversion noversion obdabex ca $timestamp
sign publisher good publisher ca $timestamp
sign issuer good issuer otherca $timestamp
sign chain good chain rootca $timestamp
# Changes the version in the package's string pool after signing.
sed 's/2\.4\.1/2.4.2/' good.msi > changed.msi
