// Stand-in for SharpDX.Desktop's RenderForm (the package is not served): the WinForms window a
// swap chain presents into, with the members the view program (003) calls.
using System.Drawing;
using System.Windows.Forms;

namespace SharpDX.Windows
{
    public class RenderForm : Form
    {
        private bool allowUserResizing = true;

        public RenderForm(string text)
        {
            Text = text;
            ClientSize = new Size(800, 600);
        }

        /// <summary>Whether the user may resize or maximize the window (a fixed border when not).</summary>
        public bool AllowUserResizing
        {
            get => allowUserResizing;
            set
            {
                allowUserResizing = value;
                MaximizeBox = value;
                FormBorderStyle = value ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle;
            }
        }
    }
}
