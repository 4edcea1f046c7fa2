"""Stand-in for the lab switcher board: the Munduino running the line-protocol sketch that
ComMunduino defines (its comment lists the commands), with the board around it.

The board state - supplies, A0/A1 straps, level shifter, current source, the Munduino's GPIO,
ALERTB and ADC - is joined to the chip:
  - VCC powers the chip; switching it on is a power-on reset (a new Chip); RD/WR need it.
  - the straps decide the chip's serial mode and I2C address (chip.set_serial); RD/WR answer
    only when the enabled serial (SER) is the strapped one, and I2C only at the strapped address
    or the alert response address (the chip then hears set_serial('I2C', 0x0C) for the transfer).
  - VP and the signed current source set the chip's inputs (chip.set_inputs).
  - the Munduino GPIO and the chip's GPIO pin drive one wire (chip.gpio_level); an undriven wire
    reads high with the pull-up, low without.
  - ADC channels (10 bit of the 5 V reference): 0 GPIO wire and 1 ALERTB wire (OVDD when high),
    2 OVDD, 3 ADVCC, 4 VP through a 1:4 divider, 5 current-source monitor (1 V/A).
"""
import math

# (A0, A1) -> (serial mode, I2C address), as BoardSw_OBDEREN2947_8_9 straps the chip
STRAPS = {
    ('33', 'Z'): ('I2C', 0x64), ('25', 'Z'): ('I2C', 0x5C), ('25', '33'): ('I2C', 0x5D),
    ('Z', '25'): ('I2C', 0x5E), ('Z', '33'): ('I2C', 0x65), ('33', '25'): ('I2C', 0x66),
    ('25', '25'): ('SPI', None), ('33', '33'): ('SPI', None), ('Z', 'Z'): ('NA', None),
}
ADC_REF = 5.0
ARA_ADDRESS = 0x0C    # I2C alert response address: every I2C slave listens to it


