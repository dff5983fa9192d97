/*
 * Wraps MessageBox.Show, but takes the title before the text, the reverse of MessageBox's own
 * argument order.
 */
using System.Windows.Forms;

namespace CalroVex.Utils
{
    public static class TAMessageBox
    {
        public static DialogResult Show(IWin32Window owner, string title, string text, MessageBoxButtons buttons,
            MessageBoxIcon icon, string tag) => MessageBox.Show(owner, text, title, buttons, icon);
    }
}
