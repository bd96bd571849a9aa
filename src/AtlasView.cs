/*
 * Builds a shared map screen: a dimension picker, a searchable marker list beside a zoomable map,
 * visibility toggles, and a floating editor for creating, changing or deleting markers. Outside
 * preview mode, loading fetches the player roster once. After that, Refresh pulls markers,
 * preferences and tiles for the map's current bounds. The five-second poll, the debounced
 * map-change timer, dimension changes, saves and deletes all run Refresh, and its loading flag
 * stops calls from overlapping. List filters the fetched markers by the search box and hands them
 * to the map, and Dispose stops all three timers and cancels pending requests.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Ixvonor.Launcher;

/// <summary>
/// Holds three timers and a cancellation source, so Dispose has to run when the view leaves the
/// screen; it is idempotent, and both the Back button and Unloaded call it.
/// </summary>
public sealed class AtlasView : Grid, IDisposable {
    /// <summary>
    /// The order matches the dimension combo items, so SelectedIndex indexes straight into this
    /// array for both state requests and saved markers.
    /// </summary>
    private static readonly string[] Dims = { "minecraft:overworld", "minecraft:the_nether", "minecraft:the_end" };
    private readonly string token;
    private readonly Action back;
    private readonly AtlasSurface map = new();
    private readonly TextBox search = new();
    private readonly StackPanel list = new();
    private readonly StackPanel people = new();
    private readonly TextBlock status = new() { Foreground = Brushes.DarkSeaGreen, TextWrapping = TextWrapping.Wrap };
    private readonly ComboBox dimension = new();
    private readonly ComboBox audience = new();
    private readonly CheckBox visible = new() { Content = "Показывать меня на карте" };
    private readonly CheckBox explore = new() { Content = "Делиться исследованием" };
    private readonly Border editor = new();
    private readonly TextBox name = new() { MaxLength = 32 };
    private readonly TextBox description = new() { MaxLength = 160, AcceptsReturn = true, Height = 60 };
    private readonly TextBox x = new(), y = new() { Text = "64" }, z = new();
    private readonly TextBox playerSearch = new();
    private readonly TextBlock feedback = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkSeaGreen };
    private readonly StackPanel recipientPanel = new() { Visibility = Visibility.Collapsed };
    private readonly HashSet<string> recipients = [];
    /// <summary>
    /// Starts only after the roster and the first Refresh succeed. It then re-fetches state every
    /// five seconds so other players' changes appear without any user action.
    /// </summary>
    private readonly DispatcherTimer poll = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Restarted on each search keystroke, so a burst of typing produces a single List call 120 ms
    /// after the last change.
    /// </summary>
    private readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(120) };
    /// <summary>
    /// Stays default, with ValueKind Undefined, until the roster request succeeds or Preview fills
    /// it; People checks this and lists nobody before then.
    /// </summary>
    private JsonElement roster;
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Null while a new marker is being created; Save then sends a null id and the delete button
    /// does nothing.
    /// </summary>
    private AtlasMarker editing;
    /// <summary>
    /// loading blocks a second Refresh while one is awaiting the server; disposed keeps late
    /// results from touching the view.
    /// </summary>
    private bool loading, disposed;
    private List<AtlasMarker> markers = [];
    private string nick = "";
    /// <summary>
    /// Collapses a run of map changes, such as from panning or zooming, into one Refresh 200 ms
    /// after the last change.
    /// </summary>
    private readonly DispatcherTimer debounceRefresh = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private static Brush Color(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    private static Button Btn(string text, RoutedEventHandler action) {
        Button b = new() { Content = text, Margin = new(0, 5, 0, 5) };
        b.Click += action;
        return b;
    }
    private static TextBlock Text(string text, int size = 12) => new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Foreground = Color("#A8B5A6"), Margin = new(0, 6, 0, 8) };
    private static void Field(Panel p, string label, FrameworkElement el) { p.Children.Add(Text(label)); p.Children.Add(el); }
    /// <summary>
    /// In preview mode no server handlers are wired and Preview fills in local sample data, so the
    /// view renders without any requests.
    /// </summary>
    public AtlasView(string token, Action back, bool preview = false) {
        this.token = token;
        this.back = back;
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new());
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        DockPanel header = new() { Margin = new(0, 0, 0, 14) };
        // Disposes before navigating away, so the timers and pending requests stop before the host
        // swaps views.
        header.Children.Add(Btn("← Назад", (_, _) => { Dispose(); back(); }));
        header.Children.Add(new TextBlock { Text = "Атлас.", FontSize = 30, FontWeight = FontWeights.Bold, Margin = new(18, 0, 18, 0) });
        dimension.ItemsSource = new[] { "Обычный мир", "Ад", "Энд" };
        dimension.SelectedIndex = 0;
        dimension.Width = 180;
        header.Children.Add(dimension);
        Children.Add(header);
        Grid page = new();
        page.ColumnDefinitions.Add(new() { Width = new(250) });
        page.ColumnDefinitions.Add(new());
        SetRow(page, 1);
        Children.Add(page);
        StackPanel left = new() { Margin = new(0, 0, 16, 0) };
        Field(left, "Найти место", search);
        ScrollViewer scroll = new() { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Height = 300, Margin = new(0, 10, 0, 10) };
        left.Children.Add(scroll);
        left.Children.Add(Btn("＋ Добавить метку", (_, _) => Edit(null)));
        left.Children.Add(Text("Выбери место щелчком по карте. Неизвестное можно отметить только лично."));
        page.Children.Add(left);
        Grid mapHost = new() { Background = Color("#142019"), ClipToBounds = true };
        mapHost.Children.Add(map);
        StackPanel zoom = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new(10) };
        zoom.Children.Add(Btn("＋", (_, _) => map.Zoom(1.25)));
        zoom.Children.Add(Btn("−", (_, _) => map.Zoom(.8)));
        zoom.Children.Add(Btn("К себе", (_, _) => map.ToSelf(nick)));
        mapHost.Children.Add(zoom);
        SetColumn(mapHost, 1);
        page.Children.Add(mapHost);
        StackPanel footer = new() { Margin = new(0, 12, 0, 0) };
        StackPanel toggles = new() { Orientation = Orientation.Horizontal };
        visible.Margin = new(0, 0, 20, 0); toggles.Children.Add(visible); toggles.Children.Add(explore); footer.Children.Add(toggles);
        footer.Children.Add(status);
        SetRow(footer, 2);
        Children.Add(footer);
        editor.Background = Color("#1A241C"); editor.BorderBrush = Color("#4D6240"); editor.BorderThickness = new(1);
        editor.CornerRadius = new(12); editor.Padding = new(20); editor.Width = 350;
        editor.HorizontalAlignment = HorizontalAlignment.Right; editor.VerticalAlignment = VerticalAlignment.Top;
        editor.Margin = new(0, 10, 10, 0); editor.Visibility = Visibility.Collapsed;
        SetRow(editor, 1);
        Children.Add(editor);
        StackPanel form = new();
        form.Children.Add(Btn("Закрыть ×", (_, _) => editor.Visibility = Visibility.Collapsed));
        Field(form, "Название · до 32 символов", name);
        Field(form, "Описание · показываем при наведении", description);
        UniformGrid grid = new() { Columns = 3 };
        foreach ((string label, TextBox box) in (IEnumerable<(string, TextBox)>)[("X", x), ("Y", y), ("Z", z)]) {
            StackPanel p = new() { Margin = new(0, 0, 6, 0) }; Field(p, label, box); grid.Children.Add(p);
        }
        form.Children.Add(grid);
        audience.ItemsSource = new[] { "Только мне", "Всем игрокам", "Выбранным игрокам" };
        audience.SelectedIndex = 0;
        Field(form, "Кому видно", audience);
        Field(recipientPanel, "Поиск по нику", playerSearch);
        recipientPanel.Children.Add(new ScrollViewer { Content = people, Height = 130, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        form.Children.Add(recipientPanel);
        form.Children.Add(feedback);
        form.Children.Add(Btn("Сохранить метку", async (_, _) => await Save()));
        form.Children.Add(Btn("Удалить мою метку", async (_, _) => {
            if (editing == null) return;
            // The request is sent only for an existing marker. On success the editor closes and
            // the data reloads; on failure the message is shown in the editor.
            try { await Api.Call("/api/atlas/delete", new { id = editing.Id }, token); editor.Visibility = Visibility.Collapsed; await Refresh(); } catch (Exception e) { feedback.Text = e.Message; }
        }));
        editor.Child = new ScrollViewer { Content = form, MaxHeight = 510, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The recipient picker only applies to the third audience option, so it is hidden for the
        // other two.
        audience.SelectionChanged += (_, _) => recipientPanel.Visibility = audience.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        playerSearch.TextChanged += (_, _) => People();
        search.TextChanged += (_, _) => { debounce.Stop(); debounce.Start(); };
        debounce.Tick += (_, _) => { debounce.Stop(); List(); };
        if (!preview) {
            // Resets the map before refreshing so that bounds from the previous dimension are not
            // reused.
            dimension.SelectionChanged += async (_, _) => { map.Reset(); await Refresh(); };
            visible.Click += async (_, _) => await Settings();
            explore.Click += async (_, _) => await Settings();
            map.Changed += () => { debounceRefresh.Stop(); debounceRefresh.Start(); };
            debounceRefresh.Tick += async (_, _) => { debounceRefresh.Stop(); await Refresh(); };
            poll.Tick += async (_, _) => await Refresh();
            Loaded += async (_, _) => {
                // The roster is fetched once, before the first Refresh. If either call throws, the
                // poll never starts and the error appears in the status line.
                try { roster = await Api.Call("/api/atlas/roster", null, token, cancellation.Token); await Refresh(); poll.Start(); } catch (Exception e) { status.Text = e.Message; }
            };
        } else Preview();
        Unloaded += (_, _) => Dispose();
    }
    private async Task Refresh() {
        // Returns early while another call is in flight, after disposal, or before layout has
        // given the view a width.
        if (loading || disposed || ActualWidth == 0) return;
        loading = true;
        try {
            (int x1, int x2, int z1, int z2) = map.Bounds();
            // Math.Max turns a SelectedIndex of -1 into 0, which falls back to the overworld.
            string dim = Dims[Math.Max(0, dimension.SelectedIndex)];
            JsonElement state = await Api.Call($"/api/atlas/state?dimension={Uri.EscapeDataString(dim)}&minx={x1}&maxx={x2}&minz={z1}&maxz={z2}", null, token, cancellation.Token);
            // The view may have been disposed during the await, and nothing is updated then.
            if (disposed) return;
            nick = state.GetProperty("nick").GetString()!;
            markers = JsonSerializer.Deserialize<List<AtlasMarker>>(state.GetProperty("markers"), Api.Json)!;
            // Preferences arrive as integers where 1 means on; any other value unchecks the box.
            visible.IsChecked = state.GetProperty("preferences").GetProperty("visible").GetInt32() == 1;
            explore.IsChecked = state.GetProperty("preferences").GetProperty("explore").GetInt32() == 1;
            map.Load(state);
            List();
            // Pending renders take priority, so render_pending 3 reports 3 waiting areas.
            // Otherwise an empty tiles array shows the fog hint, and anything else shows the
            // default note.
            status.Text = state.TryGetProperty("render_pending", out JsonElement pending) && pending.GetInt32() > 0
                ? $"Карта Xaero · ещё {pending.GetInt32()} открытых участков ожидают картинку из игры."
                : state.GetProperty("tiles").GetArrayLength() == 0 ? "Здесь пока туман. Исследуйте мир с модом Атласа." : "Личные и адресные метки видят только их участники. Описание — при наведении.";
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { status.Text = e.Message; }
        finally { loading = false; }
    }
    private void List() {
        // A blank search trims to "", which every name contains, so all markers are shown.
        // "портал" matches "Портал домой" because the comparison ignores case.
        List<AtlasMarker> shown = markers.Where(m => m.Name.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        list.Children.Clear();
        foreach (AtlasMarker m in shown) {
            StackPanel row = new();
            // Each row captures its own marker m, so a click flies the map to that marker's X and
            // Z.
            Button b = Btn("", (_, _) => map.Fly(m.X, m.Z));
            b.Content = Text(m.Name + "\n" + m.Author, 14);
            b.ToolTip = m.Description + "\nДобавил: " + m.Author;
            row.Children.Add(b);
            if (m.Editable) row.Children.Add(Btn("Изменить", (_, _) => Edit(m)));
            list.Children.Add(row);
        }
        if (shown.Count == 0) list.Children.Add(Text("Ничего не найдено. Добавь первое место или измени поиск."));
        list.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(.35, 1, TimeSpan.FromMilliseconds(180)));
        // The map gets the filtered list, so searching also hides non-matching markers on the map.
        map.Markers = shown; map.InvalidateVisual();
    }
    /// <summary>
    /// Sends both toggles together, then Refresh overwrites the checkboxes with the preferences the
    /// server returns.
    /// </summary>
    private async Task Settings() { try { await Api.Call("/api/atlas/settings", new { visible = visible.IsChecked == true, explore = explore.IsChecked == true }, token); await Refresh(); } catch (Exception e) { status.Text = e.Message; } }
    /// <summary>
    /// Opens the editor for m, or for a new marker when m is null. A new marker takes X and Z from
    /// the map's picked point and Y 64.
    /// </summary>
    private void Edit(AtlasMarker m) {
        editing = m; recipients.Clear();
        foreach (string r in m?.Recipients ?? []) recipients.Add(r);
        name.Text = m?.Name ?? ""; description.Text = m?.Description ?? ""; x.Text = (m?.X ?? map.PickedX).ToString(); y.Text = (m?.Y ?? 64).ToString(); z.Text = (m?.Z ?? map.PickedZ).ToString();
        // Maps the stored audience to the combo index: "public" gives 1, "selected" gives 2, and
        // anything else, including a new marker, gives 0. Save reverses this with the same order.
        audience.SelectedIndex = m?.Audience == "public" ? 1 : m?.Audience == "selected" ? 2 : 0;
        feedback.Text = "Автор сохраняется. Суточных ограничений нет.";
        playerSearch.Text = "";
        People();
        editor.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Rebuilds the recipient checklist from the roster, filtered by the nick search box. It runs
    /// on each search change and whenever the editor opens.
    /// </summary>
    private void People() {
        people.Children.Clear(); if (roster.ValueKind != JsonValueKind.Object) return;
        foreach (JsonElement p in roster.GetProperty("players").EnumerateArray()) {
            string player = p.GetProperty("nick").GetString()!;
            // The current player is never offered, and the filter is a case-insensitive substring
            // match, so "Wan" matches "Wanderer_2".
            if (player == nick || !player.Contains(playerSearch.Text.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            StackPanel row = new() { Orientation = Orientation.Horizontal };
            Image icon = new() { Width = 24, Height = 24, Margin = new(0, 0, 8, 0), Source = AtlasHeads.Default };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.NearestNeighbor);
            row.Children.Add(icon);
            row.Children.Add(new TextBlock { Text = player, VerticalAlignment = VerticalAlignment.Center });
            // Checked state is looked up and stored by the lowercased nick, so checking
            // "Wanderer_2" adds "wanderer_2" to the set.
            CheckBox check = new() { Content = row, IsChecked = recipients.Contains(player.ToLowerInvariant()), Margin = new(0, 6, 0, 6) };
            check.Checked += (_, _) => recipients.Add(player.ToLowerInvariant());
            check.Unchecked += (_, _) => recipients.Remove(player.ToLowerInvariant());
            people.Children.Add(check);
            // Head loading is not awaited, so each icon shows the default image until its own head
            // arrives.
            _ = Head(icon, p);
        }
    }
    private async Task Head(Image icon, JsonElement p) {
        BitmapSource head = await AtlasHeads.Get(AtlasHeads.Key(p));
        if (!disposed) icon.Source = head;
    }
    private async Task Save() {
        try {
            // All three coordinates must parse as integers. A failure is thrown so that the shared
            // catch shows it in the editor feedback.
            if (!int.TryParse(x.Text, out int sx) || !int.TryParse(y.Text, out int sy) || !int.TryParse(z.Text, out int sz)) throw new InvalidDataException("Введи целые координаты.");
            // The audience array order must match the combo items and the index mapping in Edit.
            await Api.Call("/api/atlas/marker", new { id = editing?.Id, name = name.Text, description = description.Text, dimension = Dims[dimension.SelectedIndex], x = sx, y = sy, z = sz, audience = new[] { "private", "public", "selected" }[audience.SelectedIndex], recipients = recipients.ToArray() }, token);
            // The editor closes only after a successful save; on failure it stays open and shows
            // the error.
            editor.Visibility = Visibility.Collapsed; await Refresh();
        } catch (Exception e) { feedback.Text = e.Message; }
    }
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        poll.Stop();
        debounce.Stop();
        debounceRefresh.Stop();
        // Cancels the token shared by the roster and state requests. Refresh ignores the resulting
        // OperationCanceledException.
        cancellation.Cancel();
        map.Stop();
    }
    /// <summary>
    /// Fills the view with local sample data: a player nick, a two-player roster, a roughly
    /// circular patch of tiles, two markers and two player positions.
    /// </summary>
    private void Preview() {
        nick = "Builder_1";
        roster = JsonSerializer.SerializeToElement(new { players = new[] { new { nick = "Builder_1", uuid = (string?)null }, new { nick = "Wanderer_2", uuid = (string?)null } } });
        List<object> tiles = [];
        for (int tz = -8; tz <= 8; tz++) for (int tx = -8; tx <= 8; tx++) {
            // Keeps only tiles inside squared radius 70. For example, (8, 2) gives 68 and stays,
            // while (8, 3) gives 73 and is dropped.
            if (tx * tx + tz * tz > 70) continue;
            string pixels = "";
            // Each tile gets 16 by 16 pixels, each a six-character hex colour appended in row
            // order, so every tile string is 1536 characters long.
            for (int lz = 0; lz < 16; lz++) for (int lx = 0; lx < 16; lx++) {
                // World coordinates combine the tile index and the local offset; for example, tile
                // 2 with pixel 5 gives x 37.
                int x = tx * 16 + lx, z = tz * 16 + lz;
                // Chooses one of three colours using distance tests on the pixel's world
                // coordinates.
                pixels += Math.Abs(x + Math.Sin(z / 22) * 25) < 12 ? "3f6586" : Math.Abs(x + 45) < 2 || Math.Abs(z - 30) < 2 ? "968568" : "5c7543";
            }
            tiles.Add(new { cx = tx, cz = tz, colors = pixels });
        }
        markers = [
            new(1, "Наш город", "Здесь строим вместе.", Dims[0], 50, 64, -25, "Builder_1", "public", true, []),
            new(2, "Портал домой", "Вход в Ад.", Dims[0], -55, 65, 50, "Wanderer_2", "selected", false, [])
        ];
        map.Load(JsonSerializer.SerializeToElement(new { tiles, players = new[] { new { nick = "Builder_1", uuid = (string?)null, x = 10, z = -10 }, new { nick = "Wanderer_2", uuid = (string?)null, x = -40, z = -55 } } }));
        List();
        status.Text = "Исследованные места вашего мира. Описание — при наведении.";
    }
    /// <summary>
    /// Relies on the Preview data. It checks the marker search, then checks that filtering the
    /// roster by "Wan" leaves one checkbox and that checking it records the lowercased nick.
    /// </summary>
    internal void SmokeTest() {
        search.Text = "портал"; List();
        if (map.Markers.Count != 1 || map.Markers[0].Name != "Портал домой") throw new("Marker search failed");
        search.Text = ""; List();
        Edit(null);
        audience.SelectedIndex = 2;
        playerSearch.Text = "Wan";
        // Setting playerSearch.Text fires TextChanged, which reruns People. Builder_1 is the
        // current nick and is excluded, leaving only Wanderer_2.
        if (people.Children.Count != 1) throw new("Recipient search failed");
        ((CheckBox)people.Children[0]).IsChecked = true;
        if (!recipients.Contains("wanderer_2")) throw new("Recipient selection lost");
        editor.Visibility = Visibility.Collapsed;
    }
}
