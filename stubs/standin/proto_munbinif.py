"""Stand-in for the Munduino running the binary interface sketch (MunBinIF), as ComMunduinoBinIF
defines the frames.

A frame starts with a command byte: high nibble the command, low nibble bits 8..11 of the
length, which the next byte completes. Answers start with the command byte & 0xF0.
  0xE0 echo     len data[len]  -> 0xE0 data
  0x00 raw      len data[len]  -> 0x00 and len bytes clocked back (chip.iso_transfer)
  0x10 write    len addr data  -> 0x10                  (chip.write)
  0x20 read     len addr       -> 0x20 data[len]        (chip.read)
  0xA0 fifo     len addr       -> blocks of 0xA0 n_hi n_lo and n samples of two bytes, low byte
                                  first, at most 512 samples (the 1024-byte buffer) per block;
                                  samples the FIFO lacks read 0, as its data register does
  0x30 wake-up                 -> 0x30                  (chip.wakeup)
  0x90 ADCV pulse              -> 0x90                  (chip.adcv)
  0x80 fast single shot        -> 0x80 and five 16-bit values, low byte first (chip.fast_ssht)
Any other command byte is answered with 0xF1 (CmdError | CmdArgFlagErr).
"""

BLOCK_SAMPLES = 512


class Protocol:
    def __init__(self, opts, chip, write):
        self.chip = chip
        self.write = write
        self.buf = bytearray()

    def feed(self, data):
        self.buf += data
        while self.buf and self.step():
            pass

    def step(self):
        """Serves the frame at the head of the buffer; False while it is incomplete."""
        b = self.buf
        cmd = b[0] & 0xF0
        if cmd in (0x30, 0x90, 0x80):
            del b[:1]
            if cmd == 0x30:
                self.chip.wakeup()
            elif cmd == 0x90:
                self.chip.adcv()
            self.write(bytes([cmd]) + (self.chip.fast_ssht() if cmd == 0x80 else b''))
            return True
        if cmd not in (0xE0, 0x00, 0x10, 0x20, 0xA0):
            del b[:1]
            self.write(b'\xF1')
            return True
        if len(b) < 2:
            return False
        n = (b[0] & 0x0F) << 8 | b[1]
        size = 2 + {0xE0: n, 0x00: n, 0x10: 1 + n, 0x20: 1, 0xA0: 1}[cmd]
        if len(b) < size:
            return False
        frame = bytes(b[:size])
        del b[:size]
        if cmd == 0xE0:
            self.write(bytes([cmd]) + frame[2:])
        elif cmd == 0x00:
            self.write(bytes([cmd]) + self.chip.iso_transfer(frame[2:]))
        elif cmd == 0x10:
            self.chip.write(frame[2], frame[3:])
            self.write(bytes([cmd]))
        elif cmd == 0x20:
            self.write(bytes([cmd]) + self.chip.read(frame[2], n))
        else:
            payload = self.chip.read_fifo(n)
            payload += bytes(2 * n - len(payload))
            for i in range(0, len(payload), 2 * BLOCK_SAMPLES):
                block = payload[i:i + 2 * BLOCK_SAMPLES]
                self.write(bytes([cmd, len(block) // 2 >> 8, len(block) // 2 & 0xFF]) + block)
        return True
