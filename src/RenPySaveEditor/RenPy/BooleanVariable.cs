/*
 * Holds a boolean value, passing position and opcode to the Variable base and setting Type to
 * "Boolean".
 */
namespace RenPySaveEditor.RenPy
{
    public class BooleanVariable : Variable
    {
        public BooleanVariable(int position, char opCode)
            : base(position, opCode)
        {
            Type = "Boolean";
        }

        public bool Value { get; set; }

        public string Maximum { get; private set; }
    }
}
