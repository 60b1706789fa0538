#!/usr/bin/env python3
# Stand-in for the pump drive on the RS485 line: a pty whose slave is linked at /dev/ttyS8 (COM9),
# answering the Modbus messages (switch to bootloader, hardware-code read) and then the R8C/M16C
# standard serial I/O bootloader commands, with a 1 MiB flash kept in memory and in a file.
#
# Usage: python3 stubs/drive/drive.py [--link /dev/ttyS8] [--hw-code 0] [--memory FILE]
#   --memory FILE  1 MiB raw image (byte at offset N = flash address N), created full of FFh at
#                  start and rewritten in the changed range after each erase and page program.
# The drive answers as Modbus slave 1.
# Mono needs libptyshim.so (shim.c) preloaded to open the pty as a serial port:
#   LD_PRELOAD=stubs/drive/libptyshim.so mono Program.exe
# Stop with SIGTERM or SIGINT: the link is removed.
import argparse
import ctypes
import os
import select
import signal
import stat
import struct
import sys
import termios
import tty

MEMORY_SIZE = 0x100000
BLOCK_SIZE = 0x1000
PAGE_SIZE = 256
ID_ADDRESS = 0x0FFFDF
ID_LENGTH = 7
SLAVE = 1

SWITCH_TO_BOOTLOADER_REGISTER = 0x1F00
SWITCH_TO_BOOTLOADER_VALUE = 0xB007
HW_VERIFICATION_REGISTER = 0x1F01

ID_NOT_VERIFIED, ID_MISMATCH, ID_BLANK, ID_VERIFIED = 0, 1, 2, 3
SRD_READY, SRD_ERASE_ERROR, SRD_PROGRAM_ERROR = 0x80, 0x20, 0x10


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def with_crc(data):
    crc = crc16(data)
    return bytes(data) + bytes([crc & 0xFF, crc >> 8])


class Drive:
    def __init__(self, args):
        self.hw_code = args.hw_code & 0xFFFF
        self.memory = bytearray(b'\xff' * MEMORY_SIZE)
        self.memory_file = None
        if args.memory:
            self.memory_file = open(args.memory, 'w+b')
            self.memory_file.write(self.memory)
            self.memory_file.flush()
        self.bootloader = False
        self.srd = SRD_READY
        self.id_state = ID_NOT_VERIFIED
        self.buffer = bytearray()

    def save(self, start, length):
        if self.memory_file:
            self.memory_file.seek(start)
            self.memory_file.write(self.memory[start:start + length])
            self.memory_file.flush()

    def feed(self, data):
        """Takes the bytes received and returns the answer bytes."""
        self.buffer += data
        out = bytearray()
        while True:
            answer = self.step_bootloader() if self.bootloader else self.step_modbus()
            if answer is None:
                return bytes(out)
            out += answer

    # Modbus mode: 8-byte requests; returns None when more input is needed.
    def step_modbus(self):
        if len(self.buffer) < 8:
            return None
        frame = bytes(self.buffer[:8])
        if crc16(frame[:6]) != frame[6] | frame[7] << 8:
            del self.buffer[0]  # not a frame start: resynchronise
            return b''
        del self.buffer[:8]
        register = frame[2] << 8 | frame[3]
        value = frame[4] << 8 | frame[5]
        if frame[0] != SLAVE:
            return b''
        if frame[1] == 0x06 and register == SWITCH_TO_BOOTLOADER_REGISTER and value == SWITCH_TO_BOOTLOADER_VALUE:
            self.bootloader = True
            self.srd = SRD_READY
            self.id_state = ID_NOT_VERIFIED
            return frame
        if frame[1] == 0x03 and register == HW_VERIFICATION_REGISTER and value == 1:
            return with_crc([SLAVE, 0x03, 0x02, self.hw_code >> 8, self.hw_code & 0xFF])
        return b''

    # Bootloader mode; returns None when a command is still incomplete (or nothing is left).
    def step_bootloader(self):
        if not self.buffer:
            return None
        command = self.buffer[0]
        length = {0xFB: 1, 0xF5: 12, 0x70: 1, 0x50: 1, 0x20: 4, 0x41: 3 + PAGE_SIZE, 0xFC: 5}.get(command)
        if length is None:
            del self.buffer[0]
            return b''
        if len(self.buffer) < length:
            return None
        cmd = bytes(self.buffer[:length])
        if command == 0xFC and cmd[1:] != b'EXIT':
            del self.buffer[0]
            return b''
        del self.buffer[:length]
        if command == 0xFB:
            return b'VER.1.00'
        if command == 0xF5:
            return self.id_check(cmd)
        if command == 0x70:
            srd1 = self.id_state << 2
            return bytes([self.srd, srd1])
        if command == 0x50:
            self.srd &= ~(SRD_ERASE_ERROR | SRD_PROGRAM_ERROR)
            return b''
        if command == 0x20:
            return self.erase(cmd)
        if command == 0x41:
            return self.program(cmd)
        self.bootloader = False
        return b'\x06'

    def id_check(self, cmd):
        address = cmd[1] | cmd[2] << 8 | cmd[3] << 16
        ident = cmd[5:12]
        stored = self.memory[ID_ADDRESS:ID_ADDRESS + ID_LENGTH]
        if address != ID_ADDRESS or cmd[4] != ID_LENGTH:
            self.id_state = ID_MISMATCH
        elif stored == b'\xff' * ID_LENGTH:
            self.id_state = ID_BLANK
        elif stored == ident:
            self.id_state = ID_VERIFIED
        else:
            self.id_state = ID_MISMATCH
        return b''

    def unlocked(self):
        return self.id_state in (ID_BLANK, ID_VERIFIED)

    def erase(self, cmd):
        block = (cmd[2] << 16 | cmd[1] << 8) & ~(BLOCK_SIZE - 1)
        if cmd[3] != 0xD0 or not self.unlocked() or block >= MEMORY_SIZE:
            self.srd |= SRD_ERASE_ERROR
            return b''
        self.memory[block:block + BLOCK_SIZE] = b'\xff' * BLOCK_SIZE
        self.save(block, BLOCK_SIZE)
        return b''

    def program(self, cmd):
        page = cmd[2] << 16 | cmd[1] << 8
        data = cmd[3:]
        if not self.unlocked() or page >= MEMORY_SIZE:
            self.srd |= SRD_PROGRAM_ERROR
            return b''
        old = self.memory[page:page + PAGE_SIZE]
        if any(m & d != d for m, d in zip(old, data)):
            self.srd |= SRD_PROGRAM_ERROR
            return b''
        self.memory[page:page + PAGE_SIZE] = data
        self.save(page, PAGE_SIZE)
        return b''


