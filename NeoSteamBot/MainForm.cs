/*
 * Builds the bot's window with two tabs. The Memory tab drives a scanner over the watcher's
 * current connection and prints the results as text, and the Profile tab loads and saves user
 * profiles. The last scan result is kept in _state, which Refine, Inspect and Pointers all need.
 * On closing, the selected tab is written into the profile and saved, and once the form has
 * closed, the watcher is disposed synchronously.
 */
using NeoSteamBot.Core;
using System.Globalization;

namespace NeoSteamBot;

sealed class MainForm : Form
{
    readonly ProcessWatcher _watcher;
    readonly AppPaths _paths = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NSbot"));
    readonly UserProfileStore _store;
    UserProfile _profile;
    MemoryScanState? _state;
    readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    readonly TextBox _value = new(), _address = new(), _size = new() { Text = "4096" };
    readonly TextBox _output = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill,
        Font = new Font(FontFamily.GenericMonospace, 9)
    };
    readonly ComboBox _names = new() { Width = 200 };

    public MainForm(ProcessWatcher watcher)
    {
        _watcher = watcher;
        // Current must already hold a connection when the form is built, or this dereference
        // throws.
        Text = BotWindowContract.Title(watcher.Current!.Identity);
        Size = new Size(720, 520);
        _store = new UserProfileStore(_paths);
        // Falls back to default settings when the store has no last profile.
        _profile = _store.Last() ?? UserProfile.CreateDefaults();

        TabPage memory = new("Memory");
        memory.Controls.Add(_output);
        memory.Controls.Add(Bar(Label("Value"), _value, Button("Scan", Scan),
            Button("Refine", Refine), Button("Inspect", Inspect), Button("Pointers", Pointers),
            Label("Address (hex)"), _address, Label("Size"), _size,
            Button("Snapshot", Snapshot)));
        TabPage profile = new("Profile");
        profile.Controls.Add(Bar(_names, Button("Load", LoadProfile),
            Button("Save", SaveProfile)));
        // Memory is index 0 and Profile is index 1; these are the indexes the profile's Tab
        // stores.
        _tabs.TabPages.AddRange([memory, profile]);
        Controls.Add(_tabs);
        RefreshNames();
        SelectTab();
        FormClosing += (_, _) =>
        {
            _profile.Tab = _tabs.SelectedIndex;
            _store.Save(_profile);
        };
        // Blocks the UI thread until the polling loop stops and the connection is closed.
        FormClosed += (_, _) => _watcher.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    static FlowLayoutPanel Bar(params Control[] controls)
    {
        FlowLayoutPanel bar = new() { Dock = DockStyle.Top, AutoSize = true };
        bar.Controls.AddRange(controls);
        return bar;
    }

    static Label Label(string text) => new() { Text = text, AutoSize = true };

    static Button Button(string text, Action click)
    {
        Button button = new() { Text = text, AutoSize = true };
        button.Click += (_, _) => click();
        return button;
    }

    void SelectTab()
    {
        // A stored index outside the tab range, such as 3 when there are two tabs, is ignored.
        if (_profile.Tab >= 0 && _profile.Tab < _tabs.TabCount) _tabs.SelectedIndex = _profile.Tab;
    }

    // Each press reads the client through a scanner over the current connection.
    ProcessMemoryScanner Scanner() => new(_watcher.Current
        ?? throw new InvalidOperationException("No client is attached."));

    MemoryScanState Scanned() => _state
        ?? throw new InvalidOperationException("Scan for a value first.");

    void Scan()
    {
        // int.Parse throws on empty or non-numeric input, and that exception leaves the click
        // handler.
        int value = int.Parse(_value.Text, CultureInfo.InvariantCulture);
        ProcessMemoryScanner scanner = Scanner();
        _state = scanner.ScanInt32(value);
        ShowState(scanner);
    }

    void Refine()
    {
        int value = int.Parse(_value.Text, CultureInfo.InvariantCulture);
        ProcessMemoryScanner scanner = Scanner();
        // Keeps only the addresses whose current value equals the typed value.
        _state = scanner.RefineInt32(Scanned(), x => x == value, value);
        ShowState(scanner);
    }

    void ShowState(ProcessMemoryScanner scanner)
    {
        MemoryScanState state = Scanned();
        // The count covers every address, but only the first 100 are read and listed, each as a
        // hex address followed by its value.
        Show($"{state.Addresses.Count} addresses{(state.Truncated ? ", truncated" : "")}",
            scanner.ReadValues(state.Addresses.Take(100)).Select(x => $"{x.Key:X8}  {x.Value}"));
    }

    /// <summary>
    /// Only the first 10 addresses are inspected; each sample prints a header line and then one
    /// line per cell with its offset, signed value, hex value and a pointer hint.
    /// </summary>
    void Inspect() => Show("Structures", Scanner().InspectStructures(Scanned().Addresses.Take(10))
        .SelectMany(sample => sample.Cells.Select(cell =>
                $"  {cell.Offset,6}  {cell.Signed,11}  {cell.Unsigned:X8}{(cell.PlausiblePointer ? "  pointer?" : "")}")
            .Prepend($"{sample.Address:X8}  region {sample.RegionBase:X8}  size {sample.RegionSize:X}")));

    /// <summary>
    /// Every scanned address is searched for, not only the ones on display.
    /// </summary>
    void Pointers() => Show("Pointer sources", Scanner().FindPointerSources(Scanned().Addresses)
        .Select(x => $"{x.Address:X8}  {x.Value:X8} -> {x.Target:X8}  +{x.Delta}"));

    void Snapshot()
    {
        // The address is read as hex without a 0x prefix, because HexNumber does not accept one.
        uint start = uint.Parse(_address.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        int size = int.Parse(_size.Text, CultureInfo.InvariantCulture);
        MemoryRangeSnapshot snapshot = Scanner().SnapshotRange(start, size);
        string folder = Path.Combine(_paths.Root, "Snapshots");
        Directory.CreateDirectory(folder);
        // Files are named after the start address, so a second snapshot at the same address
        // replaces the first one.
        string path = Path.Combine(folder, $"{start:X8}.bin");
        File.WriteAllBytes(path, snapshot.Bytes);
        Show(path, [$"{snapshot.ReadableBytes} bytes readable, {snapshot.UnreadableBytes} unreadable"]);
    }

    void Show(string heading, IEnumerable<string> lines) =>
        _output.Text = string.Join(Environment.NewLine, lines.Prepend(heading));

    void RefreshNames()
    {
        _names.Items.Clear();
        _names.Items.AddRange(_store.Names());
        // Shows the current profile's name even when it is not in the list.
        _names.Text = _profile.Name;
    }

    void LoadProfile()
    {
        // Loads whatever name is typed, not only a name from the list.
        _profile = _store.Load(_names.Text);
        SelectTab();
    }

    void SaveProfile()
    {
        // The previous name is restored if saving fails, so the profile is not left renamed.
        string previous = _profile.Name;
        _profile.Name = _names.Text;
        try { _store.Save(_profile); }
        catch { _profile.Name = previous; throw; }
        RefreshNames();
    }
}
