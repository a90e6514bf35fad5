"""Lets LibTorchSharp load on a Linux whose libstdc++ is older than the one it was linked with.

LibTorchSharp 0.107 asks libstdc++.so.6 for GLIBCXX_3.4.32 (GCC 13) only because GCC 13's <iostream>
names std::ios_base_library_init, which it never calls; Debian 12 ships GCC 12's libstdc++.
This marks each version that the machine's libstdc++ lacks as a weak requirement (VER_FLG_WEAK)
in the copy of the library that the test build puts in its output, so the dynamic linker loads it.
Usage: python3 weaken_missing_libstdcxx_versions.py path/to/libLibTorchSharp.so
"""
import ctypes
import struct
import sys

ctypes.CDLL('libstdc++.so.6')
with open('/proc/self/maps') as maps:
    system_path = next(line.split()[-1] for line in maps if 'libstdc++.so.6' in line)
with open(system_path, 'rb') as f:
    system_lib = f.read()

path = sys.argv[1]
with open(path, 'rb') as f:
    data = bytearray(f.read())
shoff, = struct.unpack_from('<Q', data, 0x28)
shentsize, shnum = struct.unpack_from('<HH', data, 0x3A)
sections = [struct.unpack_from('<IIQQQQIIQQ', data, shoff + i * shentsize) for i in range(shnum)]

def text(strtab, offset):
    start = strtab + offset
    return bytes(data[start:data.index(0, start)])

weakened = []
for _, kind, _, _, offset, _, link, count, _, _ in sections:
    if kind != 0x6FFFFFFE:  # SHT_GNU_verneed
        continue
    strtab = sections[link][4]
    need = offset
    for _ in range(count):
        _, aux_count, file_name, aux, next_need = struct.unpack_from('<HHIII', data, need)
        aux += need
        for _ in range(aux_count):
            _, flags, _, name, next_aux = struct.unpack_from('<IHHII', data, aux)
            version = text(strtab, name)
            if text(strtab, file_name) == b'libstdc++.so.6' and version + b'\0' not in system_lib:
                struct.pack_into('<H', data, aux + 4, flags | 2)  # VER_FLG_WEAK
                weakened.append(version.decode())
            aux += next_aux
        need += next_need

if weakened:
    with open(path, 'wb') as f:
        f.write(data)
    print(f'{path}: weak requirement of {", ".join(weakened)} ({system_path} lacks it)')
