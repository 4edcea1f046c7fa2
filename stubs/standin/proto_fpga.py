"""Stand-in for the FPGA (chip emulator) behind its USB serial adapter, as ComFPGAAbstract
defines the frames.

A memory of 65536 16-bit words; the control registers sit at the top, REG0 at 0xffff.
  read : 'r' a0 a1        -> 'r' a0 a1 d0 d1 'R'   (the word at a0|a1<<8, low byte first)
  write: 'w' a0 a1 d0 d1  -> 'w' a0 a1 d0 d1 'W'   (the word d0|d1<<8 is stored)
Addresses and data travel low byte first (ComFPGAAbstract with BigEndian false); a host in
big-endian order thus reaches the byte-swapped address. Bytes that start no frame are dropped.
The FPGA is a board of its own: the chip is not used.
"""


class Protocol:
    def __init__(self, opts, chip, write):
        self.write = write
        self.mem = [0] * 0x10000
        self.buf = bytearray()

    def feed(self, data):
        self.buf += data
        while self.buf:
            cmd = self.buf[0]
            if cmd == ord('r') and len(self.buf) >= 3:
                frame = bytes(self.buf[:3])
                word = self.mem[frame[1] | frame[2] << 8]
                self.write(frame + bytes([word & 0xff, word >> 8]) + b'R')
            elif cmd == ord('w') and len(self.buf) >= 5:
                frame = bytes(self.buf[:5])
                self.mem[frame[1] | frame[2] << 8] = frame[3] | frame[4] << 8
                self.write(frame + b'W')
            elif cmd in b'rw':
                return
            else:
                frame = b'?'
            del self.buf[:len(frame)]
