/*
 * Models a device's status as state objects, each of which updates the device's tree node when it
 * is entered. Goto drives every transition. It skips a move to a state of the same type and asks
 * the current state, through CanGoto, whether it may be left. Only then does it call Activate on
 * the new state and store it in device.State.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ConfiguratorVirtualPort
{
    public abstract class StateDevice
    {
        protected abstract void Activate(Device device);
        private static readonly StateDevice empty = new StateEmpty();

        internal static StateDevice Empty
        {
            get { return empty; }
        }

        /// <summary>
        /// States are compared by runtime type, not by instance, so a second StateWaiting object
        /// counts as the same state and does nothing. CanGoto can already change the node before
        /// Activate runs. If Activate throws, device.State stays unchanged.
        /// </summary>
        internal static void Goto(Device device, StateDevice newState)
        {
            StateDevice currState = device.State;
            if (currState.GetType() == newState.GetType()) // Если совпадают, то ничего делать не нужно.
                return;
            if (!currState.CanGoto(device, newState)) // спрашиваем, возможно ли изменить состояние.
                return;
            newState.Activate(device); // Сначала происходит активация нового состояния, а потом состояние утанавливается.
            device.State = newState;
        }

        /// <summary>
        /// By default any target is allowed; subclasses override this to veto a move or to clean up
        /// before leaving.
        /// </summary>
        protected virtual bool CanGoto(Device device, StateDevice newState)
        {
            return true;
        }

        #region Nested type: StateEmpty

        /// <summary>
        /// Placeholder state: entering it through Goto from another state throws, while leaving it
        /// uses the default CanGoto.
        /// </summary>
        private sealed class StateEmpty : StateDevice
        {
            protected override void Activate(Device device)
            {
                throw new NotImplementedException("Устройство не может перейти в неопределенное состояние.");
            }
        }

        #endregion
    }

    internal sealed class StateOnline : StateDevice
    {
        protected override void Activate(Device device)
        {
            var n = device.NodeFromTree;
            if(n  != null)
                n.Image=ConfiguratorVirtualPort.Properties.Resources.ONLINE;
        }
    }

    internal sealed class StateOffline : StateDevice
    {
        protected override void Activate(Device device)
        {
            var n = device.NodeFromTree;

            if (n != null)
                n.Image = ConfiguratorVirtualPort.Properties.Resources.OnLineBusy;
        }
    }

    internal sealed class StateWaiting : StateDevice
    {
        private readonly IAnimation _hostAnimation;

        internal StateWaiting(IAnimation hostAnimation)
        {
            _hostAnimation = hostAnimation;
        }

        /// <summary>
        /// Stops the animation on the node before the next state's Activate sets its own image.
        /// </summary>
        protected override bool CanGoto(Device device, StateDevice newState)
        {
            _hostAnimation.StopAnimation(device.NodeFromTree);
            return true;
        }

        protected override void Activate(Device device)
        {
            _hostAnimation.StartWaitingAnimation(device.NodeFromTree);
        }
    }

    internal sealed class StateNotFinded : StateDevice
    {
        protected override void Activate(Device device)
        {
            var n = device.NodeFromTree;
            if (n != null)
            {
                n.Image=ConfiguratorVirtualPort.Properties.Resources.exclamation;
                n.Notes = Properties.Resources.String34;
            }
        }

        /// <summary>
        /// Refuses a move to StateOffline, so the node keeps its warning image and note. Any other
        /// target first clears the note that Activate set.
        /// </summary>
        protected override bool CanGoto(Device device, StateDevice newState)
        {
            bool rez = !(newState.GetType() == typeof (StateOffline));
            if(rez)
            {
                var n = device.NodeFromTree;
                if (n != null)
                {
                    n.Notes = null;
                }
            }
            return rez;
        }
    }
}
