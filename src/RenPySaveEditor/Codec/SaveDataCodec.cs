/*
 * Finds name and value pairs in save data bytes and writes edited values back. ParseVariables
 * walks the bytes opcode by opcode: a string opcode becomes either a pending name or that name's
 * first value, and the integer and boolean opcodes after a name become entries that record the
 * offset and width of their value. WriteVariables patches integer and boolean values in place at
 * those offsets. SerializeSave copies the bytes into a new array and replaces values at keyed
 * offsets, which can change the data's length. The _lengthFieldWidth table gives the width of the
 * length field after U, V and X, for both reading and writing.
 */
namespace RenPySaveEditor.Codec
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Text;
    using RenPySaveEditor.RenPy;

    /// <summary>
    /// Keeps no instance state; all the work is done by the static methods.
    /// </summary>
    class SaveDataCodec
    {
        internal SaveDataCodec(byte[] content)
        {
        }

        /// <summary>
        /// Converts an integer into four bytes.
        /// </summary>
        /// <param name="number">The number to convert.</param>
        /// <returns>The bytes that contain the number.</returns>
        private static byte[] GetBytesForInt32(int number)
        {
            // The bytes come out low byte first whatever the host byte order, so 300 (0x12C) gives
            // 2C 01 00 00; SerializeSave writes the first one or four of these bytes as a string
            // length.
            var bytes = new byte[4];

            bytes[0] = (byte)number;
            bytes[1] = (byte)(number >>  8);
            bytes[2] = (byte)(number >> 16);
            bytes[3] = (byte)(number >> 24);

            return bytes;
        }
        /// <summary>
        /// Returns one entry per value found, in file order; names are held while scanning but are
        /// never added to the list on their own. Every branch moves i forward by at least one byte,
        /// so the loop ends.
        /// </summary>
        internal static ObservableCollection<Variable> ParseVariables(byte[] bytes)
        {
            var list = new ObservableCollection<Variable>();
            // The name waiting for a value. Its ValueSize counts the values already attached to
            // it, which is also how repeated values get numbered names.
            Variable currentVariable = null;

            for (int i = 0; i < bytes.Length; )
            {
                switch(bytes[i])
                {
                    // String opcodes: the text becomes the value of a pending name that has no
                    // value yet, or else it is read as a new name further down.
                    case 0x55: // U
                    case 0x56: // V
                    case 0x58: // X
                       
                                // X has a four-byte length, U and V a one-byte length. A length
                                // past the end is cut to the data size, which the checks reject.
                                var stringLength = _lengthFieldWidth[(char)bytes[i]] == 4 && i + 5 <= bytes.Length
                                    ? (int)Math.Min(BitConverter.ToUInt32(bytes, i + 1), (uint)bytes.Length)
                                    : bytes[i + 1];
                                // Only a name's first value may be a string; when no name is
                                // pending, or the pending name already has a value, that name is
                                // dropped and this string is read as a new name.
                                if (currentVariable != null && currentVariable.ValueSize == 0)
                                {
                                    // Check if we are inside bounderies.
                                    if (i + _lengthFieldWidth[(char)bytes[i]] + stringLength <= bytes.Length)
                                    {
                                        var newVariable = new StringVariable(currentVariable.Position, currentVariable.OpCode);
                                        // ValueSize is 0 here, so the plain name is used and the
                                        // pending name is then marked as having one value.
                                        newVariable.Name = currentVariable.Name + (currentVariable.ValueSize++ > 0 ? " > " + currentVariable.ValueSize : "");
                                        newVariable.NameSize = currentVariable.NameSize;
                                        newVariable.ValueOpCode = (char)bytes[i];
                                        // ValuePosition points at the length field, not the text:
                                        // for U 03 followed by three text bytes at offset 20,
                                        // ValuePosition is 21, ValueSize is 3, and the text starts
                                        // at 22.
                                        newVariable.ValuePosition = i + 1;
                                        newVariable.ValueSize = stringLength;
                                        var valueBytes = new byte[stringLength];
                                        // A value whose text would reach the last byte of the data
                                        // is not taken: the pending name is dropped, i moves on
                                        // one byte, and the break also skips the new-name step
                                        // below.
                                        if (newVariable.ValuePosition + _lengthFieldWidth[(char)bytes[i]] >= bytes.Length
                                            || newVariable.ValuePosition + _lengthFieldWidth[(char)bytes[i]] + stringLength >= bytes.Length)
                                        {
                                            i = i + 1;
                                            currentVariable = null;
                                            break;
                                        }
                                        Array.Copy(bytes, newVariable.ValuePosition + _lengthFieldWidth[(char)bytes[i]], valueBytes, 0, stringLength);
                                        var stringValue = Encoding.UTF8.GetString(valueBytes).Trim();
                                        // A value containing store, or for which
                                        // ContainsUnicodeCharacter is true, is not kept; i stays
                                        // on the opcode, so the new-name step below rereads the
                                        // same string as a name.
                                        if (stringValue.Contains("store")
                                            || stringValue.ContainsUnicodeCharacter())
                                        {
                                            currentVariable = null;
                                        }
                                        else
                                        {
                                            newVariable.SetValue(stringValue);
                                            list.Add(newVariable);
                                            // Moves past the opcode, the length field and the
                                            // text, so for U with three text bytes i moves on by
                                            // 5; the pending name stays set and the new-name step
                                            // is skipped.
                                            i = i + stringLength + _lengthFieldWidth[(char)bytes[i]] + 1;
                                        }
                                    }
                                    else
                                    {
                                        // The text would run past the end, so i moves on only by
                                        // the length-field width and the pending name keeps
                                        // waiting for a value.
                                        i = i + _lengthFieldWidth[(char)bytes[i]];
                                    }
                                } else
                                {
                                    currentVariable = null;
                                }
                        
                        // A string not taken as a value starts a new name; Position and OpCode
                        // keep the opcode's offset and letter for the entries made from it.
                        if (currentVariable == null)
                        {
                            currentVariable = new Variable(i, (char)bytes[i]);
                            // i is still where stringLength was read.
                            currentVariable.NameSize = stringLength;

                            // A name that runs past the end is dropped and the scan moves on one
                            // byte.
                            if(currentVariable.NameSize + i + _lengthFieldWidth[(char)bytes[i]] > bytes.Length)
                            {
                                currentVariable = null;
                                i = i + 1;
                                break;
                            }
                            var nameBytes = new byte[currentVariable.NameSize];
                            // The name's text must also end before the last byte of the data, or
                            // the name is dropped the same way.
                            if (currentVariable.Position + _lengthFieldWidth[(char)bytes[i]] + 1 >= bytes.Length
                                || currentVariable.Position + _lengthFieldWidth[(char)bytes[i]] + 1 + currentVariable.NameSize >= bytes.Length)
                            {
                                i = i + 1;
                                currentVariable = null;
                                break;
                            }
                            Array.Copy(bytes, currentVariable.Position + _lengthFieldWidth[(char)bytes[i]] + 1, nameBytes, 0, currentVariable.NameSize);
                            currentVariable.Name = Encoding.UTF8.GetString(nameBytes).Trim();
                            // i steps past the opcode, the length field and the name.
                            i = i + currentVariable.NameSize + _lengthFieldWidth[(char)bytes[i]] + 1;
                            // Empty names, the name 0 and names with non-ASCII characters are
                            // dropped, so the values that follow are ignored until a new name
                            // appears.
                            if (currentVariable.Name == string.Empty
                                || currentVariable.Name == "0"
                                || currentVariable.Name.ContainsNonAsciiCharacter())
                            {
                                currentVariable = null;
                            }
                            else
                            {
                                // Every occurrence of store. is removed: for U 0B followed by
                                // store.money at offset 10, the text spans offsets 12 to 22, i
                                // moves on to 23, and the name becomes money.
                                currentVariable.Name = currentVariable.Name.Replace("store.", "");
                            }
                        }
                        break;
                    // A one-byte unsigned value right after the opcode. K keeps the pending name,
                    // so further values attach to it with numbered names: the first gets the plain
                    // name, the second name > 2, the third name > 3.
                    case 0x4b: // K
                        if (currentVariable != null && i + 2 <= bytes.Length)
                        {
                            var newVariable = new IntegerVariable(currentVariable.Position, currentVariable.OpCode);
                            newVariable.Name = currentVariable.Name + (currentVariable.ValueSize++>0?" > " + currentVariable.ValueSize: "");
                            newVariable.NameSize = currentVariable.NameSize;
                            newVariable.ValueOpCode = (char)bytes[i];
                            newVariable.Value = bytes[i + 1];
                            newVariable.ValuePosition = i + 1;
                            newVariable.ValueSize = 1;
                            list.Add(newVariable);
                        }
                        i = i + 2;
                        break;

                    // A two-byte value; unlike K, it ends the pending name, as J and the boolean
                    // opcodes also do.
                    case 0x4d: // M
                        if (currentVariable != null && i + 3 <= bytes.Length)
                        {
                            var newVariable = new IntegerVariable(currentVariable.Position, currentVariable.OpCode);
                            newVariable.Name = currentVariable.Name + (currentVariable.ValueSize++ > 0 ? " > " + currentVariable.ValueSize : "");
                            newVariable.NameSize = currentVariable.NameSize;
                            newVariable.ValueOpCode = (char)bytes[i];
                            
                            // The value is unsigned 16-bit in host order, so bytes 10 27 give
                            // 10000 and bytes FF FF give 65535.
                            newVariable.Value = BitConverter.ToUInt16(bytes, i + 1);
                            newVariable.ValuePosition = i + 1;
                            newVariable.ValueSize = 2;
                            list.Add(newVariable);
                        }
                        currentVariable = null;
                        i = i + 3;
                        break;

                    // A four-byte signed value in host byte order; on a little-endian host, bytes
                    // 10 27 00 00 give 10000.
                    case 0x4a: // J
                        if (currentVariable != null && i + 5 <= bytes.Length)
                        {
                            var newVariable = new IntegerVariable(currentVariable.Position, currentVariable.OpCode);
                            newVariable.Name = currentVariable.Name + (currentVariable.ValueSize++ > 0 ? " > " + currentVariable.ValueSize : "");
                            newVariable.NameSize = currentVariable.NameSize;
                            newVariable.ValueOpCode = (char)bytes[i];

                            newVariable.Value = BitConverter.ToInt32(bytes, i + 1);
                            newVariable.ValuePosition = i + 1;
                            newVariable.ValueSize = 4;

                            list.Add(newVariable);
                        }
                        currentVariable = null;
                        i = i + 5;
                        break;

                    // The opcode is itself the value, so ValuePosition is the opcode's own offset
                    // and the entry covers that one byte.
                    case 0x89: // boolean false, enum
                        if (currentVariable != null)
                        {
                            var newVariable = new BooleanVariable(currentVariable.Position, currentVariable.OpCode);
                            newVariable.Name = currentVariable.Name + (currentVariable.ValueSize++ > 0 ? " > " + currentVariable.ValueSize : "");
                            newVariable.NameSize = currentVariable.NameSize;
                            newVariable.ValueOpCode = (char)bytes[i];
                            newVariable.Value = false;
                            newVariable.ValuePosition = i;
                            newVariable.ValueSize = 1;
                            list.Add(newVariable);
                        }
                        currentVariable = null;
                        i = i + 1;
                        break;

                    case 0x88: // boolean true
                        if (currentVariable != null)
                        {
                            var newVariable = new BooleanVariable(currentVariable.Position, currentVariable.OpCode);
                            newVariable.Name = currentVariable.Name + (currentVariable.ValueSize++ > 0 ? " > " + currentVariable.ValueSize : "");
                            newVariable.NameSize = currentVariable.NameSize;
                            newVariable.ValueOpCode = (char)bytes[i];
                            newVariable.Value = true;
                            newVariable.ValuePosition = i;
                            newVariable.ValueSize = 1;
                            list.Add(newVariable);
                        }
                        currentVariable = null;
                        i = i + 1;
                        break;

                    // q is skipped together with one argument byte and r with four; t and every
                    // other byte not handled above are stepped over one at a time.
                    case 0x71: // q, List
                            i = i + 2;
                        break;
                    case 0x72: // r, a memo put with a four-byte argument
                            i = i + 5;
                        break;
                    case 0x74 :
                        // don't know what t is, we are not ready for lists  data yet and its easy to skip over, a d u x p P are all represented by the data changing
                    default:
                        i = i + 1;
                        break;

                }
            }

            return list;
        }

        /// <summary>
        /// Takes the original loaded file and modifies it with the current list
        /// </summary>
        /// <param name="fileBytes"></param>
        /// <param name="variableList"></param>
        /// <returns>The modified log bytes</returns>
        internal static byte[] WriteVariables(byte[] fileBytes, ObservableCollection<Variable> variableList)
        {
            // Patches fileBytes in place and returns the same array, so its length never changes.
            // Only IntegerVariable and BooleanVariable entries are written; other entries leave
            // their bytes as they are.
            foreach (var value in variableList)
            {
                if (value is IntegerVariable)
                {
                    var intValue = value as IntegerVariable;
                    // ValueSize picks how many bytes at ValuePosition are overwritten, and a size
                    // other than 1, 2 or 4 writes nothing. Numbers too big are cut to fit: with
                    // size 1, 300 is written as 0x2C.
                    switch (intValue.ValueSize)
                    {
                        case 1:
                            fileBytes[intValue.ValuePosition] = (byte)intValue.Value;
                        break;
                        case 2:
                            // The Int16 cast keeps the low 16 bits, so 65535 becomes -1 and is
                            // written as FF FF, which ParseVariables reads back as 65535.
                            byte[] int16Bytes = BitConverter.GetBytes((Int16)intValue.Value);
                            if (BitConverter.IsLittleEndian == false)
                            {   
                                // Array needs reversal...
                                Array.Reverse(int16Bytes);
                            }
                            fileBytes[intValue.ValuePosition] = int16Bytes[0];
                            fileBytes[intValue.ValuePosition + 1] = int16Bytes[1];
                        break;
                        case 4:
                            byte[] int32Bytes = BitConverter.GetBytes(intValue.Value);
                            if (BitConverter.IsLittleEndian == false)
                            {
                                // Array needs reversal...
                                Array.Reverse(int32Bytes);
                            }
                            fileBytes[intValue.ValuePosition] = int32Bytes[0];
                            fileBytes[intValue.ValuePosition + 1] = int32Bytes[1];
                            fileBytes[intValue.ValuePosition + 2] = int32Bytes[2];
                            fileBytes[intValue.ValuePosition + 3] = int32Bytes[3];
                        break;
                    }
                }

                else if (value is BooleanVariable)
                {
                    var boolValue = value as BooleanVariable;
                    // Overwrites the boolean opcode itself, since ParseVariables set ValuePosition
                    // to the opcode's offset.
                    fileBytes[boolValue.ValuePosition] = boolValue.Value?(byte)0x88:(byte)0x89;
                }
                
            }
            return fileBytes;
        }

        /// <summary>
        /// Creates new log bytes from the original file, but only contains the variables we know about.
        /// </summary>
        /// <param name="fileBytes">The original bytes</param>
        /// <param name="variableList">The original variables</param>
        /// <returns>The new log data</returns>
        internal static byte[] SerializeSave(byte[] fileBytes, SortedDictionary<int, Variable> variableList)
        {
            byte[] savedBytes;
            // The old length is only the starting capacity; replaced values can make the result
            // longer or shorter.
            using (var mStream = new MemoryStream(fileBytes.Length))
            {
                // variableCount indexes the next entry in ascending key order and moves on only
                // when i reaches that key minus one, where the replacement starts. Once every
                // entry is used, the position is -1, which i never equals.
                int variableCount = 0;
                for (int i = 0; i < fileBytes.Length; i += 1)
                {
                    int currentVariablePosition = variableCount < variableList.Count ? variableList.ElementAt(variableCount).Key - 1 : -1;
                    if (i == currentVariablePosition)
                    {
                        var currentVariableItem = variableList.ElementAt(variableCount).Value;
                        // Write a integer
                        if (currentVariableItem is IntegerVariable)
                        {
                            var value = currentVariableItem as IntegerVariable;

                            // Should always be 4 bytes
                            mStream.WriteByte(0x4a); // J

                            // An integer is always written as J and four bytes, whatever its old
                            // width; i skips the old value so the loop's own increment lands after
                            // it. For a K value with its opcode at i = 10 and ValueSize 1, i
                            // becomes 11 and then 12, so two old bytes give way to five new ones.
                            switch (value.ValueSize)
                            {
                                case 1:
                                    i += 1;
                                    break;
                                case 2:
                                    i += 2;
                                    break;
                                case 4:
                                    i += 4;
                                    break;
                            }

                            byte[] bytes = BitConverter.GetBytes(value.Value);
                            if (BitConverter.IsLittleEndian == false)
                            {
                                // Array needs reversal...
                                Array.Reverse(bytes);
                            }
                            mStream.WriteByte(bytes[0]);
                            mStream.WriteByte(bytes[1]);
                            mStream.WriteByte(bytes[2]);
                            mStream.WriteByte(bytes[3]);

                            variableCount += 1;
                            continue;
                        }
                        else if (currentVariableItem is BooleanVariable)
                        {
                            var value = currentVariableItem as BooleanVariable;
                            // The byte at i is copied, and the new boolean byte takes the place of
                            // the one after it, so here the key is the boolean opcode's own
                            // offset; i += 1 and the loop increment then step past the old opcode.
                            mStream.WriteByte(fileBytes[i]);
                            mStream.WriteByte(value.Value ? (byte)0x88 : (byte)0x89);
                            i += 1;
                            variableCount += 1;
                            continue;
                        }
                        else if (currentVariableItem is StringVariable)
                        {
                            var value = currentVariableItem as StringVariable;
                            // The new text's UTF-8 byte count can differ from the old ValueSize,
                            // so the data grows or shrinks by the difference, plus three when a U
                            // or V value becomes X.
                            byte[] bytes = Encoding.UTF8.GetBytes(value.Value);
                            // A text of over 255 bytes can't have U's one-byte length, so it is
                            // written as X.
                            var opCode = bytes.Length > 255 ? 'X' : value.ValueOpCode;
                            mStream.WriteByte((byte)opCode);

                            // The length field, four bytes after X and one after U, counts the
                            // UTF-8 bytes, not the characters, and the whole encoded text follows.
                            mStream.Write(GetBytesForInt32(bytes.Length), 0, _lengthFieldWidth[opCode]);
                            mStream.Write(bytes, 0, bytes.Length);

                            // Skips the opcode, the length field and the old text, ending on its
                            // last byte: an old X length of 5 moves i on by 9.
                            i += _lengthFieldWidth[value.ValueOpCode] + value.ValueSize;
                            variableCount += 1;
                            continue;
                        }
                        
                    }
                    else
                    {
                        // Bytes at no entry's position are copied unchanged.
                        mStream.WriteByte(fileBytes[i]);
                    }

                }

                savedBytes = mStream.ToArray();
            }

            return savedBytes;
        }

        /// <summary>
        /// Width in bytes of the length field after each string opcode. The text begins at the
        /// opcode offset + 1 + this width.
        /// </summary>
        private static Dictionary<char, int> _lengthFieldWidth = new Dictionary<char, int>
        {
            { 'U', 1 },
            { 'V', 1 },
            { 'X', 4 },
        };
    }
}
