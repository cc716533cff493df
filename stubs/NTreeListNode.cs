// Stand-in for NTreeListNode of the commercial Nevron Windows Forms control library, which no
// package registry serves: only the members the configurator calls, as plain properties.
using System.Drawing;

namespace Nevron.UI.WinForm.Controls
{
    public class NTreeListNode
    {
        public Image Image { get; set; }
        public string Notes { get; set; }
    }
}
