// Test helper: runs the Android app on the device stand-in (stubs/AndroidDevice) as its own process with a fresh
// HOME, against the API server stand-in, and uses it through the text screen as a person does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using GarvorioServer;
using SkiaSharp;
using SQLite;
using Xunit;

namespace Garvorio.Tests
{
    public sealed class Device : IDisposable
    {
        readonly Process process;
        readonly List<string> screens = new List<string>();
        readonly StringBuilder errors = new StringBuilder(), printed = new StringBuilder();
        int echoes, sent, mark;

        public static string NewHome() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garvorio-test-" + Guid.NewGuid().ToString("N"))).FullName;

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts the app on a device whose storage is home, talking to the API server on the port given.</summary>
        public Device(string home, int serverPort)
        {
            var dll = typeof(Device).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AndroidDevice").Value;
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                ArgumentList = { Path.GetFullPath(dll), home },
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                Environment = { ["GARVORIO_API_URL"] = $"http://127.0.0.1:{serverPort}/api/v1" },
            };
            process = Process.Start(start);
            process.ErrorDataReceived += (s, e) => { lock (errors) errors.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            new Thread(Read) { IsBackground = true }.Start();
        }

        void Read()
        {
            StringBuilder screen = null;
            for (string line; (line = process.StandardOutput.ReadLine()) != null;)
                lock (screens)
                {
                    printed.AppendLine(line);
                    if (line.StartsWith("> "))
                        echoes++;
                    else if (line == "--- screen ---")
                        screen = new StringBuilder();
                    else if (line == "--- end ---" && screen != null)
                    {
                        screens.Add($"#{echoes}\n{screen}");
                        screen = null;
                        Monitor.PulseAll(screens);
                    }
                    else
                        screen?.AppendLine(line);
                }
            lock (screens)
                Monitor.PulseAll(screens);
        }

        /// <summary>The screen last printed.</summary>
        public string Screen { get { lock (screens) return Body(screens.LastOrDefault()); } }

        /// <summary>Every line the device printed so far, screens included (e.g. "Launcher: ADDRESS").</summary>
        public string Printed { get { lock (screens) return printed.ToString(); } }

        static string Body(string screen) => screen?.Substring(screen.IndexOf('\n') + 1);

        /// <summary>Gives a command (tap N, type N TEXT, back, ...) and returns the screen printed after it.</summary>
        public string Do(string command)
        {
            process.StandardInput.WriteLine(command);
            var n = ++sent;
            return Wait(s => s.StartsWith($"#{n}\n"), $"the screen after '{command}'", 0);
        }

        /// <summary>Waits until a screen printed since the last command (or the last screen waited for) shows text.</summary>
        public string WaitFor(string text, int seconds = 20) => Wait(s => s.StartsWith($"#{sent}\n") && s.Contains(text), $"'{text}'", seconds);

