// Stand-in for Xamarin.Essentials, whose calls used here throw off a phone: Preferences in a plain
// text file, the display that PHONE_DISPLAY sets, and a Launcher that only says what it would open.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    // One "key=value" line a preference, in the user's local application data folder.
    public static class Preferences
    {
        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Xamarin.Essentials", "preferences.txt");

        static Dictionary<string, string> Load()
        {
            if (!File.Exists(FilePath))
                return new Dictionary<string, string>();
            return File.ReadAllLines(FilePath)
                .Select(line => line.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2)
                .GroupBy(pair => pair[0])
                .ToDictionary(pairs => pairs.Key, pairs => pairs.Last()[1]);
        }

        static void Save(string key, string value)
        {
            var values = Load();
            values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, values.Select(pair => pair.Key + "=" + pair.Value));
        }

        public static int Get(string key, int defaultValue)
        {
            return Load().TryGetValue(key, out string value) ? int.Parse(value, CultureInfo.InvariantCulture) : defaultValue;
        }

        public static double Get(string key, double defaultValue)
        {
            return Load().TryGetValue(key, out string value) ? double.Parse(value, CultureInfo.InvariantCulture) : defaultValue;
        }

        public static void Set(string key, int value)
        {
            Save(key, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void Set(string key, double value)
        {
            Save(key, value.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    public struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
    }

    public static class DeviceDisplay
    {
        public static bool KeepScreenOn { get; set; }

        // The phone's display in pixels and density, "<width>x<height>@<density>".
        public static DisplayInfo MainDisplayInfo
        {
            get
            {
                var display = Environment.GetEnvironmentVariable("PHONE_DISPLAY");
                var numbers = (string.IsNullOrEmpty(display) ? "1080x1920@2.625" : display).Split('x', '@')
                    .Select(number => double.Parse(number, CultureInfo.InvariantCulture)).ToArray();
                return new DisplayInfo(numbers[0], numbers[1], numbers[2]);
            }
        }
    }

    public static class Launcher
    {
        // No browser here: it says what it would open, where the host shows it.
        public static Task OpenAsync(Uri uri)
        {
            Console.WriteLine("open " + uri.OriginalString);
            return Task.CompletedTask;
        }
    }
}
