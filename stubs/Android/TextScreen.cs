// Stand-in for the phone's screen and touch: prints the page on top as text, numbering what a person can act
// on, and carries out a person's commands (tap, type, back, ...) on the main thread. Run reads them from a
// reader (standard input on the device); Execute and Render serve the same from code.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public static class TextScreen
    {
        public const string Start = "--- screen ---", End = "--- end ---";
        static readonly List<object> numbered = new List<object>();

        /// <summary>Prints the screen once the app has settled, then carries out each line read and prints the screen
        /// after it; while no command comes, prints the screen again whenever it changes. Returns at end of input.</summary>
        public static void Run(TextReader input, TextWriter output)
        {
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                for (string line; (line = input.ReadLine()) != null;)
                    lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            UiThread.Current.WaitSettled();
            var last = Render();
            output.WriteLine(Start + "\n" + last + End);
            while (!lines.IsCompleted)
            {
                if (lines.TryTake(out var line, 250))
                {
                    output.WriteLine("> " + line);
                    var error = Execute(line);
                    if (error != null)
                        output.WriteLine("? " + error);
                    UiThread.Current.WaitSettled();
                }
                else if (!UiThread.Current.Settled)
                    continue;
                var screen = Render();
                if (line != null || screen != last)
                    output.WriteLine(Start + "\n" + screen + End);
                last = screen;
            }
        }

        /// <summary>Carries out one command on the main thread; returns why it could not, or null.</summary>
        public static string Execute(string line)
        {
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return null;
            var rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0].ToLowerInvariant())
            {
                case "quit":
                    Environment.Exit(0);
                    return null;
                case "photo":
                    if (!File.Exists(rest))
                        return "no file " + rest;
                    var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.Create);
                    var copy = Path.Combine(pictures, $"IMG_{DateTime.Now:yyyyMMdd_HHmmss_fff}{Path.GetExtension(rest)}");
                    File.Copy(rest, copy);
                    File.SetLastWriteTimeUtc(copy, DateTime.UtcNow);
                    return null;
            }
            return UiThread.Current.Invoke(() => Command(words[0].ToLowerInvariant(), rest));
        }

        static string Command(string verb, string rest)
        {
            var args = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            object target = null;
            if (verb == "tap" || verb == "type" || verb == "enter" || verb == "select" || verb == "pick" || verb == "toggle")
            {
                if (args.Length == 0 || !int.TryParse(args[0], out var n) || n < 1 || n > numbered.Count)
                    return $"no element {(args.Length > 0 ? args[0] : "")} on the screen";
                target = numbered[n - 1];
            }
            var text = args.Length > 1 ? args[1] : "";
            switch (verb)
            {
                case "tap" when target is Button button:
                    if (!button.IsEnabled)
                        return "button is disabled";
                    ((IButtonController)button).SendClicked();
                    return null;
                case "tap" when target is ToolbarItem item:
                    if (!item.IsEnabled)
                        return "toolbar item is disabled";
                    ((IMenuItemController)item).Activate();
                    return null;
                case "tap" when target is Item:
                case "select" when target is Item:
                    return Select((Item)target);
                case "tap" when target is Switch:
                case "toggle" when target is Switch:
                    var toggle = (Switch)target;
                    if (!toggle.IsEnabled)
                        return "switch is disabled";
                    toggle.IsToggled = !toggle.IsToggled;
                    return null;
                case "type" when target is Entry entry:
                    if (!entry.IsEnabled || entry.IsReadOnly)
                        return "entry is disabled";
                    entry.Text = text;
                    return null;
                case "type" when target is Slider slider:
                    if (!slider.IsEnabled)
                        return "slider is disabled";
                    if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
                        return "not a number: " + text;
                    slider.Value = value;
                    return null;
                case "enter" when target is Entry done:
                    done.SendCompleted();
                    return null;
                case "pick" when target is Picker picker:
                    if (!picker.IsEnabled)
                        return "picker is disabled";
                    var choices = Choices(picker);
                    var k = int.TryParse(text, out var i) && i >= 1 && i <= choices.Count ? i - 1 : choices.FindIndex(c => string.Equals(c, text, StringComparison.OrdinalIgnoreCase));
                    if (k < 0)
                        return $"no choice {text}";
                    picker.SelectedIndex = k;
                    return null;
                case "tab":
                    var tabs = Window.Shown.OfType<TabbedPage>().LastOrDefault();
                    if (tabs == null)
                        return "no tabs on the screen";
                    var pages = tabs.Children.ToList();
                    var tab = int.TryParse(rest, out var t) && t >= 1 && t <= pages.Count ? pages[t - 1] : pages.FirstOrDefault(p => string.Equals(TabTitle(p), rest, StringComparison.OrdinalIgnoreCase));
                    if (tab == null)
                        return "no tab " + rest;
                    tabs.CurrentPage = tab;
                    return null;
                case "back":
                    Window.Back();
                    return null;
                case "answer":
                    if (Window.Dialogs.Count == 0)
                        return "no alert open";
                    return Window.Answer(rest) ? null : "no such choice: " + rest;
                case "refresh":
                    var refresh = Visible(Window.Shown.Last()).OfType<RefreshView>().FirstOrDefault();
                    if (refresh == null || !refresh.IsEnabled)
                        return "nothing to refresh here";
                    refresh.IsRefreshing = true;
                    return null;
                case "more":
                    // A RemainingItemsThreshold of -1, the Xamarin.Forms default, means the list
                    // never raises the event, so only lists with a threshold of zero or more count
                    // here.
                    var list = Visible(Window.Shown.Last()).OfType<ItemsView>().FirstOrDefault(v => v.RemainingItemsThreshold >= 0);
                    if (list == null)
                        return "no list that loads more";
                    // Raises the event whenever the command asks for it, regardless of scroll
                    // position. On a device, the renderer raises it only when scrolling brings the
                    // list within RemainingItemsThreshold items of its end.
                    list.SendRemainingItemsThresholdReached();
                    return null;
                case "network":
                    var access = rest == "none" ? Essentials.NetworkAccess.None : Essentials.NetworkAccess.Internet;
                    var profiles = rest == "wifi" ? new[] { Essentials.ConnectionProfile.WiFi } : rest == "cellular" ? new[] { Essentials.ConnectionProfile.Cellular } : new Essentials.ConnectionProfile[0];
                    if (rest != "wifi" && rest != "cellular" && rest != "none")
                        return "network wifi|cellular|none";
                    Essentials.Connectivity.SetNetwork(access, profiles);
                    return null;
                case "theme":
                    if (rest != "light" && rest != "dark")
                        return "theme light|dark";
                    Window.RequestedTheme = rest == "dark" ? OSAppTheme.Dark : OSAppTheme.Light;
                    return null;
                case "tap": case "type": case "enter": case "select": case "pick": case "toggle":
                    return $"cannot {verb} element {args[0]}";
                default:
                    return "unknown command " + verb + " (tap N, type N TEXT, enter N, select N, pick N K, toggle N, tab K, back, refresh, more, answer TEXT, photo PATH, network wifi|cellular|none, theme light|dark, quit)";
            }
        }

        /// <summary>An item that a collection view, carousel or list view shows.</summary>
        sealed class Item
        {
            public View List;
            public object Value;
        }

        static string Select(Item item)
        {
            switch (item.List)
            {
                case CarouselView carousel:
                    carousel.CurrentItem = item.Value;
                    return null;
                case SelectableItemsView selectable when selectable.SelectionMode != SelectionMode.None:
                    selectable.SelectedItem = item.Value;
                    return null;
            }
            return "this list cannot be selected";
        }

        /// <summary>The screen as text (without the start and end lines), numbering what can be acted on.</summary>
        public static string Render() => UiThread.Current.Invoke(() =>
        {
            numbered.Clear();
            var text = new StringBuilder();
            var chain = Window.Shown;
            if (chain.Count == 0)
                return "(blank)\n";
            var page = chain.Last();
            text.AppendLine($"page: {page.GetType().Name}" + (string.IsNullOrEmpty(page.Title) ? "" : $" \"{page.Title}\""));
            text.AppendLine($"resources: {Window.Application?.Resources?.GetType().Name}");
            var tabs = chain.OfType<TabbedPage>().LastOrDefault();
            if (tabs != null)
                text.AppendLine("tabs: " + string.Join(" | ", tabs.Children.Select((p, i) => $"{i + 1} {TabTitle(p)}{(p == tabs.CurrentPage ? "*" : "")}")));
            var items = chain.SelectMany(p => p.ToolbarItems).ToList();
            if (items.Count > 0)
                text.AppendLine("toolbar: " + string.Join("  ", items.Select(i => $"{Number(i)} {i.Text ?? Source(i.IconImageSource)}{(i.IsEnabled ? "" : " (disabled)")}")));
            Print(page, text, "");
            switch (Window.Dialogs.LastOrDefault())
            {
                case AlertArguments alert:
                    text.AppendLine($"alert: {alert.Title}" + (string.IsNullOrEmpty(alert.Message) ? "" : $" - {alert.Message}"));
                    text.AppendLine("  answer: " + string.Join(" | ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null)));
                    break;
                case ActionSheetArguments sheet:
                    text.AppendLine($"action sheet: {sheet.Title}");
                    text.AppendLine("  answer: " + string.Join(" | ", sheet.Buttons.Concat(new[] { sheet.Destruction, sheet.Cancel }).Where(b => b != null)));
                    break;
            }
            return text.ToString();
        }, quiet: true);

        static string Number(object target)
        {
            numbered.Add(target);
            return $"[{numbered.Count}]";
        }

        static string TabTitle(Page page)
        {
            for (var p = page; ; p = (p as NavigationPage)?.RootPage)
                if (p == null || !string.IsNullOrEmpty(p.Title))
                    return p?.Title ?? Source(page.IconImageSource);
        }

        static IEnumerable<Element> Children(Element element) => ((IElementController)element).LogicalChildren;

        static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement v && !v.IsVisible)
                yield break;
            yield return element;
            if (element is ItemsView)
                yield break;
            foreach (var child in Children(element).SelectMany(Visible))
                yield return child;
        }

        static void Print(Element element, StringBuilder text, string indent)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            string Line(string s) => $"{indent}{s}{(element is VisualElement ve && !ve.IsEnabled && !(element is Layout) ? " (disabled)" : "")}";
            switch (element)
            {
                case Page _:
                    break;
                case Label label:
                    var s = label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(span => span.Text)) : label.Text;
                    if (!string.IsNullOrWhiteSpace(s))
                        text.AppendLine(indent + s.Replace("\n", " / ").Replace('\u00a0', ' ').Trim());
                    return;
                case Entry entry:
                    var value = entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text;
                    text.AppendLine(Line($"{Number(entry)} entry \"{entry.Placeholder}\": {value}"));
                    return;
                case Button button:
                    text.AppendLine(Line($"{Number(button)} button {string.Join(" ", new[] { button.Text, Source(button.ImageSource) }.Where(t => !string.IsNullOrEmpty(t)))}"));
                    return;
                case Switch toggle:
                    text.AppendLine(Line($"{Number(toggle)} switch {(toggle.IsToggled ? "on" : "off")}"));
                    return;
                case Slider slider:
                    text.AppendLine(Line($"{Number(slider)} slider {slider.Value:0.##} ({slider.Minimum:0.##}..{slider.Maximum:0.##})"));
                    return;
                case Picker picker:
                    var choices = Choices(picker);
                    text.AppendLine(Line($"{Number(picker)} picker \"{picker.Title}\": {(picker.SelectedIndex >= 0 && picker.SelectedIndex < choices.Count ? choices[picker.SelectedIndex] : "")}"));
                    text.AppendLine(indent + "  choices: " + string.Join(" | ", choices.Select((c, i) => $"{i + 1} {c}")));
                    return;
                case ActivityIndicator spinner:
                    if (spinner.IsRunning)
                        text.AppendLine(indent + "activity indicator running");
                    return;
                case Image image:
                    if (!string.IsNullOrEmpty(Source(image.Source)))
                        text.AppendLine(indent + "image " + Source(image.Source));
                    return;
                case RefreshView refresh:
                    if (refresh.IsRefreshing)
                        text.AppendLine(indent + "refreshing");
                    break;
                case ItemsView itemsView:
                    PrintItems(itemsView, itemsView.ItemsSource, text, indent);
                    return;
                case ListView listView:
                    PrintItems(listView, listView.ItemsSource, text, indent);
                    return;
                case BoxView _:
                    return;
            }
            var type = element.GetType();
            if (type.Name == "CachedImage")
            {
                var source = Source(type.GetProperty("Source")?.GetValue(element) as ImageSource);
                if (!string.IsNullOrEmpty(source))
                    text.AppendLine(indent + "image " + source);
            }
            else if (type.GetProperty("ImageFile") is var file && file != null)
                text.AppendLine(indent + "canvas " + (file.GetValue(element) ?? "(not painted)"));
            else if (element is View && !(element is Layout) && type.Assembly != typeof(View).Assembly && !Children(element).Any())
                text.AppendLine(indent + type.Name);
            foreach (var child in Children(element))
                Print(child, text, indent);
        }

        static void PrintItems(View list, IEnumerable source, StringBuilder text, string indent)
        {
            var values = source?.Cast<object>().ToList() ?? new List<object>();
            if (values.Count == 0)
            {
                if (list is ItemsView itemsView && itemsView.EmptyView is View empty)
                    Print(empty, text, indent);
                return;
            }
            var template = list is ItemsView v ? v.ItemTemplate : ((ListView)list).ItemTemplate;
            var current = (list as CarouselView)?.CurrentItem;
            for (int i = 0; i < values.Count; i++)
            {
                var content = new StringBuilder();
                var start = numbered.Count;
                var made = template.CreateContent();
                var view = made is ViewCell cell ? cell.View : made as Element;
                if (view != null)
                {
                    view.BindingContext = values[i];
                    Print(view, content, "");
                }
                numbered.RemoveRange(start, numbered.Count - start);
                var parts = content.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
                var mark = values[i] != null && values[i] == current ? " (current)" : "";
                text.AppendLine($"{indent}{Number(new Item { List = list, Value = values[i] })} item{mark}: {string.Join(" | ", parts)}");
            }
        }

        static List<string> Choices(Picker picker) => picker.Items.ToList();

        static string Source(ImageSource source) => source switch
        {
            null => "",
            FileImageSource file => file.File,
            UriImageSource uri => uri.Uri?.ToString(),
            FontImageSource font => string.Concat(font.Glyph?.EnumerateRunes().Select(r => $"U+{r.Value:X4}") ?? new string[0]),
            StreamImageSource _ => "(picture)",
            _ => source.GetType().Name,
        };
    }
}
