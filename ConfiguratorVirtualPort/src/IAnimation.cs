/*
 * Contract for starting, stopping and querying animations on a tree list node.
 */
using Nevron.UI.WinForm.Controls;

namespace ConfiguratorVirtualPort
{
    public interface IAnimation
    {
        void StartIOAnimation(NTreeListNode node);
        void StopAnimation(NTreeListNode node);
        bool IsAnimation(NTreeListNode node);
        void StartWaitingAnimation(NTreeListNode node);
    }
}
