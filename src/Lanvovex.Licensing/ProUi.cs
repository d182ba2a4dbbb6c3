/*
 * Builds WPF controls in code with one shared look, resolving each color or style by key from the
 * application's resources and falling back to a hard-coded hex color or the default style when the
 * key is missing. Page stacks a title, an optional intro and caller-supplied children, such as
 * rows, pills, facts, charts and buttons made by the other factories. Chart draws itself on load
 * and on resize and keeps its draw routine in the border's Tag, which Redraw calls later.
 * RunWithStatus runs work off the UI thread, shows progress and the result in a TextBlock, and
 * disables the given buttons while it runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Lanvovex.Licensing;

/// <summary>A shared palette and tiny control factory so every Pro surface looks identical: near-black
/// panels, one indigo accent, hairline dividers, rounded corners. Avoids repeating XAML theming per
/// page and keeps "what do the knobs mean" consistent.</summary>
public static class ProUi
{
    /// <summary>
    /// Falls back when there is no Application, the key is missing, or the resource is not a Brush;
    /// the fallback string is parsed into a new brush on every such call.
    /// </summary>
    public static Brush Brush(string key, string fallback = "#E8E6E1")
        => (Application.Current?.TryFindResource(key) as Brush) ?? (Brush)new BrushConverter().ConvertFromString(fallback)!;

    /// <summary>
    /// A null result leaves the control with its default style, so callers keep working without the
    /// shared theme.
    /// </summary>
    private static Style? StyleOf(string key) => Application.Current?.TryFindResource(key) as Style;

    public static StackPanel Page(string title, string intro, params UIElement[] children)
    {
        // MaxWidth 780 limits line length on wide windows, and left alignment stops the page from
        // centering.
        var panel = new StackPanel { Margin = new Thickness(36, 22, 36, 0), MaxWidth = 780, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 15 });
        // The intro is skipped when it is null or empty, so no blank muted line is added.
        if (!string.IsNullOrEmpty(intro))
            panel.Children.Add(Muted(intro, new Thickness(0, 6, 0, 0)));
        // Children are added after the title and intro, in argument order.
        foreach (var c in children) panel.Children.Add(c);
        return panel;
    }

    /// <summary>
    /// The 26-pixel top margin gives a visible gap before each group of rows.
    /// </summary>
    public static TextBlock Section(string text)
        => new TextBlock { Text = text, FontSize = 12, Foreground = Brush("FaintBrush", "#55534F"), Margin = new Thickness(0, 26, 0, 8) };

    public static TextBlock Body(string text, Thickness? margin = null)
        => new() { Text = text, TextWrapping = TextWrapping.Wrap, LineHeight = 22, Margin = margin ?? new Thickness(0, 4, 0, 0) };

    /// <summary>
    /// Muted is also the base for Colored, so Good, Warn and Bad share its size, wrapping and
    /// margin.
    /// </summary>
    public static TextBlock Muted(string text, Thickness? margin = null)
        => new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Foreground = Brush("MutedBrush", "#8F8C86"), Margin = margin ?? new Thickness(0, 4, 0, 0) };

    /// <summary>
    /// Only the foreground is replaced, so status text matches the muted layout but uses a theme
    /// color.
    /// </summary>
    public static TextBlock Colored(string text, string brushKey, string fallback, Thickness? margin = null)
    {
        var t = Muted(text, margin);
        t.Foreground = Brush(brushKey, fallback);
        return t;
    }

    public static TextBlock Good(string text, Thickness? margin = null) => Colored(text, "SuccessBrush", "#9BE38F", margin);
    public static TextBlock Warn(string text, Thickness? margin = null) => Colored(text, "WarnBrush", "#F2C46B", margin);
    public static TextBlock Bad(string text, Thickness? margin = null) => Colored(text, "DangerBrush", "#FF8F7A", margin);

    /// <summary>
    /// The 8-pixel right margin spaces the buttons placed side by side by Buttons.
    /// </summary>
    public static Button Primary(string text, Action onClick, double marginTop = 0)
    {
        var b = new Button { Content = text, Style = StyleOf("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left,
                              Margin = new Thickness(0, marginTop, 8, 0) };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Same as Primary except for the style key.
    /// </summary>
    public static Button Ghost(string text, Action onClick, double marginTop = 0)
    {
        var b = new Button { Content = text, Style = StyleOf("GhostButton"), HorizontalAlignment = HorizontalAlignment.Left,
                              Margin = new Thickness(0, marginTop, 8, 0) };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// A WrapPanel moves buttons onto a new line when the page is too narrow.
    /// </summary>
    public static WrapPanel Buttons(params Button[] buttons)
    {
        var p = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var b in buttons) p.Children.Add(b);
        return p;
    }

    /// <summary>
    /// A NaN width lets the box size itself to its content.
    /// </summary>
    public static TextBox Field(string text = "", double width = double.NaN)
    {
        var t = new TextBox { Text = text, Style = StyleOf("FieldBox"), Width = width, HorizontalAlignment = HorizontalAlignment.Left };
        // When the FieldBox style is missing, these inline values stand in for it.
        if (StyleOf("FieldBox") is null)
        {
            // Fallback styling if the shared style isn't present.
            t.Height = 32; t.Padding = new Thickness(8, 0, 8, 0); t.VerticalContentAlignment = VerticalAlignment.Center;
            t.Background = Brushes.Transparent; t.Foreground = Brush("TextBrush", "#E8E6E1");
            t.BorderBrush = Brush("LineStrongBrush", "#33333A"); t.CaretBrush = Brush("TextBrush", "#E8E6E1");
        }
        return t;
    }

    /// <summary>A full-width hairline-separated setting row: title + detail on the left, any <paramref name="right"/>
    /// element on the right, and an optional indigo tag — for "what this does / what it costs" lists.</summary>
    public static Border Row(string title, string? detail = null, UIElement? right = null, string? tag = null)
    {
        // Column 0 takes all the remaining width and column 1 sizes to the right element, so
        // controls line up on the right edge.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The 24-pixel right margin keeps wrapped text away from the right-hand control.
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 24, 0) };
        stack.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(detail))
            stack.Children.Add(new TextBlock { Text = detail, FontSize = 12, Foreground = Brush("MutedBrush", "#8F8C86"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
        if (!string.IsNullOrEmpty(tag))
            stack.Children.Add(new TextBlock { Text = tag, FontSize = 11.5, Foreground = Brush("AccentBrush", "#7C7AFF"), Margin = new Thickness(0, 4, 0, 0) });
        grid.Children.Add(stack);

        // Only a FrameworkElement can be vertically centered; any other UIElement keeps its own
        // alignment.
        if (right is not null)
        {
            Grid.SetColumn(right, 1);
            if (right is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(right);
        }

        // Only the bottom border is drawn, so stacked rows are split by single hairlines.
        return new Border
        {
            Child = grid,
            Padding = new Thickness(0, 14, 0, 14),
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = Brush("LineBrush", "#222226"),
        };
    }

    /// <summary>
    /// Click fires on user interaction but not when IsChecked is set in code; an indeterminate
    /// (null) state is reported as false.
    /// </summary>
    public static ToggleButton Toggle(bool on, Action<bool> changed)
    {
        var t = new ToggleButton { IsChecked = on, Style = StyleOf("ToggleSwitch") };
        t.Click += (_, _) => changed(t.IsChecked == true);
        return t;
    }

    /// <summary>A connected row of pills that behave like a single segmented control — only one can be on.
    /// <paramref name="options"/> are the labels in order; <paramref name="changed"/> gets the chosen one.</summary>
    public static WrapPanel Pills(IReadOnlyList<string> options, string? selected, Action<string> changed, string? group = null)
    {
        var bar = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // A random name per call keeps separate pill bars from unchecking each other; passing the
        // same group links bars together.
        var groupName = group ?? Guid.NewGuid().ToString("N");
        foreach (var opt in options)
        {
            // IsChecked is set before the Checked handler is attached, so the initial selection
            // does not call changed; a selected value not in options leaves no pill checked.
            var pill = new RadioButton { Content = opt, GroupName = groupName, IsChecked = opt == selected,
                                          Style = StyleOf("Pill") };
            pill.Checked += (_, _) => changed(opt);
            bar.Children.Add(pill);
        }
        return bar;
    }

    /// <summary>Wraps a rebuilt row block in a bordered card.</summary>
    public static Border Panel(UIElement child, double padding = 14) => new()
    {
        Child = child,
        Padding = new Thickness(padding),
        Margin = new Thickness(0, 8, 0, 0),
        Background = Brush("PanelBrush", "#0E0E10"),
        BorderBrush = Brush("LineBrush", "#222226"),
        BorderThickness = new Thickness(1),
    };

    /// <summary>Simple label/value rows; works on any dark panel.</summary>
    public static Grid Facts(IEnumerable<(string key, string value)> rows)
    {
        // The fixed 190-pixel key column keeps values aligned across rows.
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // i gives each key/value pair its own auto-height row; empty input yields a grid with no
        // rows.
        var i = 0;
        foreach (var (key, value) in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var k = new TextBlock { Text = key, Foreground = Brush("MutedBrush", "#8F8C86"), Margin = new Thickness(0, 3, 12, 3) };
            var v = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };
            Grid.SetRow(k, i); Grid.SetRow(v, i); Grid.SetColumn(v, 1);
            grid.Children.Add(k); grid.Children.Add(v);
            i++;
        }
        return grid;
    }

    /// <summary>A small line chart of time series sharing one axis. Pass ONE series to scale it on its own
    /// peak (a trend), several to compare them on a shared scale (apples to apples). <paramref name="marker"/>,
    /// if set, draws a dashed reference line — e.g. the cap a series is being measured against.</summary>
    public static Border Chart(IReadOnlyList<(string label, IReadOnlyList<double> values, string brushKey)> series,
                               string unit, double height = 150, double? marker = null)
    {
        // ClipToBounds hides anything drawn outside the canvas.
        var canvas = new Canvas { Height = height, ClipToBounds = true };

        void Draw()
        {
            // Each draw rebuilds everything from the series lists as they are now.
            canvas.Children.Clear();
            var width = canvas.ActualWidth;
            // Before layout ActualWidth is 0, so drawing waits for Loaded or SizeChanged to give a
            // real width.
            if (width < 10) return;
            // One peak across all series gives a shared scale; with no values at all it is 1. With
            // a marker of 80 and a peak of 50, max becomes 88, so the marker sits below the top.
            // The 1e-6 floor avoids dividing by zero when every value is 0.
            var max = series.SelectMany(s => s.values).DefaultIfEmpty(1).Max();
            if (marker is { } m) max = Math.Max(max, m * 1.1);
            max = Math.Max(max, 1e-6);

            foreach (var (_, values, brushKey) in series)
            {
                // At least two points are needed, because x divides by Count - 1.
                if (values.Count < 2) continue;
                var line = new Polyline
                {
                    Stroke = Brush(brushKey, "#E8E6E1"),
                    StrokeThickness = 1.3,
                };
                // x runs from 0 to width - 1; y maps 0 to height - 4 and max to 4. With height 150
                // and a value of half max, y = 146 - 0.5 * 142 = 75.
                for (var i = 0; i < values.Count; i++)
                    line.Points.Add(new Point(i * (width - 1) / (values.Count - 1), height - 4 - (values[i] / max) * (height - 8)));
                canvas.Children.Add(line);
            }

            if (marker is { } markerValue)
            {
                // The marker uses the same mapping as the series, so it lines up with their
                // values.
                var y = height - 4 - (markerValue / max) * (height - 8);
                canvas.Children.Add(new Line { X1 = 0, X2 = width, Y1 = y, Y2 = y,
                    Stroke = Brush("WarnBrush", "#F2C46B"), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 3 } });
            }

            // Added last so it draws above the lines; for example, a max of 12.34 with unit "ms"
            // shows "12.3 ms".
            canvas.Children.Add(new TextBlock { Text = $"{max:0.#} {unit}", FontSize = 11,
                Foreground = Brush("FaintBrush", "#55534F"), Margin = new Thickness(6, 2, 0, 0) });
        }

        var border = new Border { Child = canvas, Margin = new Thickness(0, 8, 0, 0), BorderThickness = new Thickness(1),
                                  BorderBrush = Brush("LineBrush", "#222226"), Background = Brush("PanelBrush", "#0E0E10") };
        // Both handlers redraw from the same captured series references, so changes made to those
        // lists show on the next draw.
        canvas.SizeChanged += (_, _) => Draw();
        canvas.Loaded += (_, _) => Draw();

        // Expose a redraw so callers can refresh from fresh data without rebuilding the row.
        border.Tag = (Action)Draw;
        return border;
    }

    /// <summary>Redraws a chart built by <see cref="Chart"/> from its latest data source.</summary>
    public static void Redraw(Border chart) { if (chart.Tag is Action redraw) redraw(); }

    /// <summary>
    /// The 3-pixel height makes it a thin bar; ProgressBar clamps a value outside 0..max to that
    /// range.
    /// </summary>
    public static ProgressBar Progress(double value, double max = 100) => new()
    {
        Value = value,
        Maximum = max,
        Height = 3,
        Margin = new Thickness(0, 10, 0, 0),
        Foreground = Brush("TextBrush", "#E8E6E1"),
        Background = Brush("LineBrush", "#222226"),
        BorderThickness = new Thickness(0),
    };

    /// <summary>Runs <paramref name="work"/> on a background thread (reporting progress through the passed
    /// <c>IProgress&lt;string&gt;</c>) and writes the result into <paramref name="status"/> when it finishes.</summary>
    public static async void RunWithStatus(TextBlock status, Func<IProgress<string>, Task<string>> work,
                                            params Button[] disable)
    {
        // The buttons stay disabled until the finally block, which runs on success or failure.
        foreach (var b in disable) b.IsEnabled = false;
        status.Foreground = Brush("MutedBrush", "#8F8C86");
        // Progress<string> is created on the UI thread, so reports from the worker are posted back
        // there before they set the text.
        var progress = new Progress<string>(s => status.Text = s);
        try
        {
            status.Text = "working...";
            // The await resumes on the UI thread, where the result replaces the last progress
            // message.
            status.Text = await Task.Run(() => work(progress));
        }
        catch (Exception ex) { status.Foreground = Brush("DangerBrush", "#FF8F7A"); status.Text = ex.Message; }
        finally { foreach (var b in disable) b.IsEnabled = true; }
    }
}
