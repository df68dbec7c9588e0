// Stand-in for the phone's touch screen: prints the current page (texts, entries, buttons, list
// items, alerts), numbers each thing that can be touched, and carries out typed commands on it.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using CommunityToolkit.Maui.Behaviors;
using MideVik.Controls;

namespace Stubs.Host;

public sealed class TextScreen
{
    public const string Help = "commands: tap|hold|press|release <n or text>, type <n or text> = <value>, back, ok, cancel, sleep, resume, wait <seconds>, show, quit";

    sealed class Target
    {
        public string Text;
        public bool Enabled;
        public Action Tap, Hold, Press, Release;
        public Action<string> Type;
    }

    readonly Phone phone;
    readonly ConditionalWeakTable<object, Dictionary<DataTemplate, View>> realized = new();
    List<Target> targets = new();
    StringBuilder output;

    internal TextScreen(Phone phone) { this.phone = phone; }

    /// <summary>The current page as text, with its touchable things numbered.</summary>
    public Task<string> Render() => phone.OnMain(RenderOnMain);

    /// <summary>Carries out one command; returns what the screen says back, or null.</summary>
    public async Task<string> Execute(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return null;
        string verb = parts[0].ToLowerInvariant(), argument = parts.Length > 1 ? parts[1].Trim() : "";
        switch (verb)
        {
            case "show": return null;
            case "back": await phone.Back(); return null;
            case "ok": return phone.Answer(true) ? null : "no alert";
            case "cancel": return phone.Answer(false) ? null : "no alert with a cancel button";
            case "sleep": await phone.Sleep(); return null;
            case "resume": await phone.Resume(); return null;
            case "wait": await Task.Delay(TimeSpan.FromSeconds(double.Parse(argument))); return null;
        }

        string value = null;
        if (verb == "type")
        {
            int equals = argument.IndexOf('=');
            if (equals < 0)
                return "type <n or text> = <value>";
            value = argument[(equals + 1)..].Trim();
            argument = argument[..equals].Trim();
        }
        return await phone.OnMain(() =>
        {
            RenderOnMain();
            if (phone.TopDialog != null)
                return "answer the alert first (ok or cancel)";
            var target = Find(argument);
            if (target == null)
                return "nothing to touch: " + argument;
            if (!target.Enabled)
                return "disabled: " + target.Text;
            Action action = verb switch
            {
                "tap" => target.Tap,
                "hold" => target.Hold,
                "press" => target.Press,
                "release" => target.Release,
                "type" => target.Type == null ? null : () => target.Type(value),
                _ => null,
            };
            if (action == null)
                return $"can't {verb}: {target.Text}";
            action();
            return null;
        });
    }

    Target Find(string argument)
    {
        if (int.TryParse(argument, out int number))
            return number >= 1 && number <= targets.Count ? targets[number - 1] : null;
        return targets.FirstOrDefault(t => t.Text.Equals(argument, StringComparison.OrdinalIgnoreCase))
            ?? targets.FirstOrDefault(t => t.Text.Contains(argument, StringComparison.OrdinalIgnoreCase));
    }

    string RenderOnMain()
    {
        targets = new List<Target>();
        output = new StringBuilder();
        var page = Shell.Current?.CurrentPage ?? phone.Window.Page;
        var requested = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity?.RequestedOrientation ?? Android.Content.PM.ScreenOrientation.Unspecified;
        string orientation = requested is Android.Content.PM.ScreenOrientation.Portrait or Android.Content.PM.ScreenOrientation.Landscape ? $" (screen locked: {requested})" : "";
        output.AppendLine($"=== {page?.GetType().Name} ==={orientation}");
        if (page is ContentPage contentPage)
        {
            if (Shell.GetTitleView(contentPage) is View titleView)
                Walk(titleView, true, false);
            Walk(contentPage.Content, true, false);
        }
        var dialog = phone.TopDialog;
        if (dialog != null)
            output.AppendLine($"*** {dialog.Title} {dialog.Message}".Replace("***  ", "*** ").TrimEnd() + $"  [ok: {dialog.Accept ?? dialog.Cancel}]"
                + (dialog.Accept != null && dialog.Cancel != null ? $" [cancel: {dialog.Cancel}]" : ""));
        return output.ToString();
    }

