namespace RenPy_Save_Editor
{
    public partial class App
    {
    }
}