        /// <summary>On the login page: types the user name and password and taps Log In.</summary>
        public Device LogIn(string username = "demo", string password = "demo123")
        {
            WaitFor("page: LoginPage");
            Do($"type {Number("\"Username\"")} {username}");
            Do($"type {Number("\"Password\"")} {password}");
            Do($"tap {Number("button Log In")}");
            return this;
        }

        /// <summary>Starts the app on a device whose storage is home, logs in and waits until the screen shows text.</summary>
        public static Device LoggedIn(string home, int serverPort, string shows = "Colour Detector", string username = "demo", string password = "demo123")
        {
            var phone = new Device(home, serverPort).LogIn(username, password);
            phone.WaitFor(shows);
            return phone;
        }

        /// <summary>Taps the model on the list shown and returns its page.</summary>
        public string OpenModel(string model)
        {
            Do($"tap {Number(model)}");
            return WaitFor("page: ModelDetailPage");
        }

        /// <summary>Opens the model's page, taps Install and waits until the model is on the phone.</summary>
        public void Install(string model)
        {
            OpenModel(model);
            Do($"tap {Number("Install")}");
            WaitFor("Use remote");
        }

        /// <summary>Selects the dataset on the list shown and returns its page once it shows text.</summary>
        public string OpenDataset(string dataset, string shows)
        {
            Do($"select {Number(dataset)}");
            return WaitFor(shows);
        }

        /// <summary>On a model's page: takes the picture from the gallery and returns the screen once it shows the prediction.</summary>
        public string Gallery(string picture, string prediction)
        {
            Do("photo " + picture);
            Do($"tap {Number("button Gallery")}");
            return WaitFor("Prediction:  " + prediction);
        }

        /// <summary>The app's data folder in home (database, preferences, pictures kept for sync).</summary>
        public static string Share(string home) => Path.Combine(home, ".local", "share");

        /// <summary>The app's Documents folder in home (installed models).</summary>
        public static string Documents(string home) => Path.Combine(home, "Documents");

        /// <summary>The app's preferences stored in home; none before the app stores one.</summary>
        public static Dictionary<string, string> Preferences(string home)
        {
            var file = Path.Combine(Share(home), "preferences.json");
            return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
        }

        /// <summary>The six login preferences stored in home, comma-separated (empty where absent).</summary>
        public static string StoredLogin(string home) =>
            string.Join(",", new[] { "username", "apikey", "name", "firstname", "email", "userid" }.Select(k => Preferences(home).GetValueOrDefault(k)));

        /// <summary>Waits up to 20 s for something the app does outside the screen.</summary>
        public static void Until(Func<bool> done)
        {
            for (var end = DateTime.UtcNow.AddSeconds(20); !done(); Thread.Sleep(100))
                Assert.True(DateTime.UtcNow < end, "timed out");
        }

        /// <summary>A white PNG picture of the size given with the rectangles drawn on it, saved in folder.</summary>
        public static string Picture(string folder, int width, int height, params (SKColor colour, SKRect rect)[] rects)
        {
            using var bitmap = new SKBitmap(width, height);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.White);
                foreach (var (colour, rect) in rects)
                    canvas.DrawRect(rect, new SKPaint { Color = colour });
            }
            var path = Path.Combine(folder, Guid.NewGuid() + ".png");
            using (var file = File.Create(path))
                bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
            return path;
        }

        /// <summary>The rows of one table of the app's database in home.</summary>
        public static List<T> Rows<T>(string home) where T : new()
        {
            using var db = new SQLiteConnection(Path.Combine(Share(home), "garvorio.db3"));
            return db.Table<T>().ToList();
        }

        /// <summary>The number the screen last printed gives the element whose line shows text.</summary>
        public int Number(string text)
        {
            var match = Regex.Matches(Screen ?? "", @"\[(\d+)\]([^\[\n]*)").FirstOrDefault(m => m.Value.Contains(text));
            return match != null ? int.Parse(match.Groups[1].Value) : throw new Exception($"no element '{text}' on the screen:\n{Screen}");
        }

        string Wait(Func<string, bool> found, string what, int seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds > 0 ? seconds : 60);
            lock (screens)
                while (true)
                {
                    for (int i = mark; i < screens.Count; i++)
                        if (found(screens[i]))
                        {
                            mark = i;
                            return Body(screens[i]);
                        }
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || process.HasExited && !Monitor.Wait(screens, 500))
                        throw new TimeoutException($"waited for {what}; last screen:\n{Body(screens.LastOrDefault())}\n{(process.HasExited ? "device exited; " : "")}errors:\n{errors}");
                    Monitor.Wait(screens, left);
                }
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                try { process.StandardInput.WriteLine("quit"); } catch (IOException) { }
                if (!process.WaitForExit(5000))
                    process.Kill(true);
            }
            process.Dispose();
        }
    }

    /// <summary>A test class whose tests each get their own API server stand-in and a fresh phone storage (HOME).</summary>
    public abstract class ServerTests : IDisposable
    {
        protected readonly Server server = Server.Start(Device.FreePort());
        protected readonly string home = Device.NewHome();

        public void Dispose() => server.Stop();
    }
}
