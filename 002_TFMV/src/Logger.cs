/*
 * Shows warnings in a modal message box titled Error. The params overload formats its first string
 * with the remaining strings as arguments.
 */
using System.Linq;
using System.Windows.Forms;

namespace TFMV
{
    class Logger
    {
        public static void Warning(string Message)
        {
            MessageBox.Show(Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void Warning(params string[] Message)
        {
            Warning(string.Format(Message.FirstOrDefault(), Message.Skip(1).ToArray()));
        }
    }
}
