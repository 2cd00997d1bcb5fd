// Stand-in for the phone platform: the one main thread and the platform services that
// Forms.Init() gives Xamarin.Forms on a phone, in their plainest working form.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsHost
{
    // The main thread: a queue of work that one thread runs, so that awaits come back to it.
    class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        Thread thread;

        public bool OnMainThread => Thread.CurrentThread == thread;

        // Work posted after Quit is dropped, so the timers end with the run.
        public override void Post(SendOrPostCallback callback, object state)
        {
            lock (queue)
            {
                if (!queue.IsAddingCompleted)
                    queue.Add(() => callback(state));
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        public void Post(Action action) => Post(_ => action(), null);

        public void Quit()
        {
            lock (queue)
                queue.CompleteAdding();
        }

        // Runs the work on this thread until Quit, calling idle after each piece.
        public void Run(Action idle)
        {
            thread = Thread.CurrentThread;
            SetSynchronizationContext(this);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                action();
                if (queue.IsAddingCompleted)
                    break;
                idle();
            }
        }
    }

    class PlatformServices : IPlatformServices
    {
        static readonly double[] namedSizes = { 14, 10, 12, 16, 20, 16, 24, 22, 18, 12 };
        readonly MainLoop loop;

        public PlatformServices(MainLoop loop)
        {
            this.loop = loop;
        }

        public bool IsInvokeRequired => !loop.OnMainThread;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => "FormsHost";

        public void BeginInvokeOnMainThread(Action action) => loop.Post(action);

        // The callback runs on the main thread, and again one interval after it returns true.
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => loop.Post(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    timer.Dispose();
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public Ticker CreateTicker() => new LoopTicker(loop);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        public Color GetNamedColor(string name) => Color.Default;
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => namedSizes[(int)size];
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(widthConstraint, heightConstraint));
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage on this host");
        public void OpenUriAction(Uri uri) => Console.WriteLine("open " + uri.OriginalString);
        public void QuitApplication() => loop.Quit();
    }

    class LoopTicker : Ticker
    {
        readonly MainLoop loop;
        Timer timer;

        public LoopTicker(MainLoop loop)
        {
            this.loop = loop;
        }

        protected override void EnableTimer() => timer = new Timer(_ => loop.Post(() => SendSignals()), null, 16, 16);
        protected override void DisableTimer() => timer?.Dispose();
    }

    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
