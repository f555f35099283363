/*
 * Tests the save codec on hand-built protocol-2 pickles of a dict. Pickle writes name and value
 * pairs, ParseVariables reads them back as typed variables, and Listed flattens the result into a
 * "name=value" string for comparison. The edit tests change parsed Value properties, pass the
 * variables to SerializeSave (keyed by ValuePosition) or to WriteVariables, and parse the output
 * again. Log is a shared static, so the test that writes into the bytes first clones it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenPySaveEditor.Codec;
using RenPySaveEditor.Filters;
using RenPySaveEditor.RenPy;
using Xunit;

namespace RenPySaveEditor.Tests
{
    public class SaveDataCodecTests
    {
        /// <summary>
        /// Builds a protocol-2 pickle of a dict, as a save's log holds it: names and text values
        /// as strings of the given opcode, each followed by a q memo, integers as K, M or J, and
        /// booleans as 0x88 or 0x89.
        /// </summary>
        private static byte[] Pickle(char stringOpCode, params object[] namesAndValues)
        {
            // The header is PROTO 2, EMPTY_DICT, BINPUT into memo 0, and MARK; the closing 'u'
            // (SETITEMS) then adds every pair to that dict, and '.' stops.
            var bytes = new List<byte> { 0x80, 0x02, (byte)'}', (byte)'q', 0, (byte)'(' };
            // Memo 0 holds the dict, so string memos count from 1, each in one byte.
            byte memo = 1;
            foreach (var item in namesAndValues)
            {
                if (item is string text)
                {
                    var textBytes = Encoding.UTF8.GetBytes(text);
                    bytes.Add((byte)stringOpCode);
                    // 'X' takes a four-byte length from BitConverter; any other opcode, such as
                    // 'U', gets a single length byte.
                    bytes.AddRange(stringOpCode == 'X' ? BitConverter.GetBytes(textBytes.Length) : new[] { (byte)textBytes.Length });
                    bytes.AddRange(textBytes);
                    bytes.Add((byte)'q');
                    bytes.Add(memo++);
                }
                else if (item is bool flag)
                {
                    bytes.Add(flag ? (byte)0x88 : (byte)0x89);
                }
                else
                {
                    // Anything that is neither a string nor a bool must be a boxed int, or the
                    // cast throws.
                    var number = (int)item;
                    var numberBytes = BitConverter.GetBytes(number);
                    // Picks the smallest opcode: 7 gets K with one byte, 1000 and 65535 get M with
                    // two, 100000 gets J with four, taking the first width bytes of BitConverter's
                    // output.
                    var width = number < 256 ? 1 : number < 65536 ? 2 : 4;
                    bytes.Add(width == 1 ? (byte)'K' : width == 2 ? (byte)'M' : (byte)'J');
                    bytes.AddRange(numberBytes.Take(width));
                }
            }
            bytes.Add((byte)'u');
            bytes.Add((byte)'.');
            return bytes.ToArray();
        }

        private static string Listed(IEnumerable<Variable> variables)
        {
            // Value is declared on each subclass with its own type, so dynamic reads it; a bool
            // prints as True or False.
            return string.Join(", ", variables.Select(v => v.Name + "=" + ((dynamic)v).Value));
        }

        /// <summary>
        /// Covers each integer width, both booleans and a text.
        /// </summary>
        private static readonly byte[] Log = Pickle('X',
            "store.points", 7, "store.gold", 1000, "store.score", 100000,
            "store.seen", true, "store.lost", false, "store.hero", "Sam");

        [Fact]
        public void ParseVariablesListsNamesAndValues()
        {
            // Names come back in pickle order, without the "store." prefix.
            var variables = SaveDataCodec.ParseVariables(Log);

            Assert.Equal("points=7, gold=1000, score=100000, seen=True, lost=False, hero=Sam", Listed(variables));
            Assert.Equal("Integer Integer Integer Boolean Boolean String", string.Join(" ", variables.Select(v => v.Type)));
        }

        [Fact]
        public void ParseVariablesReadsNoDataByteAsAnOpcode()
        {
            // 88 is 'X', the last byte of "OK" is 'K', and 75 after a name ending in 'r' is 'K'.
            // A 300-byte text has 44 in its low length byte.
            var note = new string('n', 300);
            // The test fails if any of these data bytes is read as an opcode.
            var log = Pickle('X', "store.level", 88, "store.after", 5, "store.money", 40000,
                "store.gold", 65535, "store.answer", "OK", "store.note", note, "store.last", 1);
            // 'U' gives each text a one-byte length, the shape of a Python 2 save.
            var python2Log = Pickle('U', "store.chapter", 75, "store.mood", "happy");

            Assert.Equal("level=88, after=5, money=40000, gold=65535, answer=OK, note=" + note + ", last=1",
                Listed(SaveDataCodec.ParseVariables(log)));
            Assert.Equal("chapter=75, mood=happy", Listed(SaveDataCodec.ParseVariables(python2Log)));
        }

        [Fact]
        public void ParseVariablesDropsNonAsciiNames()
        {
            // The non-ASCII name is skipped, and the pair after it still parses.
            var variables = SaveDataCodec.ParseVariables(Pickle('X', "store.café", 5, "store.points", 7));

            Assert.Equal("points=7", Listed(variables));
        }

        [Fact]
        public void SerializeSaveWritesEditsAndKeepsTheRest()
        {
            var variables = SaveDataCodec.ParseVariables(Log);
            ((IntegerVariable)variables[0]).Value = 300;
            ((BooleanVariable)variables[3]).Value = false;
            ((StringVariable)variables[5]).Value = "Chloé";
            // SortedDictionary keeps the edits in ascending ValuePosition order.
            var edits = new SortedDictionary<int, Variable>(new[] { variables[0], variables[3], variables[5] }
                .ToDictionary(v => v.ValuePosition));

            // 300 is past K's range and "Chloé" is six UTF-8 bytes against Sam's three, so operand
            // sizes change; the untouched values must still read back.
            var saved = SaveDataCodec.SerializeSave(Log, edits);

            Assert.Equal("points=300, gold=1000, score=100000, seen=False, lost=False, hero=Chloé",
                Listed(SaveDataCodec.ParseVariables(saved)));

            // A Python 2 text value has a one-byte length field after U.
            var python2Log = Pickle('U', "store.mood", "happy", "store.day", 3);
            var mood = (StringVariable)SaveDataCodec.ParseVariables(python2Log)[0];
            mood.Value = "sad";
            var python2Saved = SaveDataCodec.SerializeSave(python2Log,
                new SortedDictionary<int, Variable> { { mood.ValuePosition, mood } });
            Assert.Equal("mood=sad, day=3", Listed(SaveDataCodec.ParseVariables(python2Saved)));

            // 200 characters of two UTF-8 bytes each don't fit U's one-byte length.
            mood.Value = new string('é', 200);
            // Starts again from python2Log, because mood's position was read from that pickle.
            python2Saved = SaveDataCodec.SerializeSave(python2Log,
                new SortedDictionary<int, Variable> { { mood.ValuePosition, mood } });
            // The 400-byte text must come back whole, and day must stay 3.
            Assert.Equal("mood=" + mood.Value + ", day=3", Listed(SaveDataCodec.ParseVariables(python2Saved)));
        }

        [Fact]
        public void WriteVariablesWritesInPlace()
        {
            // The clone keeps the shared Log unchanged if WriteVariables writes into the array it
            // is given.
            var bytes = (byte[])Log.Clone();
            var variables = SaveDataCodec.ParseVariables(bytes);
            ((IntegerVariable)variables[1]).Value = 2000;
            ((BooleanVariable)variables[4]).Value = true;

            var written = SaveDataCodec.WriteVariables(bytes, variables);

            // 2000 fits M's two bytes like 1000, and true replaces false in a single opcode byte,
            // so the length can stay the same.
            Assert.Equal(Log.Length, written.Length);
            Assert.Equal("points=7, gold=2000, score=100000, seen=True, lost=True, hero=Sam",
                Listed(SaveDataCodec.ParseVariables(written)));
        }

        [Fact]
        public void ReservedNamesMatchParsedNames()
        {
            // Reserved words are matched against names with "store." dropped; only _confirm_quit
            // matches.
            var variables = SaveDataCodec.ParseVariables(Pickle('X', "store._confirm_quit", true, "store.points", 7));

            Assert.Equal(new[] { "_confirm_quit" },
                variables.Where(v => ReservedNames.ReservedWords.Contains(v.Name)).Select(v => v.Name));
        }
    }
}
