/*
 * A process-wide, settable reference to the main application form.
 */
using System.Windows.Forms;

namespace CalroVex.Utils.MainApp
{
    public static class App
    {
        public static Form MainForm { get; set; }
    }
}