class OpenWatch:
    """Counts the program's opens of the pty slave (inotify), so that what the drive sends while
    the port is closed, or leaves unread at a close, is dropped as on a real serial port."""
    IN_CLOSE_WRITE, IN_CLOSE_NOWRITE, IN_OPEN = 0x08, 0x10, 0x20

    def __init__(self, path):
        self.count = 0
        self.fd = -1
        try:
            libc = ctypes.CDLL(None, use_errno=True)
            fd = libc.inotify_init1(os.O_NONBLOCK | os.O_CLOEXEC)
            mask = self.IN_OPEN | self.IN_CLOSE_WRITE | self.IN_CLOSE_NOWRITE
            if fd >= 0 and libc.inotify_add_watch(fd, path.encode(), mask) >= 0:
                self.fd = fd
        except (OSError, AttributeError):
            pass

    def update(self):
        """Reads the pending events; returns True when a close happened."""
        closed = False
        try:
            data = os.read(self.fd, 4096)
        except BlockingIOError:
            return False
        offset = 0
        while offset + 16 <= len(data):
            _, mask, _, length = struct.unpack_from('iIII', data, offset)
            offset += 16 + length
            if mask & self.IN_OPEN:
                self.count += 1
            if mask & (self.IN_CLOSE_WRITE | self.IN_CLOSE_NOWRITE):
                self.count = max(0, self.count - 1)
                closed = True
        return closed


def make_link(link, target):
    if os.path.lexists(link):
        if not os.path.islink(link):
            mode = os.lstat(link).st_mode
            kind = 'device node' if stat.S_ISCHR(mode) or stat.S_ISBLK(mode) else 'file'
            sys.exit('drive: %s is a real %s, not replaced' % (link, kind))
        os.unlink(link)
    os.symlink(target, link)


def main():
    parser = argparse.ArgumentParser(description='Pump drive stand-in on a pty.')
    parser.add_argument('--link', default='/dev/ttyS8')
    parser.add_argument('--hw-code', type=lambda s: int(s, 0), default=0)
    parser.add_argument('--memory')
    args = parser.parse_args()

    def stop(signum, frame):
        raise SystemExit(0)
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)

    drive = Drive(args)
    master, slave = os.openpty()  # the slave fd stays open: no hang-up when the program closes
    tty.setraw(master)
    tty.setraw(slave)
    slave_path = os.ttyname(slave)
    try:
        make_link(args.link, slave_path)
        watch = OpenWatch(slave_path)
        fds = [master] + ([watch.fd] if watch.fd >= 0 else [])
        while True:
            ready, _, _ = select.select(fds, [], [])
            data = os.read(master, 4096) if master in ready else b''
            # events read after the data: the open that came before the data is counted
            if watch.fd >= 0 and watch.update() and watch.count == 0:
                termios.tcflush(slave, termios.TCIFLUSH)
            if data:
                answer = drive.feed(data)
                if answer:
                    os.write(master, answer)
                    if watch.fd >= 0 and watch.count == 0:
                        termios.tcflush(slave, termios.TCIFLUSH)
    finally:
        if os.path.islink(args.link) and os.readlink(args.link) == slave_path:
            os.unlink(args.link)


if __name__ == '__main__':
    main()
