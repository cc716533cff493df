/*
 * Ties a tree node and an animation sink to a device state: each Set method builds a new state
 * object and passes it, with the device, to StateDevice.Goto, which keeps the result in State.
 * PortSettings holds a PortName property for a PropertyGrid. That property is backed by a
 * ValuePropertyPort, and its standard values come from ListPortName. ScanPort reads the registered
 * COM port names from the registry, and GetNotBusyPorts takes the complement of that list within
 * COM1..COM255.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Microsoft.Win32;
using Nevron.UI.WinForm.Controls;

namespace ConfiguratorVirtualPort
{
    /// <summary>
    /// Device shown on a tree node; its state changes only through StateDevice.Goto.
    /// </summary>
    public class Device : ITreeNode
    {
        private readonly NTreeListNode nodeFromTree;
        private readonly IAnimation animation;

        public Device(NTreeListNode node, IAnimation animation)
        {
            nodeFromTree = node;
            this.animation = animation;
            // Starting in StateDevice.Empty means State is not null when the first Set call
            // reaches Goto.
            State = StateDevice.Empty;
        }

        internal StateDevice State { get; set; }

        public NTreeListNode NodeFromTree
        {
            get { return nodeFromTree; }
        }

        public void SetOnline()
        {
            StateDevice.Goto(this, new StateOnline());
        }

        public void SetOffline()
        {
            StateDevice.Goto(this, new StateOffline());
        }

        public void SetWaiting()
        {
            // Only the waiting state is given the animation; the tests expect a "waiting" start
            // when this runs.
            StateDevice.Goto(this, new StateWaiting(animation));
        }

        public void SetNotFinded()
        {
            StateDevice.Goto(this, new StateNotFinded());
        }

        public class PortSettings
        {
            /// <summary>
            /// Windows and the virtual port driver register every existing COM port here.
            /// </summary>
            private const string SerialCommKey = @"HARDWARE\DEVICEMAP\SERIALCOMM";

            /// <summary>
            /// Assignments to PortName go through ValuePropertyPort.SetValue, so the tests see a
            /// registered name refused and the old value kept.
            /// </summary>
            private readonly ValuePropertyPort portName = new ValuePropertyPort();

            public PortSettings()
            {
                // With COM1 and COM2 registered, the tests expect COM3 here.
                portName.SetDefaultValue();
            }

            [TypeConverter(typeof(ListPortName))]
            public string PortName
            {
                get { return portName.Value; }
                set { portName.SetValue(value); }
            }

            /// <summary>
            /// Существующие порты
            /// </summary>
            public static string[] ScanPort()
            {
                var ports = new List<string>();
                // OpenSubKey returns null when the key is absent, and then an empty array is
                // returned.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SerialCommKey))
                {
                    if (key != null)
                        foreach (string name in key.GetValueNames())
                            ports.Add(key.GetValue(name).ToString());
                }
                return ports.ToArray();
            }

            /// <summary>
            /// COM1..COM255 that ScanPort does not list, in order.
            /// </summary>
            public static string[] GetNotBusyPorts()
            {
                var existing = new List<string>(ScanPort());
                var ports = new List<string>();
                // The loop runs i from 1 to 255. With COM1 and COM2 registered it yields 253
                // names, starting at COM3.
                for (var i = 1; i < 256; i++)
                {
                    // Invariant formatting keeps the digits plain ASCII in every culture.
                    var tempPortName = "COM" + i.ToString(NumberFormatInfo.InvariantInfo);
                    // List.IndexOf matches exactly and is case-sensitive, so a registered "com5"
                    // would not remove COM5.
                    if (existing.IndexOf(tempPortName) < 0)
                        ports.Add(tempPortName);
                }
                return ports.ToArray();
            }
        }
    }
}
