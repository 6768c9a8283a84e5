// Stand-in for the Android platform's renderers: instead of drawing, writes the page on top as text lines and
// numbers everything a finger can act on ([1], [2] ...), keeping what each number does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace Android
{
    /// <summary>Something numbered on the screen: what `tap N` and `type N TEXT` do to it.</summary>
    internal sealed class Target
    {
        public Action Tap;
        public Action<string> Type;
    }

    internal sealed class Screen
    {
        readonly StringBuilder sb = new StringBuilder();
        int depth;
        public readonly List<Target> Targets = new List<Target>();
        public readonly List<(SwipeDirection Direction, Action Swipe)> Swipes = new List<(SwipeDirection, Action)>();
        public string Text => sb.ToString();

        static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> realized = new ConditionalWeakTable<ItemsView, Dictionary<object, View>>();

        int Number(Action tap, Action<string> type = null)
        {
            Targets.Add(new Target { Tap = tap, Type = type });
            return Targets.Count;
        }

        void Line(string text)
        {
            foreach (var l in text.Split('\n'))
                sb.Append(' ', depth * 2).Append(l.TrimEnd('\r')).Append('\n');
        }

        /// <summary>Writes head, then the body one level in.
        /// Without numbered things in it, the body is joined to the head on one line (" | " between its lines).</summary>
        void Block(string head, Action body)
        {
            int start = sb.Length, targets = Targets.Count;
            depth++;
            body();
            depth--;
            var inner = sb.ToString(start, sb.Length - start);
            var lines = inner.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            sb.Length = start;
            if (Targets.Count == targets || lines.Length <= 1) Line(head + " " + string.Join(" | ", lines.Select(l => l.Trim())));
            else { Line(head); sb.Append(inner); }
        }

        public void Dialog(Dialog d)
        {
            Line("== " + d.Kind + (string.IsNullOrEmpty(d.Title) ? "" : ": " + d.Title) + " ==");
            if (!string.IsNullOrEmpty(d.Message)) Line(d.Message);
            if (d.Prompt != null)
            {
                var p = d.Prompt;
                Line($"[{Number(null, t => p.Text = t)}] entry: \"{p.Text}\"" + (string.IsNullOrEmpty(p.Placeholder) ? "" : $" ({p.Placeholder})"));
            }
            foreach (var c in d.Choices) Line($"[{Number(c.Choose)}] {c.Label}");
        }

        /// <summary>Writes a page: the containers' tabs, then the shown page's title, toolbar and content.</summary>
        public void Page(IReadOnlyList<Page> chain, string note)
        {
            foreach (var container in chain)
            {
                if (container is TabbedPage || container is CarouselPage)
                {
                    var children = container is TabbedPage tp ? tp.Children.Cast<Page>().ToList() : ((CarouselPage)container).Children.Cast<Page>().ToList();
                    var tabs = new List<string>();
                    for (int i = 0; i < children.Count; i++)
                    {
                        var child = children[i];
                        int n = Number(() => SetCurrent(container, child));
                        tabs.Add($"[{n}] {Name(child)}" + (chain.Contains(child) ? "*" : ""));
                    }
                    if (container is CarouselPage cp)
                    {
                        int at = children.FindIndex(c => chain.Contains(c));
                        Swipes.Add((SwipeDirection.Left, () => { if (at + 1 < children.Count) cp.CurrentPage = (ContentPage)children[at + 1]; }));
                        Swipes.Add((SwipeDirection.Right, () => { if (at > 0) cp.CurrentPage = (ContentPage)children[at - 1]; }));
                    }
                    Line("tabs: " + string.Join("  ", tabs));
                }
            }
            var page = chain[chain.Count - 1];
            var marks = (chain.OfType<NavigationPage>().Any(n => n.Navigation.NavigationStack.Count > 1) ? " (back)" : "")
                + (chain.OfType<FlyoutPage>().Any() ? " (menu)" : "") + (page.IsBusy ? " (busy)" : "");
            Line("== " + (note ?? "") + Name(page) + " ==" + marks);
            var toolbar = chain.SelectMany(p => p.ToolbarItems).Where(t => t.IsEnabled).ToList();
            foreach (var item in toolbar)
                Line($"[{Number(() => ((IMenuItemController)item).Activate())}] (toolbar) {item.Text ?? Image(item.IconImageSource)}");
            if (page is ContentPage cpage) Element(cpage.Content);
            else foreach (var child in page.LogicalChildren) Element(child);
        }

        static string Name(Page p) => string.IsNullOrEmpty(p.Title) ? "[" + p.GetType().Name + "]" : p.Title;

        static void SetCurrent(Page container, Page child)
        {
            if (container is TabbedPage tp) tp.CurrentPage = child;
            else if (container is CarouselPage cp) cp.CurrentPage = (ContentPage)child;
        }

        public void Element(Element e)
        {
            if (e == null) return;
            if (e is VisualElement ve && !ve.IsVisible) return;
            if (e is View v)
            {
                foreach (var s in v.GestureRecognizers.OfType<SwipeGestureRecognizer>())
                    foreach (SwipeDirection d in new[] { SwipeDirection.Left, SwipeDirection.Right, SwipeDirection.Up, SwipeDirection.Down })
                        if ((s.Direction & d) != 0) { var dir = d; Swipes.Add((dir, () => s.SendSwiped(v, dir))); }
                var taps = v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                if (taps.Count > 0 && v.IsEnabled)
                {
                    int n = Number(() => { foreach (var t in taps) t.SendTapped(v); });
                    Block($"[{n}]", () => Inner(e));
                    return;
                }
            }
            Inner(e);
        }

        void Inner(Element e)
        {
            switch (e)
            {
                case Label l:
                    var text = l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text;
                    if (!string.IsNullOrEmpty(text)) Line(text);
                    return;
                case Button b:
                    Line($"[{Number(b.SendClicked)}] ({b.Text ?? Image(b.ImageSource)})" + Disabled(b));
                    return;
                case ImageButton ib:
                    Line($"[{Number(ib.SendClicked)}] (image button: {Image(ib.Source)})" + Disabled(ib));
                    return;
                case SearchBar sb:
                    Line($"[{Number(sb.OnSearchButtonPressed, t => sb.Text = t)}] search: \"{sb.Text}\"" + Hint(sb.Placeholder));
                    return;
                case Entry en:
                    // Typing does not look at IsEnabled, so text can be put into a disabled entry
                    // here and the line only gets the (disabled) note, while on Android a disabled
                    // text field takes no input; the editor, switch and checkbox lines below act
                    // the same way.
                    Line($"[{Number(null, t => en.Text = t)}] entry: \"{(en.IsPassword ? new string('*', en.Text?.Length ?? 0) : en.Text)}\"" + Hint(en.Placeholder) + Disabled(en));
                    return;
                case Editor ed:
                    Line($"[{Number(null, t => ed.Text = t)}] editor: \"{ed.Text}\"" + Hint(ed.Placeholder) + Disabled(ed));
                    return;
                case Switch sw:
                    Line($"[{Number(() => sw.IsToggled = !sw.IsToggled)}] switch: " + (sw.IsToggled ? "on" : "off") + Disabled(sw));
                    return;
                case CheckBox cb:
                    Line($"[{Number(() => cb.IsChecked = !cb.IsChecked)}] checkbox: " + (cb.IsChecked ? "[x]" : "[ ]") + Disabled(cb));
                    return;
                case Picker pk:
                    Line($"[{Number(null, t => Pick(pk, t))}] picker: {pk.Title}: {pk.SelectedItem}  (choices: {string.Join(" | ", Choices(pk))})");
                    return;
                case ActivityIndicator ai:
                    if (ai.IsRunning) Line("(busy...)");
                    return;
                case WebView wv:
                    if (followed.TryGetValue(wv, out var to) && to.Item1 == wv.Source) Line("web: " + to.Item2);
                    else if (wv.Source is HtmlWebViewSource html) Line(HtmlText(html.Html, wv));
                    else if (wv.Source is UrlWebViewSource url) Line("web: " + url.Url);
                    else if (wv.GetType().GetProperty("Uri")?.GetValue(wv) is string document) Line("pdf: " + document);
                    return;
                case Image img:
                    Line("image: " + Image(img.Source));
                    return;
                case ListView lv:
                    ListView(lv);
                    return;
                case CarouselView cv:
                    Carousel(cv);
                    return;
                case ItemsView iv:
                    Items(iv);
                    return;
            }
            // Other views (an image view of a plug-in, layouts, content views, scroll views, frames): a Source that is
            // an image, then the children.
            var source = e.GetType().GetProperty("Source");
            if (source != null && typeof(ImageSource).IsAssignableFrom(source.PropertyType))
                Line("image: " + Image((ImageSource)source.GetValue(e)));
            foreach (var child in e.LogicalChildren) Element(child);
        }

        static string Disabled(VisualElement v) => v.IsEnabled ? "" : " (disabled)";
        static string Hint(string placeholder) => string.IsNullOrEmpty(placeholder) ? "" : $" ({placeholder})";

        static IEnumerable<string> Choices(Picker p) =>
            p.ItemsSource != null ? p.ItemsSource.Cast<object>().Select(o => p.ItemDisplayBinding == null ? o?.ToString() : o?.ToString()) : p.Items;

        static void Pick(Picker p, string t)
        {
            var choices = Choices(p).ToList();
            int i = choices.IndexOf(t);
            if (i < 0 && int.TryParse(t, out var n)) i = n - 1;
            if (i < 0 || i >= choices.Count) throw new ArgumentException("no such choice: " + t);
            p.SelectedIndex = i;
        }

        public static string Image(ImageSource s) => s switch
        {
            null => "(none)",
            FileImageSource f => f.File,
            UriImageSource u => u.Uri?.ToString(),
            FontImageSource g => "glyph " + g.Glyph,
            StreamImageSource _ => "(stream)",
            _ => s.ToString(),
        };

        string HtmlText(string html, WebView wv)
        {
            if (string.IsNullOrEmpty(html)) return "";
            var s = Regex.Replace(html, @"<(script|style|head)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            // Each link on a line of its own: its text, else its image's alt text, else its address.
            s = Regex.Replace(s, @"<a\s[^>]*?href\s*=\s*(""[^""]*""|'[^']*')[^>]*>(.*?)</a>", m =>
            {
                var href = m.Groups[1].Value.Trim('"', '\'');
                var text = Regex.Replace(m.Groups[2].Value, @"<[^>]*>|\s+", " ").Trim();
                var alt = Regex.Match(m.Groups[2].Value, @"alt\s*=\s*""([^""]*)""");
                return $"\n[{Number(() => Follow(wv, WebUtility.HtmlDecode(href)))}] link: {(text.Length > 0 ? text : alt.Success ? alt.Groups[1].Value : href)}\n";
            }, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<(br|/p|/div|/h\d|/li|/tr|/title)[^>]*>", "\n", RegexOptions.IgnoreCase);
            s = WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", ""));
            var lines = s.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0);
            return string.Join("\n", lines);
        }

        /// <summary>Web views that followed a tapped link: the source they showed and the address they show since.</summary>
        static readonly ConditionalWeakTable<WebView, Tuple<WebViewSource, string>> followed = new ConditionalWeakTable<WebView, Tuple<WebViewSource, string>>();

        /// <summary>A tapped link, as Android's web view has it: the app's web views (MXWebView, MXCustomPdfWebView)
        /// report it through SendLinkClicked; any other raises Navigating and shows the address unless cancelled.</summary>
        static void Follow(WebView wv, string href)
        {
            var report = wv.GetType().GetMethod("SendLinkClicked", new[] { typeof(string) });
            if (report != null) { ((Action<string>)report.CreateDelegate(typeof(Action<string>), wv))(href); return; }
            var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = href }, href);
            wv.SendNavigating(args);
            if (!args.Cancel) followed.AddOrUpdate(wv, Tuple.Create(wv.Source, href));
        }

        void ListView(ListView lv)
        {
            if (lv.Header is View header) Element(header); else if (lv.Header != null) Line(lv.Header.ToString());
            var items = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
            if (lv.IsGroupingEnabled)
                for (int g = 0; g < items.Count; g++)
                {
                    var group = items.GetGroup(g);
                    Block("--", () => Cell(group.HeaderContent));
                    for (int i = 0; i < group.Count; i++)
                    {
                        int gi = g, ii = i; var cell = group[i];
                        Row(() => lv.NotifyRowTapped(gi, ii, cell), lv.SelectedItem != null && Equals(lv.SelectedItem, cell.BindingContext), () => Cell(cell));
                    }
                }
            else
                for (int i = 0; i < items.Count; i++)
                {
                    int ii = i; var cell = items[i];
                    Row(() => lv.NotifyRowTapped(ii, cell), lv.SelectedItem != null && Equals(lv.SelectedItem, cell.BindingContext), () => Cell(cell));
                }
            if (lv.Footer is View footer) Element(footer); else if (lv.Footer != null) Line(lv.Footer.ToString());
        }

        void Row(Action tap, bool selected, Action body)
        {
            int n = Number(tap);
            Block($"[{n}]{(selected ? "*" : "")} row:", body);
        }

        void Cell(Cell cell)
        {
            if (cell is ImageCell ic) Line("image: " + Image(ic.ImageSource));
            switch (cell)
            {
                case TextCell tc:
                    if (!string.IsNullOrEmpty(tc.Text)) Line(tc.Text);
                    if (!string.IsNullOrEmpty(tc.Detail)) Line(tc.Detail);
                    break;
                case SwitchCell sc:
                    Line($"[{Number(() => sc.On = !sc.On)}] switch: {sc.Text}: " + (sc.On ? "on" : "off"));
                    break;
                case EntryCell ec:
                    Line($"[{Number(null, t => ec.Text = t)}] entry: {ec.Label} \"{ec.Text}\"" + Hint(ec.Placeholder));
                    break;
                case ViewCell vc:
                    Element(vc.View);
                    break;
            }
        }

        View Realize(ItemsView iv, object item, Dictionary<object, View> cache)
        {
            var key = item ?? typeof(Screen);
            if (cache.TryGetValue(key, out var view)) return view;
            var template = iv.ItemTemplate is DataTemplateSelector sel ? sel.SelectTemplate(item, iv) : iv.ItemTemplate;
            var content = template?.CreateContent();
            view = content as View ?? (content as ViewCell)?.View ?? new Label { Text = item?.ToString() };
            view.BindingContext = item;
            iv.AddLogicalChild(view);
            cache[key] = view;
            return view;
        }

        Dictionary<object, View> Cache(ItemsView iv) => realized.GetValue(iv, _ => new Dictionary<object, View>());

        void EmptyView(ItemsView iv)
        {
            if (iv.EmptyView is View ev) Element(ev); else if (iv.EmptyView != null) Line(iv.EmptyView.ToString());
        }

        void Items(ItemsView iv)
        {
            var cache = Cache(iv);
            var items = iv.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            if (items.Count == 0) { EmptyView(iv); return; }
            var groups = iv is GroupableItemsView g && g.IsGrouped
                ? items.Select(grp => (Header: grp, Items: (grp as IEnumerable)?.Cast<object>().ToList() ?? new List<object>())).ToList()
                : new List<(object Header, List<object> Items)> { (null, items) };
            var selectable = iv as SelectableItemsView;
            foreach (var (header, groupItems) in groups)
            {
                if (header != null) Line("-- " + header + " --");
                foreach (var item in groupItems)
                {
                    var view = Realize(iv, item, cache);
                    if (selectable == null || selectable.SelectionMode == SelectionMode.None) { Element(view); continue; }
                    bool selected = selectable.SelectionMode == SelectionMode.Single ? Equals(selectable.SelectedItem, item) : selectable.SelectedItems.Contains(item);
                    Row(() =>
                    {
                        if (selectable.SelectionMode == SelectionMode.Single) selectable.SelectedItem = item;
                        else if (selectable.SelectedItems.Contains(item)) selectable.SelectedItems.Remove(item);
                        else selectable.SelectedItems.Add(item);
                    }, selected, () => Element(view));
                }
            }
            foreach (var stale in cache.Keys.Where(k => !groups.Any(gr => gr.Items.Contains(Equals(k, typeof(Screen)) ? null : k))).ToList())
                cache.Remove(stale);
        }

        void Carousel(CarouselView cv)
        {
            var items = cv.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            if (items.Count == 0) { EmptyView(cv); return; }
            int at = Math.Max(0, Math.Min(cv.Position, items.Count - 1));
            void Go(int to)
            {
                if (to < 0 || to >= items.Count) return;
                cv.Position = to;
                if (!Equals(cv.CurrentItem, items[to])) cv.CurrentItem = items[to];
            }
            if (cv.IsSwipeEnabled)
            {
                Swipes.Add((SwipeDirection.Left, () => Go(at + 1)));
                Swipes.Add((SwipeDirection.Right, () => Go(at - 1)));
            }
            Line($"carousel {at + 1}/{items.Count} (swipe left/right)");
            Element(Realize(cv, items[at], Cache(cv)));
        }
    }
}
