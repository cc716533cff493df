/*
 * Exposes the tree list node that an object is shown as.
 */
using Nevron.UI.WinForm.Controls;

namespace ConfiguratorVirtualPort
{
    interface ITreeNode
    {
        NTreeListNode NodeFromTree { get; }
    }
}
