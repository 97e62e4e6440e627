#!/usr/bin/env python3
"""Stand-in for the ECU behind the serial port (stubs/, not part of the program).

Opens a pseudo-terminal, links its port side at --port (default /dev/ttyACM0) and speaks the
bootloader protocol as src/FlashUart/Sbf.cs writes it. Every frame has an 8-byte little-endian
header (sync 0x4024, CRC, id, total length); the CRC is CRC-16/CCITT over the frame from offset 4,
and a frame with a wrong CRC is dropped. The unit starts in its application, which answers
nothing until a hard reset command; a hard reset starts its bootloader. It prints one line for
each frame it handles and appends each flashed block to --log as the address in hex, then the
data bytes in hex.
"""
import argparse
import os
import pty
import signal
import struct
import tty

SYNC = 0x4024
COMMAND, INFO_ECU, SET_INFO_ECU = 0xC000, 0xC001, 0xC002
FLASH_ADDRESS, FLASH_DATA, FLASH_DATA_RESPONSE = 0xC011, 0xC021, 0xC022
VERIFY_FLASH_MODE, REQUEST_HARDWARE_SPECS, SET_PROGRAMMING_MODE, HARD_RESET = 0x0011, 0x0021, 0x0031, 0x0051
# The identification block: fourteen little-endian 32-bit fields, as Sbf.InfoEcuBlock_t.
INFO_FIELDS = ('SerialNr', 'Manufacturer', 'Function', 'DeviceClass', 'IndustryGroup',
               'SelfConfigurableAddress', 'LastSa', 'EcuType', 'BlockSize', 'HwVersion', 'FlashEcu',
               'Info', 'StartAddressEcu', 'BootloaderVersion')
INFO_FORMAT = '<14I'


def crc16(data):
    crc = 0xFFFF
    for byte in data:
        crc ^= byte << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021 if crc & 0x8000 else crc << 1) & 0xFFFF
    return crc


def frame(frame_id, payload):
    body = struct.pack('<HH', frame_id, 8 + len(payload)) + payload
    return struct.pack('<HH', SYNC, crc16(body)) + body


class Unit:
    def __init__(self, info, log):
        self.info = info
        self.log = log
        self.bootloader = False
        self.address = 0

    def handle(self, frame_id, payload):
        """Returns the reply frames for one received frame."""
        command = struct.unpack_from('<H', payload)[0] if frame_id == COMMAND else None
        if not self.bootloader:
            if command == HARD_RESET:
                self.bootloader = True
                print('application: hard reset, bootloader started', flush=True)
            else:
                print('application: ignored frame 0x%04X' % frame_id, flush=True)
            return []
        if frame_id == COMMAND:
            print('bootloader: command 0x%04X' % command, flush=True)
            if command in (VERIFY_FLASH_MODE, SET_PROGRAMMING_MODE):
                return [frame(COMMAND, payload[:4])]
            if command == REQUEST_HARDWARE_SPECS:
                return [frame(INFO_ECU, struct.pack(INFO_FORMAT, *self.info))]
            if command == HARD_RESET:
                self.address = 0
            return []
        if frame_id == SET_INFO_ECU:
            self.info = list(struct.unpack_from(INFO_FORMAT, payload))
            print('bootloader: identification block ' + ' '.join(
                '%s=%d' % field for field in zip(INFO_FIELDS, self.info)), flush=True)
            return [frame(SET_INFO_ECU, struct.pack(INFO_FORMAT, *self.info))]
        if frame_id == FLASH_ADDRESS:
            self.address = struct.unpack_from('<I', payload)[0]
            print('bootloader: address 0x%08X' % self.address, flush=True)
            return [frame(FLASH_ADDRESS, payload[:4])]
        if frame_id == FLASH_DATA:
            size = struct.unpack_from('<H', payload)[0]
            data = payload[2:2 + size]
            print('bootloader: %d bytes at 0x%08X' % (size, self.address), flush=True)
            if self.log:
                with open(self.log, 'a') as log:
                    log.write('%08X %s\n' % (self.address, data.hex().upper()))
            address = struct.pack('<I', self.address)
            return [frame(FLASH_DATA_RESPONSE, address + struct.pack('<HBB', 0, 0, 0)),
                    frame(FLASH_ADDRESS, address)]
        print('bootloader: ignored frame 0x%04X' % frame_id, flush=True)
        return []


def frames(buffer):
    """Cuts the complete frames off the front of buffer; returns them with the rest."""
    found = []
    while True:
        start = buffer.find(b'\x24\x40')
        if start < 0:
            return found, buffer[-1:]
        buffer = buffer[start:]
        if len(buffer) < 8:
            return found, buffer
        crc, frame_id, length = struct.unpack_from('<HHH', buffer, 2)
        if length < 8:
            buffer = buffer[2:]
            continue
        if len(buffer) < length:
            return found, buffer
        data, buffer = buffer[:length], buffer[length:]
        if crc16(data[4:]) != crc:
            print('dropped frame 0x%04X: wrong CRC' % frame_id, flush=True)
            continue
        found.append((frame_id, data[8:]))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--port', default='/dev/ttyACM0')
    parser.add_argument('--log', help='file that each flashed block is appended to')
    parser.add_argument('--serial', type=int, default=12345)
    parser.add_argument('--hardware', type=int, default=1)
    parser.add_argument('--ecu-type', type=int, default=0)
    parser.add_argument('--bootloader', type=lambda text: int(text, 0), default=0x1203)
    args = parser.parse_args()

    info = [0] * len(INFO_FIELDS)
    info[INFO_FIELDS.index('SerialNr')] = args.serial
    info[INFO_FIELDS.index('HwVersion')] = args.hardware
    info[INFO_FIELDS.index('EcuType')] = args.ecu_type
    info[INFO_FIELDS.index('BootloaderVersion')] = args.bootloader
    unit = Unit(info, args.log)

    # The port side stays open here too, so the program's closing and reopening never hangs up.
    master, port = pty.openpty()
    tty.setraw(port)
    if os.path.lexists(args.port):
        os.remove(args.port)
    os.symlink(os.ttyname(port), args.port)
    signal.signal(signal.SIGTERM, lambda *_: exit(0))
    print('unit on %s (%s), in its application' % (args.port, os.ttyname(port)), flush=True)
    try:
        buffer = b''
        while True:
            received, buffer = frames(buffer + os.read(master, 4096))
            for frame_id, payload in received:
                for reply in unit.handle(frame_id, payload):
                    os.write(master, reply)
    finally:
        os.remove(args.port)


if __name__ == '__main__':
    main()
