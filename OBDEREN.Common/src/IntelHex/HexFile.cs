using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace OBDEREN.Common.IntelHex
{
    /// <summary>
    /// An Intel HEX file as its records: ":" byte count, 16-bit address, record type, data,
    /// checksum. Address is the record's address field as written (no segment or linear offset).
    /// </summary>
    public class HexFile
    {
        public enum eRecordType : byte
        {
            Data = 0,
            EndOfFile = 1,
            ExtendedSegmentAddressRecord = 2,
            StartSegmentAddressRecord = 3,
            ExtendedLinearAddressRecord = 4,
            StartLinearAddressRecord = 5
        }

        public class HexFileLine
        {
            public eRecordType RecordType { get; }
            public int Address { get; }
            public byte[] Data { get; }

            public HexFileLine(eRecordType recordType, int address, byte[] data)
            {
                RecordType = recordType;
                Address = address;
                Data = data;
            }
        }

        public List<HexFileLine> HexFileLines { get; } = new List<HexFileLine>();

        /// <summary>
        /// Replaces HexFileLines with the records of the file. Blank lines are skipped, reading
        /// stops at the end-of-file record. A malformed line throws FormatException, a wrong
        /// checksum InvalidDataException, both naming the 1-based line number.
        /// </summary>
        public void LoadFile(string fileName)
        {
            HexFileLines.Clear();
            var lineNo = 0;
            foreach (var raw in File.ReadLines(fileName))
            {
                lineNo++;
                var line = raw.Trim();
                if (line.Length == 0) continue;
                if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
                    throw new FormatException($"{fileName} line {lineNo}: not an Intel HEX record");
                var bytes = new byte[(line.Length - 1) / 2];
                for (var i = 0; i < bytes.Length; i++)
                    if (!byte.TryParse(line.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                        throw new FormatException($"{fileName} line {lineNo}: not a hex digit pair at column {2 + 2 * i}");
                if (bytes[0] != bytes.Length - 5)
                    throw new FormatException($"{fileName} line {lineNo}: byte count {bytes[0]} does not match the record length");
                if (bytes[3] > (byte)eRecordType.StartLinearAddressRecord)
                    throw new FormatException($"{fileName} line {lineNo}: unknown record type {bytes[3]:X2}");
                byte sum = 0;
                foreach (var b in bytes) sum += b;
                if (sum != 0)
                    throw new InvalidDataException($"{fileName} line {lineNo}: wrong checksum {bytes[bytes.Length - 1]:X2}");
                var data = new byte[bytes[0]];
                Array.Copy(bytes, 4, data, 0, data.Length);
                var type = (eRecordType)bytes[3];
                HexFileLines.Add(new HexFileLine(type, bytes[1] << 8 | bytes[2], data));
                if (type == eRecordType.EndOfFile) break;
            }
        }
    }
}
