/*
 * xUnit tests for the configurator types. xUnit creates a new instance for every test, so the
 * constructor registers COM1 and COM2 under HKLM before each test and Dispose removes them
 * afterwards, which needs write access to that key. The class acts as IAnimation and records each
 * call in a list. Item and Find locate a grid item by its label, and Enter feeds text through that
 * item's converter and descriptor, as the grid does. The tests cover LineControl,
 * ValuePropertyPort, the converter messages, PortSettings, ListPortName and the Device state
 * transitions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ConfiguratorVirtualPort;
using Microsoft.Win32;
using Nevron.UI.WinForm.Controls;
using Xunit;

namespace Tests
{
    public sealed class ConfiguratorTests : IAnimation, IDisposable
    {
        /// <summary>
        /// This must be the same path that Device.PortSettings scans, or the registered ports would
        /// not be seen.
        /// </summary>
        private const string SerialComm = @"HARDWARE\DEVICEMAP\SERIALCOMM";
        /// <summary>
        /// Holds the animation calls in order, as "waiting", "io" and "stop".
        /// </summary>
        private readonly List<string> animation = new List<string>();

        public class PortHolder
        {
            public ValuePropertyPort Port { get; set; }
        }

        /// <summary>
        /// The attribute matches PortSettings.PortName but the owner differs, so it shows that
        /// ListPortName offers nothing to other types.
        /// </summary>
        public class NotPortSettings
        {
            [TypeConverter(typeof(ListPortName))]
            public string PortName { get; set; }
        }

        /// <summary>
        /// COM1 and COM2 exist, as a port driver registers them.
        /// </summary>
        public ConfiguratorTests()
        {
            // CreateSubKey opens the key if it exists, so values already there stay untouched.
            using (var key = Registry.LocalMachine.CreateSubKey(SerialComm))
            {
                key.SetValue("TestSerial1", "COM1");
                key.SetValue("TestSerial2", "COM2");
            }
        }

        public void Dispose()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(SerialComm, true))
            {
                // Only the two test values are deleted; the machine's other port entries stay.
                key.DeleteValue("TestSerial1");
                key.DeleteValue("TestSerial2");
            }
        }

        void IAnimation.StartIOAnimation(NTreeListNode node) { animation.Add("io"); }
        void IAnimation.StopAnimation(NTreeListNode node) { animation.Add("stop"); }
        bool IAnimation.IsAnimation(NTreeListNode node) { return false; }
        void IAnimation.StartWaitingAnimation(NTreeListNode node) { animation.Add("waiting"); }

        /// <summary>
        /// Finds the grid's own item for the property.
        /// </summary>
        private static GridItem Item(PropertyGrid grid, string label)
        {
            // The search climbs to the root so it covers the whole tree, whatever item happens to
            // be selected.
            var item = grid.SelectedGridItem;
            while (item.Parent != null)
                item = item.Parent;
            return Find(item, label);
        }

        private static GridItem Find(GridItem item, string label)
        {
            // The search is depth-first and returns the first item whose label matches, or null
            // when none does.
            if (item.Label == label)
                return item;
            foreach (GridItem child in item.GridItems)
            {
                var found = Find(child, label);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Enters text as the grid does: its converter, with the item as context, then the descriptor.
        /// </summary>
        private static TypeConverter Enter(PropertyGrid grid, string label, string text)
        {
            var item = Item(grid, label);
            var converter = item.PropertyDescriptor.Converter;
            // The GridItem is passed as the ITypeDescriptorContext, so the converter can reach the
            // edited object.
            var value = converter.ConvertFrom((ITypeDescriptorContext)item, CultureInfo.CurrentCulture, text);
            item.PropertyDescriptor.SetValue(grid.SelectedObject, value);
            // The converter is returned so a test can read its strMsg after the entry.
            return converter;
        }

        [Fact]
        public void LineControlKeepsLevelsAndChangeFlags()
        {
            var line = new LineControl();
            line.SetDtrValue(true);
            line.SetRtsValue(false);
            Assert.Equal(0x1Au, line.Value);
            // Turning RTS on and then off restores 0x1A, so Value depends only on the current
            // levels, not on the sequence of changes.
            line.SetRtsValue(true);
            line.SetRtsValue(false);
            Assert.False(line.Rts);
            Assert.True(line.Dtr);
            Assert.Equal(0x1Au, line.Value);
        }

        [Fact]
        public void ValuePropertyPortRefusesExistingPorts()
        {
            var port = new ValuePropertyPort();
            port.SetDefaultValue();
            // The default is the first free name: COM3, since COM1 and COM2 are registered.
            Assert.Equal("COM3", port.Value);
            var changed = 0;
            port.ValueChanged += (s, e) => changed++;
            // A registered name is refused, and ValueChanged does not fire.
            Assert.False(port.SetValue("COM2"));
            Assert.Equal(0, changed);
            Assert.True(port.SetValue("COM7"));
            Assert.Equal("COM7", port.Value);
            Assert.Equal(1, changed);
        }

        [Fact]
        public void ValueTypeConverterSetsValuesTypedIntoTheGrid()
        {
            var port = new ValuePropertyPort();
            port.SetDefaultValue();
            using (var grid = new PropertyGrid { SelectedObject = new PortHolder { Port = port } })
            {
                // COM2 is registered, so the port keeps COM3 and the converter records the
                // out-of-range message.
                var converter = (ValueTypeConverter)Enter(grid, "Port", "COM2");
                Assert.Equal("COM3", port.Value);
                Assert.Equal("Значение вне допустимого диапазона", converter.strMsg);
                Enter(grid, "Port", "COM9");
                Assert.Equal("COM9", port.Value);
                // An accepted entry resets strMsg to empty, so it reflects only the last entry.
                Assert.Equal(string.Empty, converter.strMsg);
            }
        }

        [Fact]
        public void PortSettingsTakesOnlyAFreePortName()
        {
            var settings = new Device.PortSettings();
            Assert.Equal("COM3", settings.PortName);
            using (var grid = new PropertyGrid { SelectedObject = settings })
            {
                // COM1 is registered, so PortName keeps COM3.
                Enter(grid, "PortName", "COM1");
                Assert.Equal("COM3", settings.PortName);
                Enter(grid, "PortName", "COM5");
                Assert.Equal("COM5", settings.PortName);
            }
        }

        [Fact]
        public void ListPortNameOffersFreePortsOnlyForPortSettings()
        {
            using (var grid = new PropertyGrid { SelectedObject = new Device.PortSettings() })
            {
                var item = Item(grid, "PortName");
                var values = item.PropertyDescriptor.Converter.GetStandardValues((ITypeDescriptorContext)item);
                Assert.Equal(Device.PortSettings.GetNotBusyPorts(), values.Cast<string>());
                Assert.Equal("COM3", values[0]);
                // The count is 255 names minus the two registered, which gives 253.
                Assert.Equal(253, values.Count);
                grid.SelectedObject = new NotPortSettings();
                item = Item(grid, "PortName");
                // Outside PortSettings, the same converter returns no standard values.
                Assert.Empty(item.PropertyDescriptor.Converter.GetStandardValues((ITypeDescriptorContext)item).Cast<string>());
            }
        }

        [Fact]
        public void DeviceStatesSetTheNodeAndTheAnimation()
        {
            var node = new NTreeListNode();
            var device = new Device(node, this);
            device.SetWaiting();
            Assert.Equal(new[] { "waiting" }, animation);
            device.SetOnline();
            // Going online adds a stop to the single waiting start.
            Assert.Equal(new[] { "waiting", "stop" }, animation);
            var online = node.Image;
            Assert.Equal(16, online.Width);
            // Going online again keeps the same Image object.
            device.SetOnline();
            Assert.Same(online, node.Image);

            device.SetNotFinded();
            Assert.NotSame(online, node.Image);
            Assert.Equal("Устройство не найдено", node.Notes);
            var notFound = node.Image;
            // Offline after NotFinded changes neither the image nor the notes.
            device.SetOffline();
            Assert.Same(notFound, node.Image);
            Assert.Equal("Устройство не найдено", node.Notes);

            device.SetOnline();
            // Going online clears the notes set by NotFinded.
            Assert.Null(node.Notes);
            device.SetOffline();
            Assert.NotNull(node.Image);
            // Offline after Online sets its own image, different from the online one.
            Assert.NotSame(online, node.Image);
        }
    }
}