    /// <summary>
    /// Prints the element and what it holds. Inside a touchable container only the touchable
    /// things are printed, since the container's line already shows its texts.
    /// </summary>
    void Walk(Element element, bool enabled, bool touchablesOnly)
    {
        if (element is VisualElement visual)
        {
            if (!visual.IsVisible)
                return;
            enabled &= visual.IsEnabled;
        }

        var view = element as View;
        // Only the first TapGestureRecognizer counts here, and its NumberOfTapsRequired is not
        // checked, so one tap command fires a recognizer that on a phone needs two taps; other
        // gesture recognizers are ignored.
        var tap = view?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
        var touch = (element as VisualElement)?.Behaviors.OfType<TouchBehavior>().FirstOrDefault();
        if ((tap != null || touch != null) && element is not Label)
        {
            Add(string.Join(" | ", Texts(element)), enabled, tap: () => { touch?.HandleTap(); SendTapped(tap, view); },
                hold: touch == null ? null : touch.HandleLongPress);
            touchablesOnly = true;
        }

        switch (element)
        {
            case Label label:
                WriteLabel(label, tap, enabled, touchablesOnly);
                return;
            case CustomButton customButton:
                Add($"<{Source(customButton.Source)}> (press and release)", enabled,
                    press: () => { ((IImageButton)customButton).Pressed(); customButton.OnPressed(); },
                    release: () => { ((IImageButton)customButton).Released(); customButton.OnReleased(); });
                return;
            case ImageButton imageButton:
                Add($"<{Source(imageButton.Source)}>", enabled, tap: () => { ((IImageButton)imageButton).Pressed(); ((IImageButton)imageButton).Released(); ((IImageButton)imageButton).Clicked(); });
                return;
            case Button button:
                Add($"({ButtonText(button.Text)})", enabled, tap: () => { ((IButton)button).Pressed(); ((IButton)button).Released(); ((IButton)button).Clicked(); },
                    press: ((IButton)button).Pressed, release: ((IButton)button).Released);
                return;
            case RadioButton radio:
                Add($"({(radio.IsChecked ? "o" : " ")}) {radio.Content}", enabled, tap: () => radio.IsChecked = true);
                return;
            case Entry entry:
                // Typing sets Text in one step, so TextChanged fires once with the whole value,
                // where a phone keyboard raises it for each character; Completed is not raised.
                Add($"[{entry.Text}] {entry.Placeholder}".TrimEnd(), enabled, type: text => entry.Text = text);
                return;
            case Image image when !touchablesOnly:
                Line($"<{Source(image.Source)}>");
                return;
            case ProgressBar progressBar when !touchablesOnly:
                Line($"progress {progressBar.Progress:P0}");
                return;
            case WebView webView when !touchablesOnly:
                Line($"web page: {(webView.Source as UrlWebViewSource)?.Url}");
                return;
            case ItemsView itemsView:
                foreach (var item in Items(itemsView))
                    Walk(item, enabled, touchablesOnly);
                return;
        }
        foreach (var child in Children(element))
            Walk(child, enabled, touchablesOnly);
    }

    static IEnumerable<Element> Children(Element element) => element switch
    {
        Layout layout => layout.Children.OfType<Element>(),
        ContentView contentView => new[] { contentView.Content },
        Border border => new[] { border.Content },
        ScrollView scrollView => new[] { scrollView.Content },
        _ => Enumerable.Empty<Element>(),
    };

    /// <summary>The visible texts and images inside an element, for a touchable container's line.</summary>
    IEnumerable<string> Texts(Element element)
    {
        if (element is VisualElement { IsVisible: false })
            yield break;
        string own = element switch
        {
            Label label => Clean(label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text),
            Image image => Source(image.Source),
            _ => null,
        };
        if (!string.IsNullOrWhiteSpace(own))
            yield return own.Trim();
        foreach (var child in Children(element).Where(c => c != null))
            foreach (var text in Texts(child))
                yield return text;
    }

