/*
 * A console walk-through of the libraries. Main runs an update pass only when given exactly three
 * arguments, and always runs Configure afterwards. Update loads the config, reports ExistUpdates,
 * starts Run and blocks until AllTasksCompleted fires, then prints the executables and the
 * regenerated config. Configure prints the registered and free ports and moves a Device through
 * its states, printing the node notes. It then feeds text through a PropertyGrid's converters as a
 * user would, and prints a LineControl value. Program itself serves as IHost and IAnimation and
 * prints each call it receives.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using ConfiguratorVirtualPort;
using ExtensionLibrary;
using Jalmenex.Updater;
using Nevron.UI.WinForm.Controls;

namespace Example
{
    /// <summary>
    /// Does the callers' part for each library and prints what its calls return.
    /// Arguments: the update server's base address, the application folder and the temp folder.
    /// </summary>
    internal sealed class Program : IHost, IAnimation
    {
        /// <summary>
        /// The property type is ValuePropertyPort, so the grid uses ValueProperty's
        /// ValueTypeConverter instead of ListPortName.
        /// </summary>
        public class PortHolder
        {
            public ValuePropertyPort Port { get; set; }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            var program = new Program();
            if (args.Length == 3)
                program.Update(args[0], args[1], args[2]);
            program.Configure();
        }

        private void Update(string baseAddress, string folder, string tmpFolder)
        {
            // The plain SynchronizationContext runs posted callbacks on the thread pool, so the
            // loader's posts can still run while this thread waits on done.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            var loader = new LoaderOfUpdates(baseAddress, tmpFolder);
            // The config must be loaded before ExistUpdates and Run can use it.
            loader.LoadConfigFile(Constants.ConfigFileName);
            Console.WriteLine("ExistUpdates: " + loader.ExistUpdates(folder));
            var done = new ManualResetEvent(false);
            // The handler is attached before Run so that an early completion is not missed.
            loader.AllTasksCompleted += (sender, e) =>
            {
                foreach (var p in e.List)
                    Console.WriteLine("  " + p.Name + ": " + (p.Error ?? "OK"));
                done.Set();
            };
            loader.Run(folder, this);
            // There is no timeout here: if AllTasksCompleted never fires, the program hangs.
            done.WaitOne();
            Thread.Sleep(500); // SetText is posted, let it print
            foreach (var p in loader.GetExecutableParameters())
                Console.WriteLine("Executable: " + p.Name + " " + p.CommandArguments);
            Console.Write("UpdateConfig:" + Environment.NewLine + loader.UpdateConfig(folder));
        }

        private void Configure()
        {
            // The free list and the taken list each read the registry separately.
            var free = Device.PortSettings.GetNotBusyPorts();
            var taken = Device.PortSettings.ScanPort();
            Console.WriteLine("Existing ports: " + string.Join(", ", taken));
            // A predicate that is always true makes Find return the first free port.
            Console.WriteLine("Free ports: " + ExtensionMethods.Count(free) + ", first " + ExtensionMethods.Find(free, p => true));
            Console.WriteLine("Free of COM1-COM4: " + string.Join(", ",
                ExtensionMethods.ToArray(ExtensionMethods.Intersect(free, new[] { "COM1", "COM2", "COM3", "COM4" }))));

            var node = new NTreeListNode();
            var device = new Device(node, this);
            // The tests show this order records a waiting start followed by a stop.
            device.SetWaiting();
            device.SetOnline();
            Console.WriteLine("Online, notes: " + node.Notes);
            device.SetNotFinded();
            Console.WriteLine("NotFinded, notes: " + node.Notes);
            // The tests show that Offline after NotFinded leaves the image and notes unchanged,
            // hence the "refused" wording.
            device.SetOffline();
            Console.WriteLine("Offline refused, notes: " + node.Notes);
            device.SetOnline();
            device.SetOffline();
            Console.WriteLine("Online then Offline, notes: " + node.Notes);

            // When no ports are registered, COM1 is used as the name. In that case COM1 is free
            // and will be accepted.
            var takenName = taken.Length > 0 ? taken[0] : "COM1";
            using (var form = new Form())
            using (var grid = new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = new Device.PortSettings() })
            {
                form.Controls.Add(grid);
                form.Show();
                var item = grid.SelectedGridItem;
                // Passing the grid item as context lets ListPortName see the owning object. For
                // PortSettings, the tests show the result equals GetNotBusyPorts.
                var choices = item.PropertyDescriptor.Converter.GetStandardValues((ITypeDescriptorContext)item);
                Console.WriteLine("PortName choices: " + choices.Count + ", first " + choices[0]);
                // This needs at least two free ports. A registered name is refused, so Enter
                // prints the value that was kept.
                Console.WriteLine("PortName " + takenName + ": " + Enter(grid, takenName) + ", " + free[1] + ": " + Enter(grid, free[1]));

                var port = new ValuePropertyPort();
                port.SetDefaultValue();
                port.ValueChanged += (sender, e) => Console.WriteLine("  ValueChanged");
                // Replacing SelectedObject rebuilds the grid, so SelectedGridItem becomes the Port
                // property.
                grid.SelectedObject = new PortHolder { Port = port };
                // According to the tests, ValueChanged prints only for the accepted free name.
                Console.WriteLine("Port " + takenName + ": " + Enter(grid, takenName) + ", " + free[2] + ": " + Enter(grid, free[2]));
            }

            var line = new LineControl();
            line.SetDtrValue(true);
            line.SetRtsValue(false);
            // After these two calls, the tests expect 0x1A.
            Console.WriteLine("LineControl: 0x" + line.Value.ToString("X", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Enters text into the selected grid item as the grid does; returns the value it then shows.
        /// </summary>
        private static string Enter(PropertyGrid grid, string text)
        {
            // Each object shown here has a single property, so the selected item is the one to
            // edit.
            var item = grid.SelectedGridItem;
            var converter = item.PropertyDescriptor.Converter;
            item.PropertyDescriptor.SetValue(grid.SelectedObject,
                converter.ConvertFrom((ITypeDescriptorContext)item, CultureInfo.CurrentCulture, text));
            // Reading the value back shows whether the entry was taken or the previous value
            // remained.
            return item.PropertyDescriptor.GetValue(grid.SelectedObject).ToString();
        }

        void IHost.SetText(string text)
        {
            Console.WriteLine("Host: " + text);
        }

        void IAnimation.StartIOAnimation(NTreeListNode node)
        {
            Console.WriteLine("Animation: start IO");
        }

        void IAnimation.StopAnimation(NTreeListNode node)
        {
            Console.WriteLine("Animation: stop");
        }

        bool IAnimation.IsAnimation(NTreeListNode node)
        {
            return false;
        }

        void IAnimation.StartWaitingAnimation(NTreeListNode node)
        {
            Console.WriteLine("Animation: start waiting");
        }
    }
}
