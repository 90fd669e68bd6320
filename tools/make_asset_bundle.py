#!/usr/bin/env python3
"""Writes content/asset.bundle as AssetBundle.Scan (src/Core/AssetBundle.cs) would, so that a start
without revalidate (AssetBundleManager.LoadBundles reads the cached asset.bundle) finds every file.
Usage: python3 make_asset_bundle.py /path/to/content"""
import base64, hashlib, json, os, sys

def file_hash(data):
    b64 = base64.b64encode(hashlib.sha256(data).digest()).decode('ascii')
    return b64.replace('=', '').replace('z', 'za').replace('/', 'zb').replace('+', 'zc')

def vlqu(n):
    out = bytearray()
    while n >= 0x80:
        out.append((n | 0x80) & 0xFF)
        n >>= 7
    out.append(n)
    return bytes(out)

def skipped(path):
    return (path.endswith('asset.bundle') or path.endswith(('~', '.bak', '.tmp', '.orig', '.old', '.new', '.deleteme'))
            or path.endswith('.DS_Store') or path.endswith('Thumbs.db') or 'conflicted copy' in path
            or 'SyncToy' in path or '/.' in path)

def main(root):
    root = os.path.abspath(root)
    files = []
    for d, _, names in os.walk(root):
        for n in names:
            full = os.path.join(d, n)
            if not skipped(full):
                files.append(full)
    present = set(files)
    files = [f for f in files if f + '.csr' not in present]
    hashes = {}
    for f in files:
        with open(f, 'rb') as fh:
            hashes[os.path.relpath(f, root).replace(os.sep, '/')] = file_hash(fh.read())
    paths = sorted(hashes, key=lambda p: [ord(c) for c in p])  # String.CompareOrdinal (UTF-16 units for BMP text)
    bundled = b''.join(vlqu(len(hashes[p].encode('utf-8'))) + hashes[p].encode('utf-8') for p in paths)
    blob = {"bundle": file_hash(bundled), "files": [{"file": p, "hash": hashes[p]} for p in paths]}
    with open(os.path.join(root, 'asset.bundle'), 'w', encoding='utf-8', newline='\n') as fh:
        json.dump(blob, fh, indent=2)
        fh.write('\n')
    print('asset.bundle: %d files, bundle %s' % (len(paths), blob['bundle']))

if __name__ == '__main__':
    main(sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'content'))
