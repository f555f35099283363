/*
 * Holds a string value, passing position and opcode to the Variable base and setting Type to
 * "String".
 */
namespace RenPySaveEditor.RenPy
{
    public class StringVariable : Variable
    {
        public StringVariable(int position, char opCode)
            : base(position, opCode)
        {
            Type = "String";
        }

        /// <summary>
        /// Same effect as assigning Value directly.
        /// </summary>
        public void SetValue(string value)
        {
            Value = value;
        }

        public string Value { get; set; }

        public string Maximum { get; private set; }
    }
}
