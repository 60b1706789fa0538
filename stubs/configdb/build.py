#!/usr/bin/env python3
# Stand-in for the configuration server's publishing step: builds what the server (or the offline
# zip) hands to the program from database.json (plain database, ChkSum left 0) and files/ (conf files).
#
# Usage: python3 stubs/configdb/build.py [OUT]     (OUT default stubs/configdb/out)
# Writes into OUT:
#   smart_pump_configuration_file.bin  the database JSON with each ChkSum set to the CRC-32 (zlib) of
#                                      its conf file, encrypted AES-256-CBC (PKCS7) with the stub key;
#                                      16-byte random IV first, then the ciphertext (openssl CLI)
#   the conf files named in the database
#   smart_pump_configuration_file.zip  the .bin and the conf files at the zip root (offline repository)
# Serve OUT with serve.sh.
import json
import os
import shutil
import subprocess
import sys
import zipfile
import zlib

HERE = os.path.dirname(os.path.abspath(__file__))
NAME = 'smart_pump_configuration_file'
STUB_KEY = b'stub-configdb-key-not-the-maker!'  # stand-in key, the same as the stubs library's


def encrypt(plain):
    iv = os.urandom(16)
    cipher = subprocess.run(
        ['openssl', 'enc', '-aes-256-cbc', '-K', STUB_KEY.hex(), '-iv', iv.hex()],
        input=plain, stdout=subprocess.PIPE, check=True).stdout
    return iv + cipher


def main():
    out = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, 'out'))
    os.makedirs(out, exist_ok=True)

    with open(os.path.join(HERE, 'database.json'), encoding='utf-8') as f:
        database = json.load(f)
    conf_files = []
    for entry in database:
        name = entry['ConfFile']
        with open(os.path.join(HERE, 'files', name), 'rb') as f:
            entry['ChkSum'] = zlib.crc32(f.read())
        if name not in conf_files:
            conf_files.append(name)
            shutil.copyfile(os.path.join(HERE, 'files', name), os.path.join(out, name))

    plain = json.dumps(database, indent=2).encode('utf-8')
    with open(os.path.join(out, NAME + '.bin'), 'wb') as f:
        f.write(encrypt(plain))

    with zipfile.ZipFile(os.path.join(out, NAME + '.zip'), 'w', zipfile.ZIP_DEFLATED) as z:
        for name in [NAME + '.bin'] + conf_files:
            z.write(os.path.join(out, name), name)
    print('built %s: %d entries, %d conf files' % (out, len(database), len(conf_files)))


if __name__ == '__main__':
    main()