class Protocol:
    def __init__(self, opts, chip, write):
        self.opts = opts
        self.chip = chip
        self.write = write
        self.buf = b''
        self.vcc = False
        self.supply = {'OVDD': 0.0, 'ADVCC': 0.0, 'VP': 0.0}
        self.cs_ready = False
        self.isrc = 0.0
        self.sign = 1
        self.ls = False
        self.straps = ('33', 'Z')
        self.ser = None                      # None, 'SPI' or 'I2C'
        self.auxdly = 0
        self.rate = {'SPIRATE': 0, 'I2CRATE': 0}
        self.pins = {'GPIO': (None, True), 'ALERTB': (None, True)}   # (drive level or None, pull-up)
        self.adc_on = False
        self.join_serial()

    def join_serial(self):
        mode, addr = STRAPS[self.straps]
        self.chip.set_serial(mode, addr)

    def join_inputs(self):
        self.chip.set_inputs(current=self.sign * self.isrc if self.cs_ready else 0.0, voltage=self.supply['VP'])

    def level(self, pin):
        drive, pullup = self.pins[pin]
        if pin == 'GPIO' and self.vcc:
            return bool(self.chip.gpio_level(drive))
        return pullup if drive is None else drive

    def adc_volts(self, ch):
        if ch < 2:
            return self.supply['OVDD'] if self.level(['GPIO', 'ALERTB'][ch]) else 0.0
        if ch < 4:
            return self.supply[['OVDD', 'ADVCC'][ch - 2]]
        if ch == 4:
            return self.supply['VP'] / 4
        return abs(self.sign * self.isrc) if self.cs_ready else 0.0

    def feed(self, data):
        self.buf += data
        while b'\n' in self.buf:
            line, self.buf = self.buf.split(b'\n', 1)
            line = line.decode('ascii', 'replace').strip()
            if not line:
                continue
            try:
                ans = self.serve(line.split())
                self.write(('OK' if ans is None else 'OK ' + ans).encode() + b'\n')
            except (ValueError, KeyError, IndexError) as e:
                self.write(('ERR ' + (str(e) or type(e).__name__)).encode() + b'\n')

    @staticmethod
    def number(text):
        v = float(text)
        if not math.isfinite(v):
            raise ValueError('not a finite number: ' + text)
        return v

    def serve(self, a):
        cmd = a[0].upper()
        if cmd == 'ID':
            return 'MUNDUINO,' + (self.opts.board_id or 'lab switcher board OBDEREN2947_8_9')
        if cmd == 'SER':
            if a[1] == 'OFF':
                self.ser = None
            elif a[1] in ('SPI', 'I2C'):
                self.ser = a[1]
            else:
                raise ValueError('no serial ' + a[1])
            return None
        if cmd == 'AUXDLY':
            self.auxdly = int(a[1])
            return None
        if cmd in self.rate:
            self.rate[cmd] = int(a[1])
            return None
        if cmd in ('RD', 'WR'):
            slave = int(a[1], 16)
            self.check_serial(slave)
            ara = self.ser == 'I2C' and slave == ARA_ADDRESS
            if ara:
                self.chip.set_serial('I2C', ARA_ADDRESS)
            try:
                addr = int(a[2], 16)
                if cmd == 'RD':
                    return ' '.join('%02X' % b for b in self.chip.read(addr, int(a[3])))
                self.chip.write(addr, bytes(int(x, 16) for x in a[3:]))
                return None
            finally:
                if ara:
                    self.join_serial()
        if cmd == 'VCC':
            on = a[1] == '1'
            if on and not self.vcc:
                self.chip = type(self.chip)(self.opts)
                self.join_serial()
                self.join_inputs()
                self.chip.gpio_level(self.pins['GPIO'][0])
            self.vcc = on
            return None
        if cmd in self.supply:
            v = self.number(a[1])
            if v < 0:
                raise ValueError(cmd + ' must not be negative')
            self.supply[cmd] = v
            self.join_inputs()
            return None
        if cmd == 'CSINIT':
            self.cs_ready, self.isrc = True, 0.0
            self.join_inputs()
            return None
        if cmd == 'ISRC':
            if not self.cs_ready:
                raise ValueError('current source not initialised')
            self.isrc = self.number(a[1])
            self.join_inputs()
            return None
        if cmd == 'ISIGN':
            self.sign = {'+': 1, '-': -1}[a[1]]
            self.join_inputs()
            return None
        if cmd == 'LS':
            self.ls = a[1] == '1'
            return None
        if cmd == 'A0A1':
            straps = (a[1].upper(), a[2].upper())
            if straps not in STRAPS:
                raise ValueError('strap levels are 33, 25 or Z')
            self.straps = straps
            self.join_serial()
            return None
        if cmd in self.pins:
            self.pins[cmd] = (None if a[1] == 'IN' else a[2] == '1', a[3] == '1')
            return '1' if self.level(cmd) else '0'
        if cmd == 'ADCEN':
            self.adc_on = True
            return '%g' % ADC_REF
        if cmd == 'ADC':
            if not self.adc_on:
                raise ValueError('ADC not enabled')
            volts = self.adc_volts(int(a[1]))
            return str(min(1023, int(round(volts / ADC_REF * 1023))))
        if cmd == 'STATE':
            mode, addr = STRAPS[self.straps]
            return ' '.join([
                'VCC=%d' % self.vcc, 'OVDD=%g' % self.supply['OVDD'], 'ADVCC=%g' % self.supply['ADVCC'],
                'VP=%g' % self.supply['VP'], 'I=%g' % (self.sign * self.isrc if self.cs_ready else 0),
                'LS=%d' % self.ls, 'A0=%s' % self.straps[0], 'A1=%s' % self.straps[1],
                'STRAPPED=%s' % (mode if addr is None else 'I2C:%02X' % addr), 'SER=%s' % (self.ser or 'OFF'),
                'AUXDLY=%d' % self.auxdly, 'SPIRATE=%d' % self.rate['SPIRATE'], 'I2CRATE=%d' % self.rate['I2CRATE'],
                'GPIO=%d' % self.level('GPIO'), 'ALERTB=%d' % self.level('ALERTB')])
        raise ValueError('unknown command ' + cmd)

    def check_serial(self, slave):
        mode, addr = STRAPS[self.straps]
        if not self.vcc:
            raise ValueError('DUT unpowered')
        if self.ser is None:
            raise ValueError('serial disabled')
        if self.ser != mode:
            raise ValueError('no answer, DUT strapped for ' + mode)
        if mode == 'I2C' and slave not in (addr, ARA_ADDRESS):
            raise ValueError('NACK at 0x%02X, DUT strapped for 0x%02X' % (slave, addr))
