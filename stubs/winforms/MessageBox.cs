// Stand-in for System.Windows.Forms.MessageBox, which .NET has only on Windows: used when the
// settings library is built elsewhere, with only the member it calls. Shows the text on stderr.
namespace System.Windows.Forms;

public static class MessageBox
{
    public static void Show(string text) => Console.Error.WriteLine(text);
}
