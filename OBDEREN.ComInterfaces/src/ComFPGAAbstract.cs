/*
 * Drives a device's 16-bit word registers and memory through a small command protocol over a byte
 * transport that subclasses supply through Write, Read and PollBytesToRead. Each word costs one
 * request: a command letter, two address bytes and, for writes, two data bytes. The device echoes
 * the request, adds the data word on reads, and ends with an upper-case acknowledge letter.
 * ReadBytes and WriteBytes walk AddressPointer one word at a time, so it is shared state that each
 * of their calls overwrites. ReadWord, WriteWord, SetClrBit, DebugReset and LoadRomFromFile build
 * on them, and LoadRomFromFile runs a reset before and after an upload made with IROMD_BP set.
 */
using System;
using System.Diagnostics;
using System.Threading;
using OBDEREN.Common.IntelHex;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.ComInterfaces {
    /// <summary>
    /// Wire order of both address and data bytes follows BigEndian, which the constructor sets to
    /// false, so requests go out low byte first unless a caller changes it.
    /// </summary>
    public abstract class ComFPGAAbstract : ComBase {
        /// <summary>
        /// Single-bit masks, one power of two each, suited to SetClrBit on a 16-bit word.
        /// </summary>
        [Flags]
        public enum EmulaReg0 {
            A0_B0_BP = 1,
            A0_B1_BP = 2,
            A1_B0_BP = 4,
            A1_B1_BP = 8,
            I2C1_SPI0_BP = 16,
            OOPD_PORB_EMU = 32,
            AOPD_PORB_EMU = 64,
        }

        /// <summary>
        /// Masks used on Regs.REG0: DebugReset clears and then sets BKRSTN_BP, and LoadRomFromFile
        /// holds IROMD_BP set for the length of an upload.
        /// </summary>
        [Flags]
        public enum Reg0 {
            BKRSTN_BP = 1,
            IROMD_BP = 2,
        }
        
        /// <summary>
        /// Each 16-bit word holds four 4-bit fields, one per TRCO index, with bits MUX0 to MUX3
        /// from low to high; Reg1 holds indices 00 to 03 and Reg2 to Reg8 continue in steps of four
        /// up to 31. Example: TRCO01 takes bits 4 to 7, mask 0xF0.
        /// </summary>
        [Flags]
        public enum Reg1 {
            TRCO00MUX0_BP = 1,
            TRCO00MUX1_BP = 2,
            TRCO00MUX2_BP = 4,
            TRCO00MUX3_BP = 8,
            TRCO01MUX0_BP = 16,
            TRCO01MUX1_BP = 32,
            TRCO01MUX2_BP = 64,
            TRCO01MUX3_BP = 128,
            TRCO02MUX0_BP = 256,
            TRCO02MUX1_BP = 512,
            TRCO02MUX2_BP = 1024,
            TRCO02MUX3_BP = 2048,
            TRCO03MUX0_BP = 4096,
            TRCO03MUX1_BP = 8192,
            TRCO03MUX2_BP = 16384,
            TRCO03MUX3_BP = 32768
        }
        
        [Flags]
        public enum Reg2 {
            TRCO04MUX0_BP = 1,
            TRCO04MUX1_BP = 2,
            TRCO04MUX2_BP = 4,
            TRCO04MUX3_BP = 8,
            TRCO05MUX0_BP = 16,
            TRCO05MUX1_BP = 32,
            TRCO05MUX2_BP = 64,
            TRCO05MUX3_BP = 128,
            TRCO06MUX0_BP = 256,
            TRCO06MUX1_BP = 512,
            TRCO06MUX2_BP = 1024,
            TRCO06MUX3_BP = 2048,
            TRCO07MUX0_BP = 4096,
            TRCO07MUX1_BP = 8192,
            TRCO07MUX2_BP = 16384,
            TRCO07MUX3_BP = 32768
        }
        
        [Flags]
        public enum Reg3 {
            TRCO08MUX0_BP = 1,
            TRCO08MUX1_BP = 2,
            TRCO08MUX2_BP = 4,
            TRCO08MUX3_BP = 8,
            TRCO09MUX0_BP = 16,
            TRCO09MUX1_BP = 32,
            TRCO09MUX2_BP = 64,
            TRCO09MUX3_BP = 128,
            TRCO10MUX0_BP = 256,
            TRCO10MUX1_BP = 512,
            TRCO10MUX2_BP = 1024,
            TRCO10MUX3_BP = 2048,
            TRCO11MUX0_BP = 4096,
            TRCO11MUX1_BP = 8192,
            TRCO11MUX2_BP = 16384,
            TRCO11MUX3_BP = 32768
        }
        
        [Flags]
        public enum Reg4 {
            TRCO12MUX0_BP = 1,
            TRCO12MUX1_BP = 2,
            TRCO12MUX2_BP = 4,
            TRCO12MUX3_BP = 8,
            TRCO13MUX0_BP = 16,
            TRCO13MUX1_BP = 32,
            TRCO13MUX2_BP = 64,
            TRCO13MUX3_BP = 128,
            TRCO14MUX0_BP = 256,
            TRCO14MUX1_BP = 512,
            TRCO14MUX2_BP = 1024,
            TRCO14MUX3_BP = 2048,
            TRCO15MUX0_BP = 4096,
            TRCO15MUX1_BP = 8192,
            TRCO15MUX2_BP = 16384,
            TRCO15MUX3_BP = 32768
        }
        
        [Flags]
        public enum Reg5 {
            TRCO16MUX0_BP = 1,
            TRCO16MUX1_BP = 2,
            TRCO16MUX2_BP = 4,
            TRCO16MUX3_BP = 8,
            TRCO17MUX0_BP = 16,
            TRCO17MUX1_BP = 32,
            TRCO17MUX2_BP = 64,
            TRCO17MUX3_BP = 128,
            TRCO18MUX0_BP = 256,
            TRCO18MUX1_BP = 512,
            TRCO18MUX2_BP = 1024,
            TRCO18MUX3_BP = 2048,
            TRCO19MUX0_BP = 4096,
            TRCO19MUX1_BP = 8192,
            TRCO19MUX2_BP = 16384,
            TRCO19MUX3_BP = 32768
        }
        
        [Flags]
        public enum Reg6 {
            TRCO20MUX0_BP = 1,
            TRCO20MUX1_BP = 2,
            TRCO20MUX2_BP = 4,
            TRCO20MUX3_BP = 8,
            TRCO21MUX0_BP = 16,
            TRCO21MUX1_BP = 32,
            TRCO21MUX2_BP = 64,
            TRCO21MUX3_BP = 128,
            TRCO22MUX0_BP = 256,
            TRCO22MUX1_BP = 512,
            TRCO22MUX2_BP = 1024,
            TRCO22MUX3_BP = 2048,
            TRCO23MUX0_BP = 4096,
            TRCO23MUX1_BP = 8192,
            TRCO23MUX2_BP = 16384,
            TRCO23MUX3_BP = 32768
        }

        [Flags]
        public enum Reg7 {
            TRCO24MUX0_BP = 1,
            TRCO24MUX1_BP = 2,
            TRCO24MUX2_BP = 4,
            TRCO24MUX3_BP = 8,
            TRCO25MUX0_BP = 16,
            TRCO25MUX1_BP = 32,
            TRCO25MUX2_BP = 64,
            TRCO25MUX3_BP = 128,
            TRCO26MUX0_BP = 256,
            TRCO26MUX1_BP = 512,
            TRCO26MUX2_BP = 1024,
            TRCO26MUX3_BP = 2048,
            TRCO27MUX0_BP = 4096,
            TRCO27MUX1_BP = 8192,
            TRCO27MUX2_BP = 16384,
            TRCO27MUX3_BP = 32768
        }
        
        [Flags]
        public enum Reg8 {
            TRCO28MUX0_BP = 1,
            TRCO28MUX1_BP = 2,
            TRCO28MUX2_BP = 4,
            TRCO28MUX3_BP = 8,
            TRCO29MUX0_BP = 16,
            TRCO29MUX1_BP = 32,
            TRCO29MUX2_BP = 64,
            TRCO29MUX3_BP = 128,
            TRCO30MUX0_BP = 256,
            TRCO30MUX1_BP = 512,
            TRCO30MUX2_BP = 1024,
            TRCO30MUX3_BP = 2048,
            TRCO31MUX0_BP = 4096,
            TRCO31MUX1_BP = 8192,
            TRCO31MUX2_BP = 16384,
            TRCO31MUX3_BP = 32768
        }
        
        /// <summary>
        /// A single 4-bit field in bits 0 to 3, mask 0x0F.
        /// </summary>
        [Flags]
        public enum Reg9 {
            TRCCLKMUX0_BP = 1,
            TRCCLKMUX1_BP = 2,
            TRCCLKMUX2_BP = 4,
            TRCCLKMUX3_BP = 8
        }
        
        /// <summary>
        /// Word addresses counting down from 0xFFFF, the top of the 16-bit address space, so REG0
        /// is also the highest address CheckAddrLength allows.
        /// </summary>
        public enum Regs {
            REG0     = 0xffff,
            REG1     = 0xfffe,
            REG2     = 0xfffd,
            REG3     = 0xfffc,
            REG4     = 0xfffb,
            REG5     = 0xfffa,
            REG6     = 0xfff9,
            REG7     = 0xfff8,
            REG8     = 0xfff7,
            REG9     = 0xfff6,
            REGA     = 0xfff5,
            REGB     = 0xfff4,
            EMULA_REG0 = 0xfff3,
        }

        /// <summary>
        /// First byte of every request; the lower-case letter starts a request and the matching
        /// upper-case letter ends the device's answer. The enum is backed by sbyte, so each value
        /// is cast to byte before it goes on the wire.
        /// </summary>
        public enum FPGACommands : sbyte {
            Write = (sbyte)'w',
            WriteAck = (sbyte)'W',
            Read = (sbyte)'r',
            ReadAck = (sbyte)'R',
        }
        /// <summary>
        /// Transport hooks: Write reports success, and Read returns the count of bytes taken in
        /// that call or a negative value on failure, which the receive loops in ReadBytes and
        /// WriteBytes test for.
        /// </summary>
        public abstract bool Write(byte[] buffer, int offset, int count);
        public abstract int Read(byte[] buffer, int offset, int count);


        /// <summary>
        /// 0xFFFF, the last word address a transfer may touch.
        /// </summary>
        private const int AddressPointerMax = (int)Regs.REG0;
        protected abstract int PollTimeOut { get; set; }
        /// <summary>
        /// Callers pass PollTimeOut as the timeout and abort the transfer when this returns false,
        /// so it should return true only once that many bytes wait to be read.
        /// </summary>
        protected abstract bool PollBytesToRead(int bytesToRead, int timeout);

        /// <summary>
        /// Sets little-endian wire order and 57600 as the base SerBaudrate; a subclass that hides
        /// SerBaudrate does not get this value on its own property.
        /// </summary>
        public ComFPGAAbstract() {
            BigEndian = false;
            SerBaudrate = 57600;
            _hasCmdRetSupport = false; // block, non-blocking commands not supported by FPGA InterfaceStud
        }


        public int SerBaudrate { get; set; }

        /// <summary>
        // Setting endianness to big or little in ReadBytes and WriteBytes? 
        /// </summary>
        public bool BigEndian { get; set; }

        /// <summary>
        /// Check if length as expected and adding length of current addressPointer doesn't exceed AddressPointerMax.
        /// Returns <see cref="true"/> when both parameters are ok else <see cref="false"/>.
        /// </summary>
        private bool CheckAddrLength(int length) {
            // Each word is two bytes, so an odd length cannot be split into words.
            if (length % 2 != 0) {
                PublishMessage(MsgType.Error, "CheckAddrLength: Can't read/write odd number of bytes!");
                return false;
            }
            if (AddressPointer > AddressPointerMax) {
                PublishMessage(MsgType.Warning, "CheckAddrLength: Max Address is " + AddressPointerMax);
                return false;
            }

            // Example: AddressPointer 0xFFFE with length 4 covers words 0xFFFE and 0xFFFF and
            // passes; length 6 would end at 0x10000 and fails.
            if (((length / 2) - 1 + AddressPointer) > AddressPointerMax) {
                PublishMessage(MsgType.Error, "CheckAddrLength: Last address " + ((length / 2) - 1 + AddressPointer) + " exceeds max address " + AddressPointerMax);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Identification is one reset cycle needing only an open port, because chkConnect false
        /// skips the IsConnected check.
        /// </summary>
        protected override bool IdentifyDevice() {
            return DebugReset(false);
        }

        /// <summary>
        /// Current address pointer which is used in all the FPGA commands (issued by WriteBytes and ReadBytes).
        /// </summary>
        public int AddressPointer { get; set; }

        /// <summary>
        /// Only addr 0 is accepted; the read then starts at AddressPointer, so callers set it
        /// first, and any other addr gives an empty array.
        /// </summary>
        public override byte[] ReadBytes(byte addr, ushort length) {
            if (addr != 0) {
                PublishMessage(MsgType.Error, "ReadBytes: Use AddressPointer to set address offset!");
                return new byte[]{};
            }
            PublishMessage(MsgType.Warning, "ReadBytes: Will use AddressPointer, parameter address is ignored! Use ReadBytes(int addr16, ushort length) instead!");
            return ReadBytes(AddressPointer, length);
        }

        /// <summary>
        /// Read 16-bit words from FPGA, set <see cref="BigEndian"/> to read bytes in big or little endianness.
        /// Starting at <paramref name="addr16"/> memory location until <paramref name="length"/> bytes are read.
        /// Returns read <see cref="System.byte[]"/> when successful, or an empty <see cref="System.byte[]"/> in case of an error.
        /// </summary>
        public byte[] ReadBytes(int addr16, ushort length) {
            // AddressPointer ends one past the last word read, or at the failing word after an
            // error.
            AddressPointer = addr16;
            if (!CheckAddrLength(length)) return new byte[] { };

            byte[] bytes = new byte[length];
            int byteIdx = 0;
            // Each pass reads one word and fills two bytes, which is why length had to be even.
            while (byteIdx < length) {
                byte addrLsb = (byte)(AddressPointer & 0xff);
                byte addrMsb = (byte)((AddressPointer >> 8) & 0xff);
                // Request is 3 bytes: 'r' and the word address, high byte first when BigEndian.
                // Example, little-endian, address 0xFFF3: 72 F3 FF.
                byte[] cmdBuf = new[] {(byte)FPGACommands.Read, BigEndian ? addrMsb : addrLsb, BigEndian ? addrLsb : addrMsb};
                if (!Write(cmdBuf, 0, cmdBuf.Length)) {
                    return new byte[] { };
                }

                if (Verbose) PublishMessage(MsgType.Debug, $"ReadBytes: from:0x{AddressPointer:X}, payload:0x{cmdBuf.ByteArrayToHex()} (CMD:{(char)cmdBuf[0]})");

                // Expected answer is 6 bytes: the 3-byte echo, the data bytes at indices 3 and 4,
                // and the 'R' acknowledge at index 5.
                byte[] answer = new byte[cmdBuf.Length + 2 + 1];
                int answBytesRead = 0;
                // Waits until the whole answer is buffered, so the loop below normally finishes in
                // one Read call.
                if (!PollBytesToRead(answer.Length, PollTimeOut)) {
                    return new byte[] { };
                }
                do { // read response header + 2 bytes data
                    // Read returns the count of the current call, so the counts are summed; a
                    // failed call (int.MinValue) leaves the sum negative.
                    answBytesRead += Read(answer, answBytesRead, answer.Length - answBytesRead);
                    if (answBytesRead < 0) {
                        return new byte[] { };
                    }

                    // Cancelling the background worker abandons the whole read with an empty
                    // result, even after earlier words succeeded.
                    if (BackgrWorker.IsCancellationPending)
                        return new byte[] { };
                } while (answBytesRead < answer.Length);

                // Every request byte must come back unchanged; the flag is tested only after the
                // data is copied, and a failure then discards the whole result.
                bool retHeaderOk = true;
                for (int i = 0; i < cmdBuf.Length; i++) {
                    if (cmdBuf[i] != answer[i]) {
                        retHeaderOk = false;
                    }
                }

                // BigEndian takes the second data byte first. Example: answer data 12 34 is stored
                // as 34 12 with BigEndian, as 12 34 otherwise.
                if (BigEndian) {
                    bytes[byteIdx++] = answer[cmdBuf.Length + 1];
                    bytes[byteIdx++] = answer[cmdBuf.Length + 0];
                } else {
                    bytes[byteIdx++] = answer[cmdBuf.Length + 0];
                    bytes[byteIdx++] = answer[cmdBuf.Length + 1];
                }

                if (Verbose) PublishMessage(MsgType.Debug, $"ReadBytes: got:0x{(bytes[byteIdx - 1] << 8) | bytes[byteIdx - 2]:X} payload:0x{answer.ByteArrayToHex()} (ACK:{(char)answer[answer.Length - 1]})");

                if (answer[answer.Length - 1] != (byte)FPGACommands.ReadAck) {
                    retHeaderOk = false;
                }
                if (!retHeaderOk) { // sanity check
                    PublishMessage(MsgType.Error, "ReadBytes: read back failed, got: 0x" + answer.ByteArrayToHex() + " expected: 0x" + cmdBuf.ByteArrayToHex() + "<d1,d0>" + ((byte)FPGACommands.ReadAck).ToString("X"));
                    return new byte[] { };
                }
                // Next word address; the byte index already moved on by two.
                AddressPointer++;
            }


            return bytes;
        }

        /// <summary>
        /// reads a 16-bit word at address
        /// </summary>
        public int ReadWord(int addr16) {
            byte[] ret = ReadBytes(addr16, 2);
            // Assumes little-endian order; with BigEndian set, the two bytes of the value come out
            // swapped. A failed read returns -1, which no 16-bit word can be.
            if (ret.Length == 2) return ret[0] | (ret[1] << 8);
            PublishMessage(MsgType.Error, "ReadBytes: couldn't read 16-bit word at 0x" + addr16.ToString("X"));
            return -1;
        }

        /// <summary>
        /// Only addr 0 is accepted and the write starts at AddressPointer; any other addr fails
        /// before anything is sent.
        /// </summary>
        public override bool WriteBytes(byte addr, byte[] data) {
            if (addr != 0) {
                PublishMessage(MsgType.Error, "WriteBytes: Use AddressPointer to set address offset!");
                return false;
            }
            PublishMessage(MsgType.Warning, "WriteBytes: Will use AddressPointer, parameter address is ignored! Use WriteBytes(int addr16, byte[] data) instead!");
            return WriteBytes(AddressPointer, data);
        }

        /// <summary>
        /// Write to FPGA from address <see cref="AddressPointer"/> in big or little endianness depending on <see cref="BigEndian"/>.
        /// Starting at <paramref name="addr16"/> memory location until data is written.
        /// Returns <see cref="true"/> when successful, <see cref="false"/> otherwise.
        /// </summary>
        public bool WriteBytes(int addr16, byte[] data) {
            // As in ReadBytes, AddressPointer is overwritten and advanced once per word written.
            AddressPointer = addr16;
            if (!CheckAddrLength(data.Length)) return false;

            int dataIdx = 0;
            while (dataIdx < data.Length) {

                byte addrLsb = (byte)(AddressPointer & 0xff);
                byte addrMsb = (byte)((AddressPointer >> 8) & 0xff);
                // Even-indexed bytes are low bytes and odd-indexed bytes high bytes; the even
                // length checked above keeps the second index inside the array.
                byte datLsb = data[dataIdx++];
                byte datMsb = data[dataIdx++];

                // Request is 5 bytes: 'w', address, data, each pair high byte first when
                // BigEndian. Example, little-endian, word 0x1234 to 0xFFFF: 77 FF FF 34 12.
                byte[] cmdBuf = new[] {(byte)FPGACommands.Write, BigEndian ? addrMsb : addrLsb, BigEndian ? addrLsb : addrMsb, BigEndian ? datMsb : datLsb, BigEndian ? datLsb : datMsb };
                if (!Write(cmdBuf, 0, cmdBuf.Length)) {
                    return false;
                }

                // Expected answer: the 5 request bytes echoed and then 'W', 6 bytes in all.
                byte[] answer = new byte[cmdBuf.Length + 1];
                int answBytesRead = 0;
                if (Verbose) PublishMessage(MsgType.Debug, $"WriteBytes: 0x{datLsb | (datMsb << 8):X} to 0x{AddressPointer:X}, payload:0x{cmdBuf.ByteArrayToHex()} (CMD:{(char)cmdBuf[0]})");
                if (!PollBytesToRead(answer.Length, PollTimeOut)) {
                    return false;
                }
                while (answBytesRead < answer.Length) {

                    if (BackgrWorker.IsCancellationPending)
                        return false;

                    // A failed Read makes the sum negative; the loop condition still holds for a
                    // negative sum, so the next pass comes here and ends the write.
                    if (answBytesRead < 0) {
                        return false;
                    }
                    answBytesRead += Read(answer, answBytesRead, answer.Length - answBytesRead);
                }
                bool echoOk = true;
                if (Verbose) PublishMessage(MsgType.Debug, $"WriteBytes: echo:0x{answer.ByteArrayToHex()} (ACK:{(char)answer[answer.Length - 1]})");
                // The first mismatch, in the echo or in the acknowledge byte, is reported and
                // aborts the write at once, leaving AddressPointer on the failing word.
                for (int i = 0; i < answer.Length; i++) {
                    if (i < cmdBuf.Length) {
                        if (answer[i] != cmdBuf[i]) echoOk = false;
                    } else if (answer[i] != (byte)FPGACommands.WriteAck) echoOk = false;
                    if (!echoOk) { // sanity check
                        PublishMessage(MsgType.Error, "WriteBytes: read back failed, got: 0x" + answer.ByteArrayToHex() + " expected: 0x" + cmdBuf.ByteArrayToHex() + ((byte)FPGACommands.WriteAck).ToString("X"));
                        return false;
                    }
                }
                AddressPointer++;
            }
            return true;
        }

        /// <summary>
        /// writes a 16-bit word at address
        /// </summary>
        public bool WriteWord(int addr16, int dat16) {
            // Only the low 16 bits of dat16 are kept and passed low byte first; WriteBytes applies
            // BigEndian on the wire. Example: 0x1234 gives { 0x34, 0x12 }.
            byte lsb = (byte)(dat16 & 0xff);
            byte msb = (byte)((dat16 >> 8) & 0xff);
            if (WriteBytes(addr16, new byte[] { lsb, msb })) return true;
            PublishMessage(MsgType.Error, "WriteBytes: couldn't write 16-bit word to 0x" + addr16.ToString("X"));
            return false;
        }

        /// <summary>
        /// sets or clear bits at 16-bit word @ address (uses ReadWord and WriteWord)
        /// e.g. SetClrBit(0xffff,(int)Reg0.BKRSTN_BP,false) to clear BKRSTN_BP bit
        /// </summary>
        public bool SetClrBit(int addr16, int mask, bool set) {
            // Read-modify-write: when the read fails nothing is written.
            int val = ReadWord(addr16);
            if (val < 0) return false;
            // Example: val 0x0003 with mask 0x0002 and set false gives 0x0001; with set true it
            // stays 0x0003.
            if (set) val |= mask;
            else val &= ~mask;
            if (WriteWord(addr16, val)) return true;
            PublishMessage(MsgType.Error, "SetClrBit: couldn't write changed 16-bit word to 0x" + addr16.ToString("X"));
            return false;
        }


        /// <summary>
        /// Release 16-bit word reg @ address 0xffff and toggle reset
        /// </summary>
        public bool DebugReset(bool chkConnect) {
            // chkConnect true needs a completed connection (IsConnected); false needs only an open
            // port, which lets IdentifyDevice run before the connection is marked.
            if ((chkConnect && !IsConnected) || (!chkConnect && !IsOpen)) {
                PublishMessage(MsgType.Error, "DebugReset: Not connected to FPGA");
                return false;
            }
            // Stale bytes from earlier traffic would otherwise be taken as part of the first echo.
            DiscardInBuffer();
            DiscardOutBuffer();
            // Keeps every other REG0 bit and clears BKRSTN_BP. A failed ReadWord gives -1, and -1
            // & ~1 is -2, still negative, so the test below still sees the failure.
            int reg = ReadWord((int)Regs.REG0) & ~(int)Reg0.BKRSTN_BP;
            if (reg >= 0 && WriteWord((int)Regs.REG0, reg)) {
                // The cleared bit is held for 100 ms before it is set again, and a further 500 ms
                // passes before success is returned.
                Thread.Sleep(100);
                if (WriteWord((int)Regs.REG0, reg | (int)Reg0.BKRSTN_BP)) {
                    PublishMessage(MsgType.Verbose, "DebugReset successful!");
                    Thread.Sleep(500);
                    return true;
                }
            }
            PublishMessage(MsgType.Error, "DebugReset failed!");
            return false;
        }


        /// <summary>
        /// Release 16-bit word regf @ address 0xffff and toggle reset
        /// </summary>
        public bool DebugReset() {
            return DebugReset(true);
        }

        /// <summary>
        /// memSize is in bytes, the unit of the hex file addresses; a data record that fails the
        /// range check against 0 and memSize is skipped without a message.
        /// </summary>
        public bool LoadRomFromFile(string ihexFile, int memSize) {
            if (!DebugReset()) {
                PublishMessage(MsgType.Error, "LoadRomFromFile: DebugReset failed! ({0})", ihexFile);
                return false;
            }
            HexFile hexFile = new HexFile();
            hexFile.LoadFile(ihexFile);
            int upperAddress = 0;

            // IROMD_BP stays set through the whole upload and is cleared at the end, before the
            // final reset.
            if (!SetClrBit((int)Regs.REG0, (int)Reg0.IROMD_BP, true)) {
                PublishMessage(MsgType.Error, "LoadRomFromFile: Couldn't set {0} ({1})", Reg0.IROMD_BP, ihexFile);
                return false;
            }

            var total = hexFile.HexFileLines.Count;
            var yet = 1;
            var lastPercent = 0;
            PublishMessage(MsgType.Verbose, "LoadRomFromFile: Start FW upload... ({0})", ihexFile);
            foreach (var hexLine in hexFile.HexFileLines) {
                if (BackgrWorker.IsCancellationPending)
                    return false;
                int address = 0;
                byte[] data = null;
                switch (hexLine.RecordType) {
                    case HexFile.eRecordType.Data:
                        // Data addresses are byte addresses offset by the address of the last
                        // extended segment record, taken as it stands.
                        address = hexLine.Address + upperAddress;
                        data = hexLine.Data;
                        break;
                    case HexFile.eRecordType.ExtendedSegmentAddressRecord:
                        upperAddress = hexLine.Address;
                        PublishMessage(MsgType.Warning, "LoadRomFromFile: Found ExtendedSegmentAddressRecord, address offset of all following records will be  0x" + upperAddress.ToString("X"));
                        break;
                    case HexFile.eRecordType.EndOfFile:
                        break; // EOF indicator
                    default:
                        // Any other record type ends the upload with an exception instead of a
                        // false result.
                        throw new Exception($"record type '0X{(int)hexLine.RecordType:X2}' not supported");
                }

                // percent counts tenths of the line count. Example: with 50 lines, the 5th line
                // gives 1, reported as 10%; a message goes out only when the tenth changes.
                var percent = (yet*10)/total;
                if (lastPercent != percent) PublishMessage(MsgType.Verbose, "Wrote " + (percent * 10) + "% of total data to FPGA");
                lastPercent = percent;
                yet++;

                // EndOfFile and segment records leave data null, so nothing is written for them.
                if (data != null && data.Length != 0) {
                    if ((address % 2) != 0) throw new Exception("Odd address not allowed: " + address);
                    if ((address + data.Length).IsBetweenII(0, memSize)) {
                        // Example: byte address 0x0100 becomes word address 0x0080, and the
                        // record's bytes go out two per word; an odd data length makes WriteBytes
                        // fail.
                        address >>= 1; // byte to word address
                        if (!WriteBytes(address, data)) {
                            PublishMessage(MsgType.Error, "Couldn't write address 0x" + address.ToString("X"));
                            return false;
                        }
                    }
                }
            }

            // Only when IROMD_BP is cleared does the final reset run, and its result becomes the
            // upload's result.
            if (SetClrBit((int)Regs.REG0, (int)Reg0.IROMD_BP, false)) {
                return DebugReset();
            }
            PublishMessage(MsgType.Error, "Couldn't clear " + Reg0.IROMD_BP);
            return false;
        }
    }
}
