/*
 * Tests for three shared utilities: the line interpreter in MethodProcessing, its auto-complete
 * list, and the Intel HEX reader. The Target and Pub classes are the objects the interpreter is
 * pointed at. Objs wraps one object under a name, and Run sends script lines to it, collecting
 * info and error text in lists. Each test feeds script or file lines in and checks the calls made,
 * the strings reported and where a run stops. The HEX tests write temporary files with WriteHex
 * and check the parsed records or the line number named by the exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OBDEREN.Common.IntelHex;
using OBDEREN.Common.MethodParse;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;
using Xunit;

namespace Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Has a byte/enum/double overload and a string overload of Configure, so the tests can
        /// check overload choice, default arguments and named arguments. Calls records each call as
        /// "addr/mode/scale".
        /// </summary>
        public class Target
        {
            public enum Mode { Off, Spi, I2C }
            public readonly List<string> Calls = new List<string>();
            public int Gain { get; set; }
            /// <summary>
            /// Returns the mode name, so a call to this overload yields a result string that the
            /// interpreter reports as info.
            /// </summary>
            public string Configure(byte addr, Mode mode = Mode.Off, double scale = 1.0)
            {
                Calls.Add($"{addr}/{mode}/{scale}");
                return mode.ToString();
            }
            public void Configure(string text) => Calls.Add("text " + text);
            public void Fail() => throw new InvalidOperationException("boom");
        }

        /// <summary>
        /// Pub derives from MessagePublisher, so excluding MessagePublisher in auto-complete must
        /// leave only Pub's own Go and Level.
        /// </summary>
        public class Pub : MessagePublisher
        {
            public void Go() { }
            public int Level { get; set; }
        }

        /// <summary>
        /// Builds a one-entry name-to-object table. Passing null for both delegates means the
        /// interpreter calls the object directly, without an invoke step.
        /// </summary>
        private static List<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>> Objs(
            string name, object o, InvokeRequiredDelegate req = null, InvokeDelegate inv = null) =>
            new List<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>>
            {
                new KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>(
                    name, new ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>(o, req, inv))
            };

        /// <summary>
        /// Registers the target under the name "t", sends info and error text to the given lists,
        /// and passes a cancel callback that always returns false, so every line is tried until one
        /// fails.
        /// </summary>
        private static bool Run(object target, List<string> info, List<string> error, params string[] lines) =>
            MethodProcessing.ExecuteLines(lines, Objs("t", target), info.Add, error.Add, () => false);

        [Fact]
        public void MethodCallsWithNamedArgumentsEnumsAndOverloads()
        {
            var t = new Target();
            var info = new List<string>();
            var error = new List<string>();
            // Object and method names match regardless of case, 0x10 is read as 16, enum names
            // match regardless of case, and named arguments may come in any order. A "//" comment,
            // whether on its own line or trailing, and a final semicolon are ignored. The quoted
            // string keeps its ';' and its escaped quote.
            Assert.True(Run(t, info, error,
                "// a comment", "", "T.CONFIGURE(0x10, scale: 2.5, mode: spi); // trailing",
                "t.configure(3)", "t.Configure(\"a;b\\\"c\");", "t.Configure(mode: I2c, addr: 255);"));
            Assert.Empty(error);
            // "t.configure(3)" picks the byte overload and fills the defaults Off and 1.0. Naming
            // only mode and addr leaves scale at 1.
            Assert.Equal(new[] { "16/Spi/2.5", "3/Off/1", "text a;b\"c", "255/I2C/1" }, t.Calls);
            // An info line is the typed call, without the trailing comment or semicolon, followed
            // by " = " and the result.
            Assert.Equal("T.CONFIGURE(0x10, scale: 2.5, mode: spi) = Spi", info[0]);
            Assert.Equal(3, info.Count); // the void overload reports nothing
        }

        [Fact]
        public void PropertySetAndRead()
        {
            var t = new Target();
            var info = new List<string>();
            var error = new List<string>();
            // A negative hex literal is accepted: -0x20 gives -32. Assigning a property reports
            // nothing; reading it reports "name = value".
            Assert.True(Run(t, info, error, "t.gain = -0x20;", "t.Gain;"));
            Assert.Equal(-32, t.Gain);
            Assert.Equal(new[] { "t.Gain = -32" }, info);
        }

        /// <summary>
        /// Each bad line sits between two good assignments. This shows that the first line ran, the
        /// bad one failed, and the third never ran.
        /// </summary>
        [Theory]
        [InlineData("t.Nope();", "unknown method")]
        [InlineData("x.Gain;", "unknown object")]
        [InlineData("t.Size;", "unknown property")]
        [InlineData("t.Configure(1, colour: 2);", "unknown argument")]
        [InlineData("t.Configure(256);", "no overload")]
        [InlineData("t.Configure(1.5);", "no overload")]
        [InlineData("t.Gain = true;", "no Int32")]
        [InlineData("t Gain", "cannot parse")]
        [InlineData("t.Configure(\"open);", "unterminated")]
        [InlineData("t.Fail();", "boom")]
        public void ErrorNamesTheLineAndStopsTheRun(string bad, string reason)
        {
            var t = new Target();
            var info = new List<string>();
            var error = new List<string>();
            // ExecuteLines returns false after the first failing line. Gain stays at 1 because
            // "t.Gain = 2;" is never reached.
            Assert.False(Run(t, info, error, "t.Gain = 1;", bad, "t.Gain = 2;"));
            Assert.Equal(1, t.Gain);
            var e = Assert.Single(error);
            Assert.StartsWith("Line 2 '" + bad + "'", e);
            Assert.Contains(reason, e);
        }

        [Fact]
        public void InvokeRequiredGoesThroughInvokeAndCancelStopsBetweenLines()
        {
            var t = new Target();
            var invoked = 0;
            var info = new List<string>();
            // The invoke-required callback always answers true, so both the assignment and the
            // read go through the invoke delegate, giving 2 calls. Only the read produces info.
            // Null is accepted for the error sink.
            Assert.True(MethodProcessing.ExecuteLines(new[] { "gui.Gain = 4", "gui.Gain" },
                Objs("gui", t, () => true, d => { invoked++; return d.DynamicInvoke(); }), info.Add, null, () => false));
            Assert.Equal(2, invoked);
            Assert.Equal("gui.Gain = 4", info.Single());

            var lines = 0;
            // The cancel callback returns false on its first call (0 > 0) and true after that. The
            // first line sets 5, the second never runs, and the run returns false. Null info and
            // error sinks are accepted here too.
            Assert.False(MethodProcessing.ExecuteLines(new[] { "gui.Gain = 5", "gui.Gain = 6" }, Objs("gui", t), null, null, () => lines++ > 0));
            Assert.Equal(5, t.Gain);
        }

        [Fact]
        public void AutoCompleteLeavesExcludedTypesAndTheirBasesOut()
        {
            // Excluding MessagePublisher drops its members and those of its bases, including
            // object's ToString, so only Pub's own members remain.
            var list = MethodProcessing.GetAutoCompleteStrings(Objs("p", new Pub()), new[] { typeof(MessagePublisher) }).ToList();
            Assert.Equal(new[] { "p.Go", "p.Level" }, list.OrderBy(s => s));
            // With nothing excluded, inherited object members such as ToString are listed.
            // Property accessor methods are left out, and the two Configure overloads appear as
            // one entry.
            var all = MethodProcessing.GetAutoCompleteStrings(Objs("t", new Target()), new Type[0]).ToList();
            Assert.Contains("t.Configure", all);
            Assert.Contains("t.ToString", all);
            Assert.DoesNotContain("t.get_Gain", all);
            Assert.Single(all, "t.Configure");
        }

        /// <summary>
        /// Writes the lines to a new temporary file and returns its path for LoadFile.
        /// </summary>
        private static string WriteHex(params string[] lines)
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void HexFileReadsRecords()
        {
            var hex = new HexFile();
            // Each record is ":", byte count, 16-bit address, record type, data and checksum. In
            // ":0401000001020304F1", 4 data bytes go to 0x0100 with type 00. The bytes
            // 04+01+00+00+01+02+03+04 sum to 0x0F, and the checksum 0xF1 is its two's complement.
            // The empty line and the truncated line after the EOF record give no record and no
            // exception.
            hex.LoadFile(WriteHex(":020000021000EC", ":0401000001020304F1", "", ":00000001FF", ":0000000"));
            Assert.Equal(new[] { HexFile.eRecordType.ExtendedSegmentAddressRecord, HexFile.eRecordType.Data, HexFile.eRecordType.EndOfFile },
                hex.HexFileLines.Select(l => l.RecordType).ToArray());
            // The extended segment address record (type 02) keeps its two payload bytes as Data.
            Assert.Equal(new byte[] { 0x10, 0x00 }, hex.HexFileLines[0].Data);
            Assert.Equal(0x0100, hex.HexFileLines[1].Address);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, hex.HexFileLines[1].Data);
        }

        [Fact]
        public void HexFileWrongChecksumOrMalformedLineThrowsWithLineNumber()
        {
            var hex = new HexFile();
            var e = Assert.Throws<InvalidDataException>(() => hex.LoadFile(WriteHex(":0401000001020304F1", ":0401000001020304F2")));
            Assert.Contains("line 2", e.Message);
            Assert.Contains("line 1", Assert.Throws<FormatException>(() => hex.LoadFile(WriteHex(":0501000001020304F1"))).Message);
            Assert.Contains("line 3", Assert.Throws<FormatException>(() => hex.LoadFile(WriteHex(":0401000001020304F1", "", "0401"))).Message);
        }
    }
}
