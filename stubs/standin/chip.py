"""Stand-in for the OBDEREN2947 / OBDEREN2948 / OBDEREN2949 power-monitor chip on the board, and
for the OBDEREN2949 also the isoSPI daisy chain of cell monitors behind it.

It computes what the chip would, on the register map the device class defines
(OBDEREN.MixedSignalDevices/src/Mem2947.cs, Mem2949.cs): 9-bit addresses, page 1 (256..511)
selected through PAGE (0xFF, on both pages); multi-byte atoms MSB first; reads and writes
auto-increment within the page. The inputs (--current A, --voltage V, or set_inputs from the lab
board) are measured while the chip runs: currents, voltage, power, die temperature, supply;
charge, energy and time accumulate with wall-clock time (scaled by the time base when the
external clock is selected); min/max are tracked; thresholds raise sticky alert flags, and with
their mask the alert response (ara). The OBDEREN2947's GPIO pin shares a wire with the board.
The OBDEREN2949 adds charge/energy/time per channel through the shunt (--rsns, default 100e-6),
slots per the aux mux (NTC temperatures from the coefficient registers), the fast channel (FIFO
filled every 782 us while STATUSFAST.USER1 is set, ADCV single shots), and --chain-length cell
monitors of --cells cells answering ADAX and the cell voltage reads with a CRC-16 PEC.
Optional: --current2 A, --vcc V, --ambient degC, --ntc-temp degC, --clock Hz (external clock),
--i2c-address, --iso-corrupt N (flip a bit in the N-th cell-voltage reply).
Nothing is canned: every reply is computed from the stored state and the inputs.
"""
import binascii
import collections
import math
import random
import time

MEM = 512
PAGE, STATUS, TBCTRL, TBCDIV, GPIOSTATCL = 0xFF, 0xE0, 0xE1, 0xE2, 0xE3
ALERT1, MASK1, STATUSFAST, ADCCONF = 0xE4, 0xE8, 0xEB, 0xEC
MUXCONF0, MUXFASTCONF0 = 0xF0, 0xF4
CLEAR, POR, SINGLE, RUN, SLEEP, ADJRST = 0x01, 0x02, 0x04, 0x08, 0x10, 0x20
INTCLK = 0x80
GPIMON, GPIEN, GPO, FANPOL, FANRB = 0x01, 0x04, 0x08, 0x10, 0x20
DUVI1, DUVI2, DUVSA, USER1, FOVF = 0x01, 0x02, 0x04, 0x08, 0x80
NTCSEL1, NTCSEL2, ASVSEL1, ASVSEL2, NTCSLOT1 = 0x01, 0x02, 0x04, 0x08, 0x10
FSTAT, FAST, FIFO, FIFOCNT = 176, 178, 186, 188
ARA_ADDRESS = 0x0C
TICK = 256.0            # nominal time-base tick (Hz) of prescaler and divider
FAST_PERIOD = 782e-6    # fast channel conversion cycle
FIFO_DEPTH = 4096
VREF = 1.25
ADAX, RDCVA = 0x0010, 0x0020
ISO_REG_READ, ISO_REG_WRITE = 0x8000, 0xC000
CELL_LSB = 100e-6
# Steinhart-Hart coefficients and R25 of the NTC on the board (TDK NTCALUG01A104F)
BOARD_NTC = (985.013754e-6, 195.56987e-6, 76.9918797e-9)

# LSBs (physical value of one count), as in Mem2947.cs / Mem2949.cs
L47 = dict(q=2.0 ** -24, t=1 / 256.0, i=1e-3, p=1e-3, v=5e-3, temp=0.125, vcc=1e-3)
L49 = dict(q=2.0 ** -32, t=1 / 256.0, i=4e-6, p=1e-7, pv=1e-6, v=200e-6, slot_t=0.01, temp=0.125, vcc=1e-3)
NTC_LSB = {416: 1e-12, 420: 1e-12, 424: 1e-16, 428: 1e-12, 432: 1e-12, 436: 1e-16, 440: 0.01, 444: 0.01, 448: 0.01}


def pec(data):
    """PEC of isoSPI frames: CRC-16/CCITT, polynomial 0x1021, start 0xFFFF."""
    return binascii.crc_hqx(bytes(data), 0xFFFF)


