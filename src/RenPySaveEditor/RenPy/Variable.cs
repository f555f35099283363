/*
 * Holds one entry found in save data: Position and OpCode locate the string opcode of its name,
 * while ValuePosition, ValueSize and ValueOpCode locate and describe its value. IntegerVariable
 * adds the number read from those bytes.
 */
namespace RenPySaveEditor.RenPy
{
    public class Variable
    {
        public Variable(int position, char opCode)
        {
            Position = position;
            OpCode = opCode;
        }

        public int Position { get; private set; }
        public char OpCode { get; private set; }
        public int Size { get; set; }
        public int NameSize { get; set; }
        public string Name { get; set; }
        public char ValueOpCode { get; set; }
        public int ValueSize { get; set; }
        public int ValuePosition { get; set; }
        public string Type { get; protected set; }
        public bool IsObject { get; protected set; }
    }

    public class IntegerVariable : Variable
    {
        public IntegerVariable(int position, char opCode)
            : base(position, opCode)
        {
            Type = "Integer";
        }

        /// <summary>
        /// Held as an int whatever the stored width.
        /// </summary>
        public int Value { get; set; }
        public int Maximum { get; set; }
    }
}
