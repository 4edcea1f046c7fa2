/*
 * Device tests for OBDEREN2947 and OBDEREN2949 against a StandIn on its own tty. Bench starts the
 * StandIn with the derivative and input options, opens a DC590 or MunduinoBinIF com on its port,
 * and collects every publication from the Dut. Tests write registers, either directly or queued on
 * the device's background worker. They then wait for the worker, trigger AutoUpdate or
 * AsyncUpdateAll, and check the last published values. Checks include physical inputs, integrated
 * charge and energy, alerts, time base, unit changes, FIFO data and the cell-monitor chain. One
 * test checks format and conversion rules offline, on devices without a com.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using OBDEREN.Common.Utils;
using OBDEREN.ComInterfaces;
using OBDEREN.Controls.Alerts.AlertCtrl;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
using Xunit;
using static OBDEREN.MixedSignalDevices.OBDEREN2947_8_9;

namespace Tests
{
    /// <summary>The device over the board stand-in (ttyUSB20..29).</summary>
    public class DeviceTests
    {
        /// <summary>Own type, so only this test's publications are collected.</summary>
        private class Dut : OBDEREN2947_8_9
        {
            public Dut(Derivates d) : base(d) { }
        }

        private sealed class Bench : IDisposable
        {
            /// <summary>
            /// Started with "--device" and the derivative name, followed by the test's own options
            /// such as current and voltage.
            /// </summary>
            private readonly StandIn _standIn;
            private readonly IDisposable _sub;
            public readonly Dut Device;
            public readonly ConcurrentQueue<BaseObsVal> Values = new ConcurrentQueue<BaseObsVal>();

            public Bench(string protocol, int tty, Derivates d, params string[] args)
            {
                _standIn = new StandIn(protocol, tty, new[] { "--device", d.ToString() }.Concat(args).ToArray());
                // "dc590" selects ComDC590. Any other protocol name uses ComMunduinoBinIF.
                ComBase com = protocol == "dc590" ? new ComDC590() : (ComBase)new ComMunduinoBinIF();
                Assert.True(com.Open(_standIn.Port));
                Device = new Dut(d) { Com = com };
                // Publications can come from the device's background worker, so they go into a
                // concurrent queue. Filtering on typeof(Dut) keeps out messages from other devices
                // in the process.
                _sub = MessagePublisher.AllObservable.Where(v => v.SenderType == typeof(Dut)).Subscribe(Values.Enqueue);
            }

            /// <summary>
            /// The most recent published value whose OName equals name, cast to double. It throws
            /// if nothing with that name has been published yet.
            /// </summary>
            public double Last(object name) => (double)Values.Last(v => v.OName.Equals(name)).OVal;

            public void WaitWorker()
            {
                // Waits up to 5 s for queued Async* operations to finish. It does not assert if
                // the worker is still busy after that.
                var end = DateTime.Now.AddSeconds(5);
                while (Device.BackgrWorker.IsBusy && DateTime.Now < end) Thread.Sleep(10);
            }

            public void Dispose()
            {
                // The order is: stop collecting, close the port, then end the StandIn.
                _sub.Dispose();
                Device.Com.Close();
                _standIn.Dispose();
            }
        }

        [Fact]
        public void ContinuousRun2947_PublishesInputsChargeEnergyAndMeterAddresses()
        {
            using (var b = new Bench("dc590", 20, Derivates.OBDEREN2947, "--current", "1.5", "--voltage", "12"))
            {
                var d = b.Device;
                // CLR together with CNTMODE starts continuous conversion from cleared
                // accumulators. The 300 ms pause lets charge, energy and time build up before the
                // first read.
                Assert.True(d.WriteReg((byte)Mem2947.Regs.OPCTL, (byte)(Mem2947.OPCTL.CLR | Mem2947.OPCTL.CNTMODE)));
                Assert.True(d.GetDictCNTMode);
                Thread.Sleep(300);
                d.AutoUpdateChange(AutoUpdateGroups.AAAA, true);
                Assert.True(d.AutoUpdate());
                // First snapshot. The next AutoUpdate, 300 ms later, must show all three higher.
                double q1 = b.Last(Mem2947.AtomValues.CNT1), e1 = b.Last(Mem2947.AtomValues.ENERGY1), t1 = b.Last(Mem2947.AtomValues.SSHT1);
                Thread.Sleep(300);
                Assert.True(d.AutoUpdate());

                Assert.InRange(b.Last(Mem2947.AtomValues.CURRENT1), 1.5 - 1e-3, 1.5 + 1e-3);
                Assert.InRange(b.Last(Mem2947.AtomValues.PASVOLT), 12 - 5e-3, 12 + 5e-3);
                // Power is 1.5 A times 12 V, so 18 W.
                Assert.InRange(b.Last(Mem2947.AtomValues.POWER), 18 - 1e-3, 18 + 1e-3);
                double q2 = b.Last(Mem2947.AtomValues.CNT1), e2 = b.Last(Mem2947.AtomValues.ENERGY1), t2 = b.Last(Mem2947.AtomValues.SSHT1);
                Assert.True(q2 > q1 && e2 > e1 && t2 > t1);
                // charge and energy are the inputs integrated over the chip's time
                Assert.InRange(q2 / t2, 1.45, 1.55);
                Assert.InRange(e2 / t2, 17.4, 18.6);
                // the meter table's Phys addresses carry the same values
                var byAddr = b.Values.Where(v => v.NameType == d.tAtomValues).GroupBy(v => (int)v.OName).ToDictionary(g => g.Key, g => (double)g.Last().OVal);
                Assert.Equal(b.Last(Mem2947.AtomValues.CURRENT1), byAddr[(int)Phys.CSrc]);
                Assert.Equal(b.Last(Mem2947.AtomValues.POWER), byAddr[(int)Phys.EPad]);
                Assert.Equal(q2, byAddr[(int)Phys.Q]);
                Assert.InRange(byAddr[(int)Phys.CSrcMax], 1.499, 1.501);
                Assert.InRange(byAddr[(int)Phys.Temp], 20, 40);
                Assert.InRange(byAddr[(int)Phys.PVCC], 4.9, 5.1);
            }
        }

        [Fact]
        public void Thresholds_AlertAndAra_OverI2C_NegativeCurrent()
        {
            using (var b = new Bench("dc590", 21, Derivates.OBDEREN2947, "--current", "-0.75", "--voltage", "5"))
            {
                var d = b.Device;
                // The com is switched to I2C with slave address 0x67. The Async calls queue the
                // mask, the low current threshold and an alert response read on the worker.
                Assert.True(d.Com.EnableDeviceSerial(ComBase.SerMode.I2C));
                d.Com.SlaveAddress = 0x67;
                d.AsyncWriteReg((int)Mem2947.Regs.MASK1, (byte)Mem2947.ALERT1.I1L);
                d.AsyncDeviceWriter((int)Mem2947.AtomValues.I1Thl, -0.5);
                d.AsyncAra();
                b.WaitWorker();
                // threshold on page 1 read back; no alert yet (not running)
                Assert.Equal(-0.5, b.Last(Mem2947.AtomValues.I1Thl));
                // Before the chip runs, the alert response read gets no reply.
                Assert.Equal(AlertSlaveResponse.No_Response, b.Values.Last(v => v.NameType == typeof(AlertSlaveResponse)).OName);

                // Starting continuous mode with a -0.75 A input puts the current below the -0.5 A
                // threshold, so I1L is set. The ARA read then returns the OBDEREN2947 at 0x67.
                d.AsyncWriteReg((int)Mem2947.Regs.OPCTL, (byte)Mem2947.OPCTL.CNTMODE);
                Thread.Sleep(200);
                d.AsyncUpdateAll();
                d.AsyncAra();
                b.WaitWorker();
                Assert.InRange(b.Last(Mem2947.AtomValues.CURRENT1), -0.751, -0.749);
                // Charge accumulates from a negative current, so it is below zero.
                Assert.True(b.Last(Mem2947.AtomValues.CNT1) < 0);
                Assert.True(((Mem2947.ALERT1)d.GetDictReg((byte)Mem2947.Regs.ALERT1)).HasFlag(Mem2947.ALERT1.I1L));
                var ara = b.Values.Last(v => v.NameType == typeof(AlertSlaveResponse));
                Assert.Equal(AlertSlaveResponse.OBDEREN2947, ara.OName);
                Assert.Equal((byte)0x67, ara.OVal);
            }
        }

        [Fact]
        public void TimeBase_CalcPreDivSetTbcRoundTrip()
        {
            using (var b = new Bench("dc590", 22, Derivates.OBDEREN2947))
            {
                var d = b.Device;
                // At 4 MHz, CalcPreDiv picks Pre and Div such that 4e6 / (2^Pre * Div) rounds to
                // TimeBaseTick.
                d.ExternalClock = 4e6;
                var pd = d.CalcPreDiv();
                Assert.Equal(TimeBaseTick, 4e6 / ((1 << pd.Pre) * pd.Div), 0);
                Assert.True(d.SetTbc(pd));
                // Both registers are read back, so Tbc reflects what the chip holds rather than
                // what was written.
                d.ReadReg((byte)Mem2947.Regs.TBCTRL);
                d.ReadReg((byte)Mem2947.Regs.TBCDIV);
                Assert.Equal(pd.Pre, d.Tbc.Pre);
                Assert.Equal(pd.Div, d.Tbc.Div);
                Assert.False(d.GetDictInternalClock);
                d.SetTbcInternal();
                Assert.True(d.GetDictInternalClock);
                // SetTbc rejects the pair Pre 0, Div 3 and returns false.
                Assert.False(d.SetTbc(0, 3));
            }
        }

        [Fact]
        public void AutoUpdate_PublishesOnlyEnabledGroups()
        {
            using (var b = new Bench("dc590", 23, Derivates.OBDEREN2947, "--current", "1"))
            {
                var d = b.Device;
                d.AutoUpdateChange(AutoUpdateGroups.Ec, true);
                d.AutoUpdateChange(AutoUpdateGroups.Ivpt, true);
                // Enabling and then disabling Ivpt leaves only Ec. One AutoUpdate then publishes
                // just the Ec atom addresses, and no registers.
                d.AutoUpdateChange(AutoUpdateGroups.Ivpt, false);
                Assert.True(d.AutoUpdate());
                var addrs = b.Values.Where(v => v.NameType == d.tAtomValues).Select(v => (int)v.OName).Distinct().OrderBy(a => a).ToArray();
                Assert.Equal(new[] { 0, 6, 12, 16, 22, 28 }, addrs);
                Assert.DoesNotContain(b.Values, v => v.NameType == d.tRegDevice);
            }
        }

        [Fact]
        public void Formats_BitMasks_AndConversion()
        {
            var d = new OBDEREN2947_8_9();
            // Bit names are separated by commas and match regardless of case. Any unknown name
            // fails the parse, and so does an empty list for TBCDIV.
            Assert.True(d.TryParseBitMaskInfo("GPIOSTATCL", "GPIEN, gpo", out var m));
            Assert.Equal((int)(Mem2947.GPIOSTATCL.GPIEN | Mem2947.GPIOSTATCL.GPO), m.Value);
            Assert.False(d.TryParseBitMaskInfo("GPIOSTATCL", "GPIEN,NOPE", out _));
            Assert.False(d.TryParseBitMaskInfo("TBCDIV", "", out _));
            // fractional signed charge: 24 fractional bits
            Assert.Equal(Math.Pow(2, -24), d.GetPhyLsb((int)Phys.Q));
            // -1.5 times 2^24 is -25165824.
            Assert.Equal(-(1L << 24) * 3 / 2, d.PhysToRaw((int)Phys.Q, -1.5));
            d.GetAtomFormatSize((int)Phys.Q, out byte size, out bool signed, out bool roundOut, out bool iBit);
            Assert.True(size == 6 && signed && roundOut && iBit);
            // signed 16 bit current saturates at its format
            Assert.Equal(-32768L, d.PhysToRaw((int)Phys.CSrc, -100));
            Assert.Equal(-1.5, d.RawToPhys((int)Phys.CSrc, -1500));
            // unsigned supply
            d.GetAtomFormatSize((int)Phys.PVCC, out size, out signed, out roundOut, out iBit);
            Assert.True(size == 2 && !signed && !roundOut);
            // An unsigned format clamps negative values to 0.
            Assert.Equal(0L, d.PhysToRaw((int)Phys.PVCC, -1));
            // OBDEREN2949: shunt and ADCCONF change LSBs and units
            var d9 = new OBDEREN2947_8_9(Derivates.OBDEREN2949);
            Assert.True(d9.SetRsnsSingleShunt(50e-6));
            // With one shunt, the current LSB is the table LSB divided by the shunt resistance. A
            // 0 Ω shunt is rejected.
            Assert.Equal(Mem2949.AtomLSB[(int)Phys.CSrc] / 50e-6, d9.GetPhyLsb((int)Phys.CSrc), 12);
            Assert.False(d9.SetRsnsSingleShunt(0));
            // ADCCONF's BIT_ASVSEL2 leaves POWER1 in W and puts POWER2 in V.
            d9.SetPowerLSBunit(Mem2949.ADCCONF.BIT_ASVSEL2);
            Assert.Equal("W", d9.AtomUnit[(int)Mem2949.AtomValues.POWER1]);
            Assert.Equal("V", d9.AtomUnit[(int)Mem2949.AtomValues.POWER2]);
        }

        [Fact]
        public void ContinuousRun2949_ChannelsConsistentAndSlotUnit()
        {
            using (var b = new Bench("dc590", 24, Derivates.OBDEREN2949, "--current", "2", "--voltage", "4", "--ntc-temp", "40"))
            {
                var d = b.Device;
                // CLEAR with RUN starts accumulation from zero. NTCSEL1 makes SLOT1 an NTC
                // temperature in °C, while SLOT2 stays a voltage.
                d.AsyncWriteReg((int)Mem2949.RegisterMap.STATUS, (byte)(Mem2949.Commands.CLEAR | Mem2949.Commands.RUN));
                d.AsyncWriteReg((int)Mem2949.RegisterMap.ADCCONF, (byte)Mem2949.ADCCONF.BIT_NTCSEL1);
                b.WaitWorker();
                Thread.Sleep(400);
                d.AsyncUpdateAll();
                b.WaitWorker();
                Assert.Equal("°C", d.AtomUnit[(int)Mem2949.AtomValues.SLOT1]);
                Assert.Equal("V", d.AtomUnit[(int)Mem2949.AtomValues.SLOT2]);
                Assert.InRange(b.Last(Mem2949.AtomValues.SLOT1), 39.5, 40.5);
                double t = b.Last(Mem2949.AtomValues.CH1_Timestamp);
                Assert.True(t > 0.3);
                // 2 A gives a charge/time ratio near 2. 2 A times 4 V gives an energy/time ratio
                // near 8. Channels 3 and 4 must agree with channel 1.
                Assert.InRange(b.Last(Mem2949.AtomValues.CH1_Charge) / t, 1.9, 2.1);
                Assert.InRange(b.Last(Mem2949.AtomValues.CH1_Energy) / t, 7.6, 8.4);
                Assert.InRange(b.Last(Mem2949.AtomValues.CH3_Charge) / b.Last(Mem2949.AtomValues.CH3_Timestamp), 1.9, 2.1);
                Assert.InRange(b.Last(Mem2949.AtomValues.CH4_Energy) / b.Last(Mem2949.AtomValues.CH4_Timestamp), 7.6, 8.4);
                Assert.InRange(b.Last(Mem2949.AtomValues.CURRENT1), 1.9, 2.1);
            }
        }

        [Fact]
        public void Fast2949_OverMunBinIF_FifoCountAndSingleShot()
        {
            using (var b = new Bench("munbinif", 25, Derivates.OBDEREN2949, "--current", "1", "--voltage", "3"))
            {
                var d = b.Device;
                // DUVI1, DUVSA and USER1 choose the fast-mode channels. The 500 ms pause fills the
                // FIFO before 600 samples are read.
                d.AsyncWriteReg((int)Mem2949.RegisterMap.STATUSFAST,
                    (byte)(Mem2949.STATUSFAST.DUVI1 | Mem2949.STATUSFAST.DUVSA | Mem2949.STATUSFAST.USER1));
                b.WaitWorker();
                Thread.Sleep(500);
                d.AutoUpdateDefaultFifoReadSamples = 600;
                d.AutoUpdateChange(AutoUpdateGroups.AAAA, true);
                Assert.True(d.AutoUpdate());
                var arrays = b.Values.Where(v => v.OVal is ObjectContainer<int, double>[]).ToList();
                // The 600 samples are split over one array per enabled channel.
                Assert.Equal(600, arrays.Sum(v => ((ObjectContainer<int, double>[])v.OVal).Length));
                // I1, PasV and Aux were enabled (PasV always), I2 not
                Assert.Equal(new[] { "I1", "PasV", "Aux" }, arrays.Select(v => v.OName.ToString()).ToArray());
                var pasv = (ObjectContainer<int, double>[])arrays[1].OVal;
                Assert.InRange(pasv.Average(s => s.Obj), 2.99, 3.01);

                // This setting turns on fast single-shot conversions, which ReadFastSingleShot
                // reads out. I1, I2 and PasV convert but Aux does not.
                d.AsyncWriteReg((int)Mem2949.RegisterMap.STATUSFAST, (byte)(Mem2949.STATUSFAST.DUVI1 | Mem2949.STATUSFAST.DUVI2));
                b.WaitWorker();
                Assert.True(d.GetDictFastSSHTEnabled);
                var set = d.ReadFastSingleShot();
                Assert.True(set.I1Converted && set.I2Converted && set.PasVConverted && !set.AuxConverted);
                // the fast codes carry the converter's noise (one LSB = 16 uV over the 100 uOhm shunt)
                double lsb = d.GetPhyLsb((int)Phys.DeltaI2);
                // 3 LSB of tolerance covers the noise in the fast code.
                Assert.InRange(set.I2Phy, 1 - 3 * lsb, 1 + 3 * lsb);
                Assert.InRange(set.PasVPhy, 2.99, 3.01);
            }
        }

        [Fact]
        public void CellMonitorChain_SixVoltagesInOrder_AndCorruptReplyReported()
        {
            using (var b = new Bench("dc590", 26, Derivates.OBDEREN2949, "--voltage", "12", "--chain-length", "2", "--cells", "3", "--iso-corrupt", "2"))
            {
                var d = b.Device;
                // The device side must match the StandIn options: 2 ICs of 3 cells give 6
                // voltages.
                d.IsoDaisyChainLength68xx = 2;
                d.CellMonitorCellCount = 3;
                d.AutoUpdateChange(AutoUpdateGroups.N1, true);
                Assert.True(d.AutoUpdate());
                var v = (double[])b.Values.Last(x => x.NameType == typeof(CmdCode68xx)).OVal;
                Assert.Equal(6, v.Length);
                Assert.InRange(v.Sum(), 11.99, 12.01);
                // Cell voltages sum to the 12 V supply and rise strictly from one to the next.
                for (int i = 1; i < 6; i++) Assert.True(v[i] > v[i - 1]);
                // Each cell is also published under the DMM name built from the format string with
                // IC and cell index.
                for (int ic = 0; ic < 2; ic++)
                    for (int c = 0; c < 3; c++)
                        Assert.Equal(v[ic * 3 + c], b.Last(string.Format(d.AutoUpdateCellMonitorsDmmFormat, ic, c)));

                // the stand-in flips a bit in its 2nd cell-voltage reply: reported, IC0 left out
                int before = b.Values.Count(x => x.OName.Equals(MsgType.Error));
                // The corrupted reply makes AutoUpdate return false and publish an Error naming
                // IC0. IC0's cells become NaN while IC1's keep values.
                Assert.False(d.AutoUpdate());
                Assert.Contains(b.Values.Skip(0), x => x.OName.Equals(MsgType.Error) && ((string)x.OVal).Contains("PEC error in the reply of IC0"));
                Assert.True(b.Values.Count(x => x.OName.Equals(MsgType.Error)) > before);
                var v2 = (double[])b.Values.Last(x => x.NameType == typeof(CmdCode68xx)).OVal;
                Assert.True(double.IsNaN(v2[0]) && !double.IsNaN(v2[3]));

                // the OBDEREN2949 on top of the chain: its registers through isoSPI frames
                d.ConfigurePayloadGeneratorIndirect(0, true, true, 0);
                Assert.True(d.WriteReg((byte)Mem2949.RegisterMap.ADCCONF, (byte)Mem2949.ADCCONF.BIT_NTCSEL2));
                Assert.Equal("°C", d.AtomUnit[(int)Mem2949.AtomValues.SLOT2]);
                Assert.Equal((byte)Mem2949.ADCCONF.BIT_NTCSEL2, b.Values.Last(x => x.OName.Equals(Mem2949.RegisterMap.ADCCONF)).OVal);
                d.ConfigurePayloadGeneratorDirect(15, 0);
                Assert.Equal((byte)Mem2949.ADCCONF.BIT_NTCSEL2, d.ReadReg((byte)Mem2949.RegisterMap.ADCCONF));
            }
        }
    }
}
