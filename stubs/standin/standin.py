#!/usr/bin/env python3
"""Stand-in for the board behind the USB serial adapter (demo board, lab board or FPGA).

Opens a pseudo-terminal in raw mode, links its slave end to --port (a /dev/ttyUSB<n> name that
Mono's SerialPort.GetPortNames() lists), prints "READY <port>" when it serves and hands every
received chunk to the protocol chosen with --protocol (proto_<name>.py beside this file). The
protocol answers from the chip (chip.py). The link is removed on exit and on SIGTERM. Options
the chip needs beyond those below may be given as --name value; they reach the chip as
opts.name (strings).
"""
import argparse
import importlib
import os
import select
import signal
import sys
import tty

from chip import Chip


def parse_args(argv):
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument('--protocol', required=True, choices=['munbinif', 'fpga', 'dc590', 'munduino'])
    p.add_argument('--port', required=True, help='name to link the pty slave to, e.g. /dev/ttyUSB0')
    p.add_argument('--device', default='OBDEREN2947', choices=['OBDEREN2947', 'OBDEREN2948', 'OBDEREN2949'])
    p.add_argument('--current', type=float, default=0.0, help='current through the shunt, A')
    p.add_argument('--voltage', type=float, default=0.0, help='voltage between VP and VM, V')
    p.add_argument('--board-id', default=None, help='ID string of the DC590 demo board')
    p.add_argument('--chain-length', type=int, default=0, help='cell monitors in the isoSPI chain')
    p.add_argument('--cells', type=int, default=12, help='cells per cell monitor')
    opts, rest = p.parse_known_args(argv)
    while rest:
        name = rest.pop(0)
        if not name.startswith('--') or not rest:
            p.error('unexpected argument ' + name)
        setattr(opts, name[2:].replace('-', '_'), rest.pop(0))
    return opts


def main(argv):
    opts = parse_args(argv)
    proto_mod = importlib.import_module('proto_' + opts.protocol)

    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.islink(opts.port):
        os.unlink(opts.port)
    os.symlink(os.ttyname(slave), opts.port)

    def write(data):
        while data:
            data = data[os.write(master, data):]

    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        proto = proto_mod.Protocol(opts, Chip(opts), write)
        print('READY ' + opts.port, flush=True)
        while True:
            ready, _, _ = select.select([master], [], [], 1.0)
            if ready:
                data = os.read(master, 4096)
                if data:
                    proto.feed(data)
    except KeyboardInterrupt:
        pass
    finally:
        if os.path.islink(opts.port) and os.readlink(opts.port) == os.ttyname(slave):
            os.unlink(opts.port)


if __name__ == '__main__':
    main(sys.argv[1:])
