// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android, which needs Mono.Android):
// FormsAppCompatActivity.LoadApplication and Forms.Init set up what Xamarin.Forms asks of a platform: its
// services (one main thread with a work queue, a ticker, timers, named and native sizes, the requested theme),
// a 360x640 phone, system resources, and a window that holds the application's page and its modal pages,
// sends Appearing/Disappearing as pages come and go, lays out the page on top and takes the page's alerts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle) => Platform.Android.Window.Init();
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::AndroidX.AppCompat.App.AppCompatActivity
    {
        protected void LoadApplication(Application application) => Window.Load(application);
    }

    /// <summary>The phone's main thread: one thread running a queue of work, with its SynchronizationContext.</summary>
    public sealed class UiThread : SynchronizationContext
    {
        public static new UiThread Current { get; } = new UiThread();
        readonly BlockingCollection<(Action work, bool quiet)> queue = new BlockingCollection<(Action, bool)>();
        readonly Thread thread;
        long lastBusy = Environment.TickCount64;
        volatile bool running;

        /// <summary>Runs on the main thread whenever its queue has run dry.</summary>
        public event Action Drained;

        UiThread()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;

        /// <summary>Nothing ran on the main thread (other than the screen's own reading) for half a second.</summary>
        public bool Settled => queue.Count == 0 && !running && Environment.TickCount64 - Interlocked.Read(ref lastBusy) >= 500;

        public void Enqueue(Action work, bool quiet = false) => queue.Add((work, quiet));

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return 0; });

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs work on the main thread and waits for it; quiet work does not count as the app being busy.</summary>
        public T Invoke<T>(Func<T> work, bool quiet = false)
        {
            if (IsCurrent)
                return work();
            T result = default;
            using (var done = new ManualResetEventSlim())
            {
                Enqueue(() => { try { result = work(); } finally { done.Set(); } }, quiet);
                done.Wait();
            }
            return result;
        }

        public void WaitSettled(int timeoutMs = 15000)
        {
            var end = Environment.TickCount64 + timeoutMs;
            while (!Settled && Environment.TickCount64 < end)
                Thread.Sleep(50);
        }

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var (work, quiet) in queue.GetConsumingEnumerable())
            {
                running = !quiet;
                try
                {
                    work();
                    if (!quiet && queue.Count == 0)
                        Drained?.Invoke();
                }
                catch (Exception e)
                {
                    // As on Android, an exception left unhandled on the main thread ends the app.
                    Console.Error.WriteLine("FATAL EXCEPTION: main\n" + e);
                    Environment.Exit(1);
                }
                if (!quiet)
                    Interlocked.Exchange(ref lastBusy, Environment.TickCount64);
                running = false;
            }
        }
    }

    /// <summary>The phone's window: the application's page, the modal pages over it, and the open alert.</summary>
    public static class Window
    {
        public const double Width = 360, Height = 640;
        static readonly Services services = new Services();
        static readonly List<Page> shown = new List<Page>();

        public static Application Application { get; private set; }
        public static List<Page> Modals { get; } = new List<Page>();
        /// <summary>Open alerts and action sheets (AlertArguments or ActionSheetArguments), the last one on top.</summary>
        public static List<object> Dialogs { get; } = new List<object>();

        public static OSAppTheme RequestedTheme
        {
            get => services.RequestedTheme;
            set
            {
                services.RequestedTheme = value;
                Application?.TriggerThemeChanged(new AppThemeChangedEventArgs(value));
            }
        }

        /// <summary>The page on top: the top modal, else the application's page.</summary>
        public static Page Top => Modals.LastOrDefault() ?? Application?.MainPage;

        /// <summary>The pages on screen, from the top page down through the current page of each container.</summary>
        public static List<Page> Shown
        {
            get
            {
                var chain = new List<Page>();
                for (var page = Top; page != null; page = (page as IPageContainer<Page>)?.CurrentPage)
                    chain.Add(page);
                return chain;
            }
        }

        internal static void Init()
        {
            Device.PlatformServices = services;
            Device.Info = new PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
        }

        internal static void Load(Application application)
        {
            Application = application;
            Application.SetCurrentApplication(application);
            application.NavigationProxy.Inner = new ModalNavigation();
            // As on Android, a new main page replaces the whole window, modal pages included.
            application.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Modals.Clear(); };
            MessagingCenter.Subscribe<Page, AlertArguments>(services, Page.AlertSignalName, (page, args) => UiThread.Current.Enqueue(() => Dialogs.Add(args)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(services, Page.ActionSheetSignalName, (page, args) => UiThread.Current.Enqueue(() => Dialogs.Add(args)));
            UiThread.Current.Drained += Update;
            application.SendStart();
            Update();
        }

        /// <summary>What the renderers do after each turn of the main thread: pages and their views made
        /// platform-enabled, Appearing/Disappearing for the pages that came on or left the screen, and layout.</summary>
        static void Update()
        {
            if (Application?.MainPage == null)
                return;
            Enable(Application.MainPage);
            foreach (var modal in Modals)
                Enable(modal);
            var chain = Shown;
            foreach (var page in shown.AsEnumerable().Reverse().Where(p => !chain.Contains(p)).ToList())
                page.SendDisappearing();
            foreach (var page in chain.Where(p => !shown.Contains(p)))
                page.SendAppearing();
            shown.Clear();
            shown.AddRange(chain);
            foreach (var page in chain)
                page.Layout(new Rectangle(0, 0, Width, Height));
        }

        static void Enable(Element element)
        {
            if (element is VisualElement visual && !visual.IsPlatformEnabled)
                visual.IsPlatformEnabled = true;
            // The items view's renderer shows its empty view as a child of the items view.
            if (element is ItemsView items && items.EmptyView is View empty && empty.Parent == null)
                items.AddLogicalChild(empty);
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                Enable(child);
        }

        /// <summary>Android's back button: an open alert is cancelled, else the top modal page or the navigation
        /// stack handles it. False when nothing was there to go back from.</summary>
        public static bool Back()
        {
            if (Dialogs.Count > 0)
            {
                Answer(null);
                return true;
            }
            var top = Top;
            if (top == null)
                return false;
            if (top.SendBackButtonPressed())
                return true;
            if (Modals.Count == 0)
                return false;
            Application.NavigationProxy.PopModalAsync();
            return true;
        }

        /// <summary>Closes the open alert or action sheet with the button named; null cancels it.</summary>
        public static bool Answer(string text)
        {
            var dialog = Dialogs.LastOrDefault();
            bool Is(string button) => button != null && string.Equals(button.Trim(), text?.Trim(), StringComparison.OrdinalIgnoreCase);
            if (dialog is AlertArguments alert)
            {
                if (text != null && !Is(alert.Accept) && !Is(alert.Cancel))
                    return false;
                Dialogs.Remove(alert);
                alert.SetResult(text != null && Is(alert.Accept));
                return true;
            }
            if (dialog is ActionSheetArguments sheet)
            {
                var choice = text == null ? sheet.Cancel : new[] { sheet.Destruction, sheet.Cancel }.Concat(sheet.Buttons).FirstOrDefault(Is);
                if (text != null && choice == null)
                    return false;
                Dialogs.Remove(sheet);
                sheet.SetResult(choice);
                return true;
            }
            return false;
        }

        sealed class ModalNavigation : INavigation
        {
            public IReadOnlyList<Page> ModalStack => Modals;
            public IReadOnlyList<Page> NavigationStack => new List<Page>();

            public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);

            public Task PushModalAsync(Page modal, bool animated)
            {
                if (modal.Parent == null)
                    modal.Parent = Application;
                Modals.Add(modal);
                return Task.CompletedTask;
            }

            public Task<Page> PopModalAsync() => PopModalAsync(true);

            public Task<Page> PopModalAsync(bool animated)
            {
                var modal = Modals.LastOrDefault();
                if (modal != null)
                    Modals.RemoveAt(Modals.Count - 1);
                return Task.FromResult(modal);
            }

            static Exception NoStack() => new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
            public void InsertPageBefore(Page page, Page before) => throw NoStack();
            public Task<Page> PopAsync() => throw NoStack();
            public Task<Page> PopAsync(bool animated) => throw NoStack();
            public Task PopToRootAsync() => throw NoStack();
            public Task PopToRootAsync(bool animated) => throw NoStack();
            public Task PushAsync(Page page) => throw NoStack();
            public Task PushAsync(Page page, bool animated) => throw NoStack();
            public void RemovePage(Page page) => throw NoStack();
        }
    }

    sealed class Services : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();

        public OSAppTheme RequestedTheme { get; set; } = OSAppTheme.Light;
        public bool IsInvokeRequired => !UiThread.Current.IsCurrent;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => UiThread.Current.Enqueue(action);
        public Ticker CreateTicker() => new PhoneTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        public Color GetNamedColor(string name) => Color.Default;
        public IIsolatedStorageFile GetUserStoreForApplication() => new Store();
        public void OpenUriAction(Uri uri) => Console.WriteLine($"Browser: {uri.AbsoluteUri}");
        public void QuitApplication() => Environment.Exit(0);

        // Android's text sizes in dp.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
            _ => 14,
        };

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await http.GetAsync(uri, cancellationToken);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStreamAsync() : null;
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => UiThread.Current.Enqueue(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    timer.Dispose();
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>Rough native sizes: text at about half its font size a character, wrapped to the width given;
        /// Android's usual sizes for controls.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            double maxWidth = double.IsInfinity(widthConstraint) ? Window.Width : widthConstraint;
            double fontSize = view.GetType().GetProperty("FontSize")?.GetValue(view) is double f && f > 0 ? f : 14;
            double lineHeight = Math.Ceiling(fontSize * 1.3);
            double TextWidth(string s) => (s ?? "").Length * fontSize * 0.55;
            Size size;
            switch (view)
            {
                case Label label:
                    var text = label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;
                    var lines = (text ?? "").Split('\n').Sum(l => Math.Max(1, (int)Math.Ceiling(TextWidth(l) / maxWidth)));
                    size = new Size(Math.Min(maxWidth, (text ?? "").Split('\n').Max(TextWidth)), lines * lineHeight);
                    break;
                case Button button:
                    size = new Size(Math.Min(maxWidth, Math.Max(88, TextWidth(button.Text) + 32)), Math.Max(48, lineHeight + 16));
                    break;
                case Entry _: case Picker _:
                    size = new Size(Math.Min(maxWidth, 200), Math.Max(48, lineHeight + 16));
                    break;
                case Switch _: size = new Size(51, 31); break;
                case Slider _: size = new Size(maxWidth, 32); break;
                case ActivityIndicator _: size = new Size(48, 48); break;
                default: size = new Size(Math.Min(maxWidth, 100), 100); break;
            }
            return new SizeRequest(size, new Size(Math.Min(size.Width, 40), Math.Min(size.Height, 40)));
        }

        /// <summary>Android's choreographer: ticks on the main thread about 60 times a second while animations run.</summary>
        sealed class PhoneTicker : Ticker
        {
            Timer timer;
            int pending;

            protected override void EnableTimer() =>
                timer ??= new Timer(_ =>
                {
                    if (Interlocked.Exchange(ref pending, 1) == 0)
                        UiThread.Current.Enqueue(() => { pending = 0; SendSignals(); });
                }, null, 16, 16);

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }

        /// <summary>The application's isolated storage: a folder under LocalApplicationData.</summary>
        sealed class Store : IIsolatedStorageFile
        {
            static string Full(string path) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "isolated", path);
            public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.CompletedTask; }
            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.None);
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
                return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
            }
        }
    }

    /// <summary>A 360x640 dp phone at three pixels a dp, held upright.</summary>
    sealed class PhoneInfo : DeviceInfo
    {
        public PhoneInfo() => CurrentOrientation = DeviceOrientation.Portrait;
        public override Size PixelScreenSize => new Size(Window.Width * ScalingFactor, Window.Height * ScalingFactor);
        public override Size ScaledScreenSize => new Size(Window.Width, Window.Height);
        public override double ScalingFactor => 3;
    }

    /// <summary>The system resources: none, as the app uses none of the system styles that Device.Styles names.</summary>
    sealed class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
