// Stand-in for Plugin.BLE: a plain simulation of the phone's Bluetooth LE radio and of the weighing
// beams in range. The beams are the lines of the text file that the variable BEAMS names, read again
// at each use: "<advertised name> <load in kg> <battery digit>", e.g. "LEAP D 0000000001 120.5 3".
// BLUETOOTH=off stands for a radio that is switched off, BLUETOOTH=none for a phone without one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new BluetoothLE();
    }

    class BluetoothLE : IBluetoothLE
    {
        public bool IsAvailable => Environment.GetEnvironmentVariable("BLUETOOTH") != "none";
        public bool IsOn => IsAvailable && Environment.GetEnvironmentVariable("BLUETOOTH") != "off";
        public IAdapter Adapter { get; } = new Adapter();
    }

    class Adapter : IAdapter
    {
        readonly List<(EventHandler<DeviceEventArgs> handler, SynchronizationContext context)> discovered = new List<(EventHandler<DeviceEventArgs>, SynchronizationContext)>();
        CancellationTokenSource scan = new CancellationTokenSource();

        // Each handler is called on the synchronization context it was added on: the app's main thread.
        public event EventHandler<DeviceEventArgs> DeviceDiscovered
        {
            add { lock (discovered) discovered.Add((value, SynchronizationContext.Current ?? new SynchronizationContext())); }
            remove { lock (discovered) discovered.RemoveAll(added => added.handler == value); }
        }

        public bool IsScanning { get; private set; }

        public Task StartScanningForDevicesAsync()
        {
            IsScanning = true;
            scan = new CancellationTokenSource();
            var stop = scan.Token;
            return Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(300, stop);
                    foreach (var name in Beams.Names())
                    {
                        var args = new DeviceEventArgs { Device = new Beam(name) };
                        lock (discovered)
                        {
                            foreach (var (handler, context) in discovered)
                                context.Post(_ => handler(this, args), null);
                        }
                    }
                    await Task.Delay(3000, stop);
                    IsScanning = false;
                }
                catch (OperationCanceledException)
                {
                }
            });
        }

        public Task StopScanningForDevicesAsync()
        {
            scan.Cancel();
            IsScanning = false;
            return Task.CompletedTask;
        }

        public async Task ConnectToDeviceAsync(IDevice device)
        {
            await Task.Delay(100);
            if (!Beams.Names().Contains(device.Name))
                throw new InvalidOperationException(device.Name + " is out of range");
        }
    }

    class Beam : IDevice
    {
        public Beam(string name)
        {
            Name = name;
        }

        public string Name { get; }

        // The fourth service holds the beam's one characteristic.
        public Task<IReadOnlyList<IService>> GetServicesAsync()
        {
            IReadOnlyList<IService> services = new List<IService> { new Service(), new Service(), new Service(), new Service(new Characteristic(Name)) };
            return Task.FromResult(services);
        }
    }

    class Service : IService
    {
        readonly List<ICharacteristic> characteristics;

        public Service(params ICharacteristic[] characteristics)
        {
            this.characteristics = characteristics.ToList();
        }

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync()
        {
            return Task.FromResult<IReadOnlyList<ICharacteristic>>(characteristics);
        }
    }

    class Characteristic : ICharacteristic
    {
        readonly string beam;
        bool updates;

        public Characteristic(string beam)
        {
            this.beam = beam;
        }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        public byte[] Value { get; private set; } = new byte[0];

        public Task StartUpdatesAsync()
        {
            updates = true;
            return Task.CompletedTask;
        }

        // The reply comes as a notification off the caller's thread, as the radio's would.
        public Task<bool> WriteAsync(byte[] data)
        {
            var reply = Beams.Command(beam, Encoding.ASCII.GetString(data));
            if (updates && !string.IsNullOrEmpty(reply))
            {
                Task.Run(() =>
                {
                    Value = Encoding.ASCII.GetBytes(reply);
                    ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
                });
            }
            return Task.FromResult(reply != null);
        }
    }

    // The beams' firmware: each keeps its own zero and scale, the file gives the load on it now.
    static class Beams
    {
        static readonly Dictionary<string, double> zero = new Dictionary<string, double>();
        static readonly Dictionary<string, double> scale = new Dictionary<string, double>();

        static IEnumerable<string[]> Lines()
        {
            var file = Environment.GetEnvironmentVariable("BEAMS");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return new string[0][];
            return File.ReadAllLines(file)
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(words => words.Length >= 3)
                .ToList();
        }

        static string Name(string[] words)
        {
            return string.Join(" ", words.Take(words.Length - 2));
        }

        public static IEnumerable<string> Names()
        {
            return Lines().Select(Name).ToList();
        }

        // Gives the reply to a command: null when the beam is out of range, "" when there is none.
        public static string Command(string name, string command)
        {
            var words = Lines().FirstOrDefault(w => Name(w) == name);
            if (words == null)
                return null;
            double load = double.Parse(words[words.Length - 2], CultureInfo.InvariantCulture);
            zero.TryGetValue(name, out double z);
            if (!scale.TryGetValue(name, out double s))
                s = 1;

            const string calibrate = "$TN2203010909W";
            if (command == "$WEI#")
                return "W" + ((load - z) * s).ToString("0.0", CultureInfo.InvariantCulture) + "V" + words[words.Length - 1];
            if (command == "$CLE#")
                zero[name] = load;
            else if (command.StartsWith(calibrate, StringComparison.Ordinal) && command.EndsWith("#", StringComparison.Ordinal) && load != z)
                scale[name] = double.Parse(command.Substring(calibrate.Length, command.Length - calibrate.Length - 1), CultureInfo.InvariantCulture) / (load - z);
            return "";
        }
    }
}
