/*
 * Runs the app host on its own task with a scripted keyboard and a captured console, each test in
 * a temporary folder that holds the beams file and the preferences. The constructor sets the
 * environment, writes the beams and preferences, redirects Console.Out and starts the host. Send
 * queues commands that the host reads line by line, Beams rewrites the device list, and WaitFor
 * scans the captured text screen by screen. Dispose ends the keyboard, waits for the host,
 * restores the console and deletes the folder. Tests run one at a time because they share
 * process-wide environment variables, Console.Out and the current Application.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FormsHost;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;
using Xamarin.Essentials;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ble.Tests
{
    // The app as the host starts it, in a folder of its own for the beams file and the preferences;
    // the test types commands and reads the screens that the host prints.
    sealed class Phone : IDisposable
    {
        readonly Output output = new Output();
        readonly TextWriter console = Console.Out;
        /// <summary>
        /// Created for each Phone; XDG_DATA_HOME points here, and Dispose deletes the folder with
        /// everything in it.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("ble").FullName;
        Keyboard keyboard;
        Task run;
        /// <summary>
        /// Offset in the captured text just past the last screen WaitFor matched; the output is
        /// kept across Restart, so the offset only grows.
        /// </summary>
        int read;

        public Phone(string beams, string bluetooth = null, params (string key, int value)[] preferences)
        {
            // These are set before preferences are written and before the host starts, so both use
            // this folder and this adapter state; a null bluetooth removes any value an earlier
            // test left.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            Environment.SetEnvironmentVariable("BEAMS", Path.Combine(folder, "beams.txt"));
            Environment.SetEnvironmentVariable("BLUETOOTH", bluetooth);
            Beams(beams);
            foreach (var (key, value) in preferences)
                Preferences.Set(key, value);
            // Redirected before the host starts, so nothing it writes to Console is missed.
            Console.SetOut(output);
            Start();
        }

        void Start()
        {
            keyboard = new Keyboard();
            // LongRunning gives the host a thread of its own, because Keyboard.ReadLine blocks
            // until a command arrives.
            run = Task.Factory.StartNew(() => Host.Run(keyboard, output), TaskCreationOptions.LongRunning);
        }

        void Quit()
        {
            // Completing the collection makes ReadLine return null once the queued commands are
            // taken; the host must then finish within ten seconds.
            keyboard.Lines.CompleteAdding();
            Assert.True(run.Wait(TimeSpan.FromSeconds(10)), "the host did not quit");
        }

        // Quits the app and starts it again, as a person does on the phone.
        public void Restart()
        {
            // The folder, environment and output stay the same, so stored preferences and the read
            // offset carry over.
            Quit();
            Start();
        }

        // One beam a line: "<name> <load in kg> <battery digit>".
        public void Beams(string lines)
        {
            var file = Path.Combine(folder, "beams.txt");
            // The list is written under another name and then moved over the old file, so the app
            // never reads a file that is still being written.
            File.WriteAllText(file + ".new", lines);
            File.Move(file + ".new", file, true);
        }

        // Hands a beam's notification to MainPage's handler for it, as the radio does.
        public void Notify(string handler, string message)
        {
            var page = Application.Current.MainPage;
            var args = new CharacteristicUpdatedEventArgs(new Notification { Value = Encoding.ASCII.GetBytes(message) });
            // The handler must be a non-public instance method of the current MainPage's type, and
            // it is called with a null sender.
            page.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { null, args });
        }

        public void Send(params string[] commands)
        {
            foreach (var command in commands)
                keyboard.Lines.Add(command);
        }

        // Waits for the next screen, after the one last waited for, that holds all the texts.
        public string WaitFor(params string[] texts)
        {
            // Polls every 50 ms for up to 20 s and stops early once the host has ended.
            var until = DateTime.Now.AddSeconds(20);
            while (DateTime.Now < until && !run.IsCompleted)
            {
                var unread = output.Text.Substring(read);
                int end = 0;
                // The lookahead splits before each line that starts with "== " and keeps that
                // heading in its piece; any text before the first heading forms a piece of its
                // own.
                foreach (var screen in Regex.Split(unread, "(?m)^(?=== )"))
                {
                    end += screen.Length;
                    if (texts.All(screen.Contains))
                    {
                        // end covers the matched piece and every piece before it. For example,
                        // with pieces of 30 and 40 characters and a match in the second, read
                        // grows by 70.
                        read += end;
                        return screen;
                    }
                }
                Thread.Sleep(50);
            }
            // If the host task has faulted, this rethrows its exception, which then shows instead
            // of the timeout.
            run.Wait(0);
            var text = output.Text.Substring(read);
            // Only the last 3000 characters of unread output go into the message.
            throw new TimeoutException("no screen with " + string.Join(", ", texts) + " in:\n" + text.Substring(Math.Max(0, text.Length - 3000)));
        }

        public void Dispose()
        {
            try
            {
                Quit();
            }
            finally
            {
                Console.SetOut(console);
                // Runs even when Quit fails, so later tests write to the real console and no
                // folder is left behind.
                Directory.Delete(folder, true);
            }
        }

        class Notification : ICharacteristic
        {
            /// <summary>
            /// Only Value is carried; subscribing does nothing and the update calls throw.
            /// </summary>
            public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated { add { } remove { } }
            public byte[] Value { get; set; }
            public Task StartUpdatesAsync() => throw new NotSupportedException();
            public Task<bool> WriteAsync(byte[] data) => throw new NotSupportedException();
        }

        class Keyboard : TextReader
        {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

            /// <summary>
            /// Blocks until a command is queued, and returns null once adding is complete and the
            /// queue is empty.
            /// </summary>
            public override string ReadLine() => Lines.TryTake(out var line, Timeout.Infinite) ? line : null;
        }

        class Output : TextWriter
        {
            readonly StringBuilder text = new StringBuilder();

            public override Encoding Encoding => Encoding.UTF8;
            /// <summary>
            /// Locked because the host thread writes while the test thread reads.
            /// </summary>
            public string Text { get { lock (text) return text.ToString(); } }

            public override void Write(char value) { lock (text) text.Append(value); }
            public override void Write(string value) { lock (text) text.Append(value); }
            public override void WriteLine(string value) { lock (text) text.AppendLine(value); }
        }
    }
}
