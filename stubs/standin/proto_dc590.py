"""Stand-in for the DC590 demo-board interface (the controller the demo board is plugged into),
speaking the line protocol that ComDC590 documents at its top:
  i -> board ID;  rAANNNN / wAADD.. -> SPI read / write;  RSAAANNNN / WSAAADD.. -> I2C read /
  write to slave SA;  tDD.. -> raw (isoSPI) transfer;  pNNNN -> wake-up pulses;  else ERR.
The board ID is --board-id, by default "<device>,DEMO,<number>,01,01,DC590,DC<number>A-A".
Register transfers go to the chip; before a transfer on another bus than the last one the chip
hears set_serial('SPI', None) or set_serial('I2C', slave).
"""
import re

HEX = re.compile(r'([0-9A-F]{2})*$')


class Protocol:
    def __init__(self, opts, chip, write):
        self.chip = chip
        self.write = write
        number = opts.device[-4:]
        self.board_id = opts.board_id or '%s,DEMO,%s,01,01,DC590,DC%sA-A' % (opts.device, number, number)
        self.bus = None
        self.buf = bytearray()

    def feed(self, data):
        self.buf += data
        while b'\n' in self.buf:
            line, _, rest = bytes(self.buf).partition(b'\n')
            self.buf = bytearray(rest)
            answer = self.serve(line.decode('ascii', 'replace').strip())
            self.write((answer + '\n').encode('ascii'))

    def serve(self, line):
        cmd, arg = line[:1], line[1:].upper()
        if not HEX.match(arg):
            return 'ERR'
        data = bytes.fromhex(arg)
        if cmd == 'i' and not data:
            return self.board_id
        if cmd == 't':
            return self.chip.iso_transfer(data).hex().upper()
        if cmd == 'p' and len(data) == 2:
            for _ in range(data[0] << 8 | data[1]):
                self.chip.wakeup()
            return 'OK'
        if cmd in ('R', 'W') and data:
            bus, data = ('I2C', data[0]), data[1:]
        elif cmd in ('r', 'w'):
            bus = ('SPI', None)
        else:
            return 'ERR'
        if bus != self.bus:
            self.chip.set_serial(*bus)
        self.bus = bus
        if cmd in 'rR' and len(data) == 3:
            return self.chip.read(data[0], data[1] << 8 | data[2]).hex().upper()
        if cmd in 'wW' and data:
            self.chip.write(data[0], data[1:])
            return 'OK'
        return 'ERR'