    void WriteLabel(Label label, TapGestureRecognizer tap, bool enabled, bool touchablesOnly)
    {
        if (label.FormattedText == null)
        {
            string text = Clean(label.Text);
            if (tap != null)
                Add(text, enabled, tap: () => SendTapped(tap, label));
            else if (!touchablesOnly && !string.IsNullOrWhiteSpace(text))
                Line(text);
            return;
        }
        // Spans with their own gesture are touched one by one.
        var line = new StringBuilder();
        foreach (var span in label.FormattedText.Spans)
        {
            var spanTap = span.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            if (spanTap != null)
            {
                targets.Add(new Target { Text = Clean(span.Text), Enabled = enabled, Tap = () => SendTapped(spanTap, label) });
                line.Append($" [{targets.Count}] ");
            }
            line.Append(Clean(span.Text));
        }
        if (!touchablesOnly || label.FormattedText.Spans.Any(s => s.GestureRecognizers.Count > 0))
            Line(line.ToString());
    }

    /// <summary>Makes the views of a list's items from its templates, as the renderer would, and keeps them.</summary>
    IEnumerable<View> Items(ItemsView itemsView)
    {
        // Every item gets a view at once here, unlike MAUI's Android CollectionView, which makes
        // views only for the rows near the screen and recycles them as the list scrolls.
        var source = itemsView.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
        // Only a string EmptyView is shown here, while MAUI also shows an EmptyView that is itself
        // a view.
        if (source.Count == 0 && itemsView.EmptyView is string empty)
            yield return new Label { Text = empty };
        var grouped = itemsView as GroupableItemsView;
        foreach (var item in source)
        {
            if (grouped?.IsGrouped == true)
            {
                // Group footers are never shown here, while MAUI's grouped list also shows
                // GroupFooterTemplate after each group's items.
                if (grouped.GroupHeaderTemplate != null)
                    yield return Realize(itemsView, grouped.GroupHeaderTemplate, item);
                foreach (var child in ((IEnumerable)item).Cast<object>())
                    yield return Realize(itemsView, itemsView.ItemTemplate, child);
            }
            else
            {
                yield return Realize(itemsView, itemsView.ItemTemplate, item);
            }
        }
    }

    View Realize(ItemsView itemsView, DataTemplate template, object item)
    {
        if (template is DataTemplateSelector selector)
            template = selector.SelectTemplate(item, itemsView);
        if (template == null)
            return new Label { Text = item?.ToString() };
        // Each item keeps its own view per template for as long as the item lives, so a view's
        // state survives from one render to the next; MAUI's list instead recycles views and
        // rebinds them to other items.
        var views = realized.GetOrCreateValue(item);
        if (!views.TryGetValue(template, out var view))
        {
            view = (View)template.CreateContent();
            view.Parent = itemsView;
            view.BindingContext = item;
            views[template] = view;
        }
        return view;
    }

    static void SendTapped(TapGestureRecognizer tap, View view)
    {
        if (tap == null)
            return;
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(tap, new object[] { view, null });
    }

    void Add(string text, bool enabled, Action tap = null, Action hold = null, Action press = null, Action release = null, Action<string> type = null)
    {
        targets.Add(new Target { Text = text, Enabled = enabled, Tap = tap, Hold = hold, Press = press, Release = release, Type = type });
        Line($"[{targets.Count}] {text}" + (enabled ? "" : " (disabled)"));
    }

    void Line(string text) => output.AppendLine(text);

    static string Source(ImageSource source) => (source as FileImageSource)?.File ?? "";

    /// <summary>A button's text, or the code of its icon-font glyph when it shows only an icon.</summary>
    static string ButtonText(string text) =>
        Clean(text) is { Length: > 0 } clean ? clean : string.Join(" ", (text ?? "").Select(c => $"U+{(int)c:X4}"));

    /// <summary>Drops icon-font glyphs (private use characters), which a text screen can't show.</summary>
    static string Clean(string text) => new string((text ?? "").Where(c => c < '\ue000' || c > '\uf8ff').ToArray()).Trim();
}