def with_pec(data):
    c = pec(data)
    return bytes(data) + bytes([c >> 8, c & 0xFF])


def limit(raw, size, signed):
    lo, hi = (-(1 << (8 * size - 1)), (1 << (8 * size - 1)) - 1) if signed else (0, (1 << (8 * size)) - 1)
    return max(lo, min(hi, int(round(raw))))


def ntc_resistance(temp_c, coef=BOARD_NTC):
    """Resistance of an NTC at temp_c: Steinhart-Hart inverted by bisection on ln R."""
    target = 1.0 / (temp_c + 273.15)
    lo, hi = 0.0, 30.0
    for _ in range(80):
        mid = (lo + hi) / 2
        if coef[0] + coef[1] * mid + coef[2] * mid ** 3 > target:
            hi = mid
        else:
            lo = mid
    return math.exp(lo)


class Chip:
    def __init__(self, opts):
        self.device = getattr(opts, 'device', 'OBDEREN2947')
        self.is49 = self.device == 'OBDEREN2949'
        num = lambda name, default: float(getattr(opts, name, None) if getattr(opts, name, None) is not None else default)
        self.current = num('current', 0.0)
        self.current2 = num('current2', self.current)
        self.voltage = num('voltage', 0.0)
        self.vcc = num('vcc', 5.0)
        self.ambient = num('ambient', 25.0)
        self.ntc_temp = num('ntc_temp', 25.0)
        self.rsns = num('rsns', 100e-6)
        self.clock = num('clock', 4e6)
        self.chain_length = int(num('chain_length', 0))
        self.cells = int(num('cells', 12))
        self.iso_corrupt = int(num('iso_corrupt', 0))
        addr = getattr(opts, 'i2c_address', None)
        self.i2c_address = int(str(addr), 0) if addr is not None else None
        self.serial = 'SPI'
        self.ara_selected = False
        self.board_drive = None
        self.rnd = random.Random(2947)
        self.rdcv_replies = 0
        self.cell_codes = [[0xFFFF] * self.cells for _ in range(self.chain_length)]
        self.reset()

    # ----- state -----------------------------------------------------------------------------
    def reset(self):
        """Power-on reset: registers to their defaults, everything cleared."""
        self.mem = bytearray(MEM)
        self.page = 0
        self.mem[TBCTRL] = INTCLK | 6
        self.mem[TBCDIV] = 244
        for low, size in self.threshold_pairs() + [(88, 2)]:
            self.put(low, -(1 << 62), size)
            self.put(low + size, 1 << 62, size)
        if self.is49:
            self.mem[MUXCONF0:MUXCONF0 + 6] = bytes([4, 5, 2, 3, 1, 1])
            for a, v in zip(range(416, 452, 4), BOARD_NTC + BOARD_NTC + (100e3, 100e3, 10e3)):
                self.put(a, v / NTC_LSB[a], 4, False)
        self.params = self.read_params()
        self.acc = collections.defaultdict(float)
        self.conv = {}
        self.minmax = {}
        self.fifo = collections.deque()
        self.fast_last = time.monotonic()
        self.last = time.monotonic()
        self.convert(track=False)

    def threshold_pairs(self):
        """(address of the low threshold, size) of the threshold pairs; the high one follows."""
        six = [256, 272, 288, 304] + ([320, 336] if self.is49 else [])
        return [(a, 6) for a in six] + [(a, 2) for a in (384, 388, 400, 404)]

    def read_params(self):
        get = lambda a: self.get(a, 4, False) * NTC_LSB[a]
        return {a: get(a) for a in NTC_LSB} if self.is49 else {}

    def put(self, addr, raw, size, signed=True):
        raw = limit(raw, size, signed)
        self.mem[addr:addr + size] = (raw & ((1 << (8 * size)) - 1)).to_bytes(size, 'big')

    def get(self, addr, size, signed=True):
        return int.from_bytes(self.mem[addr:addr + size], 'big', signed=signed)

    # ----- measurement -----------------------------------------------------------------------
    def tb_scale(self):
        """Chip seconds per wall-clock second: 1 on the internal clock, else the tick's error."""
        ctrl = self.mem[TBCTRL]
        if ctrl & INTCLK or not self.mem[TBCDIV]:
            return 1.0
        return self.clock / ((1 << (ctrl & 0x0F)) * self.mem[TBCDIV]) / TICK

    def die_temp(self, power):
        return self.ambient + 0.2 * abs(power)

    def mux_volts(self, sel):
        if sel == 1:
            return VREF
        if sel == 2:
            return self.vcc / 4
        if sel == 3:
            return self.voltage / 4
        if sel in (4, 5):
            r_bias = self.params[440 if sel == 4 else 444]
            r = ntc_resistance(self.ntc_temp)
            return VREF * r / (r + r_bias)
        if sel == 6:
            return 0.5 + 0.01 * self.die_temp(self.current * self.voltage)
        return 0.0

    def ntc_temperature(self, volts, r_bias, first):
        a, b, c = (self.params[k] for k in ((416, 420, 424) if first else (428, 432, 436)))
        if volts <= 0 or volts >= VREF:
            return -273.15 if volts <= 0 else 1000.0
        ln_r = math.log(r_bias * volts / (VREF - volts))
        return 1.0 / (a + b * ln_r + c * ln_r ** 3) - 273.15

    def convert(self, track=True):
        """One conversion of every input into the measurement registers; min/max, alerts."""
        m = self.mem
        if self.is49:
            cfg = m[ADCCONF]
            isense1, isense2 = self.current * self.rsns, self.current2 * self.rsns
            v = self.voltage
            c = {144: limit(isense1 / L49['i'], 2, True), 160: limit(isense2 / L49['i'], 2, True),
                 162: limit(v / L49['v'], 2, True),
                 164: limit(self.die_temp(self.current * v) / L49['temp'], 2, True),
                 166: limit(self.vcc / L49['vcc'], 2, False)}
            for addr, asv, mux in ((147, cfg & ASVSEL1, 2), (172, cfg & ASVSEL2, 3)):
                isense = isense1 if addr == 147 else isense2
                c[addr] = limit(self.mux_volts(m[MUXCONF0 + mux]) / L49['pv'] if asv else isense * v / L49['p'], 3, True)
            for i, addr in enumerate((168, 170)):
                sel = m[MUXCONF0 + i]
                volts = self.mux_volts(sel)
                if cfg & (NTCSEL1 if i == 0 else NTCSEL2):
                    r_bias = self.params[444 if sel == 5 else 440]
                    first = i == 0 and not cfg & NTCSLOT1
                    c[addr] = limit(self.ntc_temperature(volts, r_bias, first) / L49['slot_t'], 2, True)
                else:
                    c[addr] = limit(volts / L49['v'], 2, True)
            tracked = {64: (144, 0), 68: (147, 8), 72: (164, 0), 76: (166, 0), 80: (160, 0), 84: (162, 0),
                       96: (168, 0), 100: (170, 0), 104: (172, 8)}
        else:
            p = self.current * self.voltage
            c = {144: limit(self.current / L47['i'], 2, True), 160: limit(self.current2 / L47['i'], 2, True),
                 147: limit(p / L47['p'], 3, True), 162: limit(self.voltage / L47['v'], 2, True),
                 164: limit(self.die_temp(p) / L47['temp'], 2, True), 166: limit(self.vcc / L47['vcc'], 2, False)}
            # the raw ADC codes carry the converter's noise
            c[150] = limit(c[144] + self.rnd.gauss(0, 1.5), 2, True)
            c[152] = limit(c[160] + self.rnd.gauss(0, 1.5), 2, True)
            tracked = {64: (144, 0), 68: (147, 8), 72: (164, 0), 76: (166, 0), 80: (160, 0), 84: (162, 0)}
        for addr, raw in c.items():
            self.put(addr, raw, 3 if addr in (147, 172) else 2, addr != 166)
        self.conv = c
        if not track:
            return
        for mn, (src, shift) in tracked.items():
            val = c[src] >> shift
            lo, hi = self.minmax.get(mn, (val, val))
            self.minmax[mn] = (min(lo, val), max(hi, val))
        self.check_alerts()

    def check_alerts(self):
        c, m = self.conv, self.mem
        acc = self.acc_raw()

        def flags(pairs):
            bits = 0
            for n, (val, lo_addr, size) in enumerate(pairs):
                if val > self.get(lo_addr + size, size):
                    bits |= 1 << (2 * n)
                if val < self.get(lo_addr, size):
                    bits |= 1 << (2 * n + 1)
            return bits

        m[ALERT1] |= flags([(c[144], 384, 2), (c[160], 400, 2), (c[147] >> 8, 388, 2), (c[162], 404, 2)])
        m[ALERT1 + 1] |= flags([(acc[0], 256, 6), (acc[6], 272, 6), (acc[16], 288, 6), (acc[22], 304, 6)])
        third = [(c[164], 88, 2)] + ([(acc[32], 320, 6), (acc[42], 336, 6)] if self.is49 else [])
        m[ALERT1 + 2] |= flags(third)

    def acc_raw(self):
        """Accumulators as raw counts at their addresses."""
        a = self.acc
        if self.is49:
            q, t = L49['q'], L49['t']
            return {0: a['q1'] / q, 6: a['e1'] / q, 12: a['t1'] / t, 16: a['q2'] / q, 22: a['e2'] / q,
                    28: a['t2'] / t, 32: a['q3'] / q, 38: a['t3'] / t, 42: a['e4'] / q, 48: a['t4'] / t}
        q, t = L47['q'], L47['t']
        return {0: a['q1'] / q, 6: a['e1'] / q, 12: a['t1'] / t, 16: a['q2'] / q, 22: a['e2'] / q, 28: a['t2'] / t}

    def update(self):
        """Brings the chip to now: accumulation and conversions while running, the fast channel."""
        now = time.monotonic()
        dt, self.last = now - self.last, now
        st = self.mem[STATUS]
        if st & RUN and not st & SLEEP:
            self.convert()
            d = dt * self.tb_scale()
            a = self.acc
            if self.is49:
                i1, i2, v = self.current * self.rsns, self.current2 * self.rsns, self.voltage
                p2 = i2 * v
                a['q1'] += i1 * d; a['e1'] += i1 * v * d; a['t1'] += d
                a['q2'] += i2 * d; a['e2'] += p2 * d; a['t2'] += d
                if i1 > 0:
                    a['q3'] += i1 * d; a['t3'] += d
                if p2 > 0:
                    a['e4'] += p2 * d; a['t4'] += d
            else:
                a['q1'] += self.current * d; a['e1'] += self.current * self.voltage * d; a['t1'] += d
                a['q2'] += self.current2 * d; a['e2'] += self.current2 * self.voltage * d; a['t2'] += d
        self.store_acc()
        if self.is49:
            self.run_fast(now)

    def store_acc(self):
        for addr, raw in self.acc_raw().items():
            size = 4 if addr in (12, 28, 38, 48) else 6
            self.put(addr, raw, size, size == 6)
        for mn, size in ((64, 2), (68, 2), (72, 2), (76, 2), (80, 2), (84, 2)) + (
                ((96, 2), (100, 2), (104, 2)) if self.is49 else ()):
            if mn in self.minmax:
                lo, hi = self.minmax[mn]
                self.put(mn, lo, size, mn != 76)
                self.put(mn + 2, hi, size, mn != 76)
            else:   # cleared: min at the top, max at the bottom of the format
                self.put(mn, 1 << 40, size, mn != 76)
                self.put(mn + 2, -(1 << 40), size, mn != 76)

    def clear(self):
        self.acc.clear()
        self.minmax.clear()
        for i in range(3):
            self.mem[ALERT1 + i] = 0

    # ----- fast channel (OBDEREN2949) ---------------------------------------------------------
    def fast_codes(self):
        """14-bit codes of I1, I2, PasV, Aux (4 LSBs of the slow registers each)."""
        vals = (self.current * self.rsns / (4 * L49['i']), self.current2 * self.rsns / (4 * L49['i']),
                self.voltage / (4 * L49['v']), self.mux_volts(self.mem[MUXFASTCONF0]) / (4 * L49['v']))
        return [max(-8192, min(8191, int(round(x + self.rnd.gauss(0, 0.7))))) for x in vals]

    def fast_channels(self):
        sf = self.mem[STATUSFAST]
        return [ch for ch, bit in ((0, DUVI1), (1, DUVI2), (2, None), (3, DUVSA)) if bit is None or sf & bit]

    def run_fast(self, now):
        sf = self.mem[STATUSFAST]
        if not sf & USER1 or self.mem[STATUS] & SLEEP:
            self.fast_last = now
            return
        cycles = int((now - self.fast_last) / FAST_PERIOD)
        self.fast_last += cycles * FAST_PERIOD
        chans = self.fast_channels()
        if cycles * len(chans) > FIFO_DEPTH:
            cycles = FIFO_DEPTH // len(chans) + 1
        for _ in range(cycles):
            codes = self.fast_codes()
            for ch in chans:
                self.fifo.append(ch << 14 | codes[ch] & 0x3FFF)
        if len(self.fifo) > FIFO_DEPTH:
            for _ in range(len(self.fifo) - FIFO_DEPTH):
                self.fifo.popleft()
            self.mem[STATUSFAST] |= FOVF

    def adcv(self):
        """Fast single shot of the enabled channels into the fast registers."""
        self.update()
        if self.mem[STATUS] & SLEEP:
            return
        codes = self.fast_codes()
        flags = self.get(FSTAT, 2, False)
        for ch in self.fast_channels():
            flags |= 1 << ch
            self.put(FAST + 2 * ch, codes[ch], 2)
        self.put(FSTAT, flags, 2, False)

    def fast_ssht(self):
        """The five fast values (flags, I1, I2, PasV, Aux), low byte first; clears the flags."""
        self.update()
        words = [self.get(FSTAT + 2 * i, 2, False) for i in range(5)]
        self.put(FSTAT, 0, 2, False)
        return b''.join(w.to_bytes(2, 'little') for w in words)

    def read_fifo(self, count):
        """count FIFO samples, low byte first; waits (as the board does) while the channel runs."""
        end = time.monotonic() + 2 * count * FAST_PERIOD + 0.1
        self.update()
        while len(self.fifo) < count and self.mem[STATUSFAST] & USER1 and time.monotonic() < end:
            time.sleep(FAST_PERIOD)
            self.update()
        out = [self.fifo.popleft() for _ in range(min(count, len(self.fifo)))]
        return b''.join(s.to_bytes(2, 'little') for s in out)

    # ----- register access --------------------------------------------------------------------
    def read(self, addr, n):
        if self.serial == 'I2C' and self.ara_selected:
            return bytes([self.ara()]) * n
        self.update()
        base = self.page << 8
        return self.read9([(base + ((addr + i) & 0xFF)) if (addr + i) & 0xFF != PAGE else PAGE for i in range(n)])

    def read9(self, addrs):
        m = self.mem
        if self.is49 and addrs and addrs[0] == FIFO:    # the FIFO data register streams samples
            words = [self.fifo.popleft() if self.fifo else 0 for _ in range(len(addrs) // 2)]
            return b''.join(w.to_bytes(2, 'big') for w in words) + b'\0' * (len(addrs) % 2)
        m[PAGE] = self.page
        if not self.is49:
            m[GPIOSTATCL] = m[GPIOSTATCL] & ~GPIMON | (GPIMON if self.wire() else 0)
        else:
            self.put(FIFOCNT, len(self.fifo), 2, False)
        out = bytes(m[a] for a in addrs)
        if self.is49 and STATUSFAST in addrs:
            m[STATUSFAST] &= ~FOVF
        if self.is49 and FSTAT in addrs:
            self.put(FSTAT, 0, 2, False)
        return out

    def write(self, addr, data):
        if self.serial == 'I2C' and self.ara_selected:
            return
        self.update()
        for i, b in enumerate(data):
            a = (addr + i) & 0xFF
            self.write9(PAGE if a == PAGE else (self.page << 8) + a, b)

    def write9(self, a, b):
        m = self.mem
        if a == PAGE:
            self.page = b & 1
        elif a == STATUS:
            if b & POR:
                self.reset()
                return
            if b & CLEAR:
                self.clear()
            if b & ADJRST:
                self.params = self.read_params()
            m[STATUS] = b & (SINGLE | RUN | SLEEP)
            if b & SINGLE and not b & SLEEP:
                self.convert()
                self.store_acc()
        elif ALERT1 <= a < ALERT1 + 3:
            m[a] &= ~b          # write 1 to clear
        elif a == GPIOSTATCL and not self.is49:
            m[a] = b & ~GPIMON
        elif a == STATUSFAST and self.is49:
            if b & USER1 and not m[a] & USER1:
                self.fifo.clear()
                self.fast_last = time.monotonic()
            m[a] = b & ~FOVF | m[a] & FOVF
        elif a == FSTAT:
            if self.is49:
                self.adcv()
        elif a in (TBCTRL, TBCDIV, ADCCONF) or MASK1 <= a < MASK1 + 3 or 88 <= a < 92 or a >= 256 \
                or (self.is49 and MUXCONF0 <= a < MUXCONF0 + 6):
            m[a] = b
        # everything else is measured and read only

    # ----- pins, inputs, serial -------------------------------------------------------------
    def alert_active(self):
        return any(self.mem[ALERT1 + i] & self.mem[MASK1 + i] for i in range(3))

    def wire(self):
        g = self.mem[GPIOSTATCL]
        if g & GPIEN:
            return self.alert_active() == bool(g & FANPOL) if g & FANRB else bool(g & GPO)
        return True if self.board_drive is None else bool(self.board_drive)

    def gpio_level(self, board_drive):
        """The wire between the chip's GPIO pin and the board: board_drive None = not driven."""
        self.update()
        self.board_drive = board_drive
        return self.wire()

    def set_inputs(self, current=None, voltage=None):
        self.update()
        if current is not None:
            self.current = self.current2 = float(current)
        if voltage is not None:
            self.voltage = float(voltage)

    def set_serial(self, mode, i2c_address):
        """Bus of the next transfers; an I2C transfer to 0x0C is an alert response request."""
        self.serial = mode
        self.ara_selected = mode == 'I2C' and i2c_address == ARA_ADDRESS
        if mode == 'I2C' and not self.ara_selected and i2c_address is not None:
            self.i2c_address = i2c_address

    def ara(self):
        """Answer to the alert response address: own I2C address while an unmasked alert is set."""
        self.update()
        if self.alert_active() and self.i2c_address is not None:
            return self.i2c_address
        return 0xFF

    def wakeup(self):
        self.update()
        self.mem[STATUS] &= ~SLEEP

    # ----- isoSPI -----------------------------------------------------------------------------
    def cell_volts(self):
        total = max(1, self.chain_length * self.cells)
        return [max(0.0, self.voltage / total + (j - (total - 1) / 2) * 0.001) for j in range(total)]

    def iso_transfer(self, frame):
        """Full-duplex transfer on the isoSPI chain: bytes clocked back for the frame's bytes."""
        self.update()
        reply = bytearray(b'\xff' * len(frame))
        i = 0
        while i < len(frame) and frame[i] == 0xFF:
            i += 1
        if len(frame) - i < 4 or pec(frame[i:i + 2]) != int.from_bytes(frame[i + 2:i + 4], 'big'):
            return bytes(reply)     # no command, or a broken one: nobody answers
        cmd, body = frame[i] << 8 | frame[i + 1], i + 4
        if cmd & ISO_REG_READ and self.is49:      # the OBDEREN2949 on top of the chain
            addr = cmd & 0x1FF
            if (cmd & ISO_REG_WRITE) == ISO_REG_WRITE:
                data = frame[body:-2]
                if pec(data) == int.from_bytes(frame[-2:], 'big'):
                    for k, b in enumerate(data):
                        self.write9(addr + k, b)
            else:
                k = len(frame) - body - 2
                reply[body:] = with_pec(self.read9([addr + j for j in range(k)]))
        elif cmd == ADAX:
            volts = self.cell_volts()
            for ic in range(self.chain_length):
                self.cell_codes[ic] = [min(0xFFFE, int(round(volts[ic * self.cells + c] / CELL_LSB)))
                                       for c in range(self.cells)]
        elif RDCVA <= cmd < RDCVA + 4:
            group = cmd - RDCVA
            self.rdcv_replies += 1
            for ic in range(self.chain_length):
                off = body + 8 * ic
                if off + 8 > len(frame):
                    break
                codes = [self.cell_codes[ic][c] if c < self.cells else 0xFFFF for c in range(3 * group, 3 * group + 3)]
                data = bytearray(b''.join(c.to_bytes(2, 'little') for c in codes))
                block = bytearray(with_pec(data))
                if ic == 0 and self.rdcv_replies == self.iso_corrupt:
                    block[0] ^= 0x01
                reply[off:off + 8] = block
        return bytes(reply)
