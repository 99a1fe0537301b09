/*
 * Drives the main window of a tool that writes VBF firmware images to an instrument cluster
 * through a serial adapter, dumps its memory, and reads, edits and writes its EEPROM. The view
 * supplies the file and confirmation dialogs through the delegate fields. Connect builds a chain
 * on a worker thread: the serial link, then an ElmUds transport over it, then Uds, then a Flasher,
 * and stores all four together. Every cluster operation goes through Run, which sets Busy, creates
 * a fresh cancellation token and runs the work off the UI thread, so only one operation can run at
 * a time. Worker threads log through Append and update progress by posting to the UI dispatcher,
 * and changes to state properties raise change notifications for the Can* and text properties
 * derived from them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CPEdit.Core;
using IpcFlash.Core;

namespace IpcFlash.App;

public partial class MainViewModel : ObservableObject
{
    // okna dialogowe daje widok
    public Func<string, string, Task<string?>>? PickOpenAsync;   // (title, ext) -> path
    /// <summary>
    /// When the view leaves these unset, pickers return null and confirmations are skipped, so the
    /// operation goes ahead without asking.
    /// </summary>
    public Func<string, Task<string?>>? PickSaveAsync;   // (suggestedName) -> path
    public Func<string, Task<bool>>? ConfirmAsync;   // tekst -> tak/nie

    [ObservableProperty]
    private ObservableCollection<string> _ports = new();
    [ObservableProperty]
    private string? _selectedPort;
    [ObservableProperty]
    private int _maxBaud = 2_000_000;
    /// <summary>
    /// Only these five values appear in the selector; MaxBaud may still hold another value.
    /// </summary>
    public BaudOption[] BaudRates { get; } =
    [
        new(115200, Lang.L("115 200 bit/s", "115,200 bit/s")),
        new(500000, Lang.L("500 000 bit/s", "500,000 bit/s")),
        new(1000000, "1 Mbit/s"),
        new(2000000, Lang.L("2 Mbit/s (zalecane)", "2 Mbit/s (recommended)")),
        new(3000000, Lang.L("3 Mbit/s (niestabilne)", "3 Mbit/s (unstable)")),
    ];
    /// <summary>
    /// Two-way mapping onto MaxBaud: the getter returns null when MaxBaud matches no entry (for
    /// example 1,500,000), and a null set is ignored. OnMaxBaudChanged raises its change
    /// notification.
    /// </summary>
    public BaudOption? SelectedBaud
    {
        get => BaudRates.FirstOrDefault(b => b.Baud == MaxBaud);
        set { if (value is not null) MaxBaud = value.Baud; }
    }
    [ObservableProperty]
    private bool _verify = true;
    [ObservableProperty]
    private bool _quietBus = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BusSleepButtonText), nameof(CanToggleSleep))]
    private bool _busSleeping;
    /// <summary>
    /// Recomputed whenever BusSleeping changes, through the NotifyPropertyChangedFor attribute
    /// above.
    /// </summary>
    public string BusSleepButtonText => BusSleeping
        ? Lang.L("Wybudź moduły na magistrali", "Wake the bus modules")
        : Lang.L("Wycisz moduły na magistrali", "Quiet the bus modules");
    /// <summary>
    /// While Busy, toggling is allowed only if the running operation is the bus-quiet loop itself,
    /// so that loop can be ended.
    /// </summary>
    public bool CanToggleSleep => Connected && !Connecting && (!Busy || BusSleeping);

    public LogLevelOption[] LogLevels { get; } =
    [
        new(LogLevel.Info, Lang.L("Info – kroki, prędkość i czas do końca", "Info – steps, speed and time left")),
        new(LogLevel.Uds, Lang.L("UDS – do tego każde żądanie i odpowiedź", "UDS – plus every request and response")),
        new(LogLevel.Trace, Lang.L("Trace – do tego komendy adaptera i surowe ramki CAN (wolno)", "Trace – plus adapter commands and raw CAN frames (slow)")),
    ];
    /// <summary>
    /// The enum order matters: Connect enables adapter tracing when the level is at or above Trace.
    /// </summary>
    [ObservableProperty]
    private LogLevel _logLevel;
    [ObservableProperty]
    private bool _logToFile = true;
    [ObservableProperty]
    private string _logFile = "";
    /// <summary>
    /// When null, Append sends lines straight to the on-screen log. Replaced by OpenSink on each
    /// connect and whenever file logging is switched while connected.
    /// </summary>
    private Logging.Sink? _sink;

    [ObservableProperty]
    private bool _connected;
    [ObservableProperty]
    private string _adapterId = "";
    [ObservableProperty]
    private string _status = Lang.L("Rozłączono", "Disconnected");
    [ObservableProperty]
    private double _progress;
    [ObservableProperty]
    private string _progressPhase = "";
    [ObservableProperty]
    private bool _busy;
    [ObservableProperty]
    private string _log = "";
    [ObservableProperty]
    private string _transferText = "";

    // ---- oprogramowanie: pliki ----
    [ObservableProperty]
    private string? _sblPath;
    [ObservableProperty]
    private string? _mainPath;
    [ObservableProperty]
    private string? _flashPath;
    [ObservableProperty]
    private string? _baselinePath;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VbfEraseMode))]
    private bool _deltaMode;
    /// <summary>
    /// Inverse view of DeltaMode: setting it to true clears DeltaMode, and setting it to false is
    /// ignored.
    /// </summary>
    public bool VbfEraseMode { get => !DeltaMode; set { if (value) DeltaMode = false; } }
    [ObservableProperty]
    private string _mainInfo = "";
    [ObservableProperty]
    private bool _mainPlanBad;
    [ObservableProperty]
    private string _flashInfo = "";
    [ObservableProperty]
    private bool _flashPlanBad;
    [ObservableProperty]
    private bool _rescueMode;

    // ---- EEPROM ----
    public EepromEditor Ee { get; } = new();
    [ObservableProperty]
    private bool _eepromExperimentalWrite;
    [ObservableProperty]
    private bool _eeFromCluster;

    public string VersionText => "v" + AppInfo.Version;
    /// <summary>
    /// With an empty build date, only the version is shown.
    /// </summary>
    public string VersionTip => AppInfo.BuildDate.Length > 0
        ? Lang.L("wersja " + AppInfo.Version + ", zbudowano " + AppInfo.BuildDate, "version " + AppInfo.Version + ", built " + AppInfo.BuildDate)
        : Lang.L("wersja " + AppInfo.Version, "version " + AppInfo.Version);

    [ObservableProperty]
    private int _selectedTab;   // 0 = oprogramowanie, 1 = EEPROM, 2 = dziennik

    /// <summary>
    /// These four are set together after a successful connect and cleared together on failure or
    /// disconnect. Operations test _flasher to know whether a connection exists.
    /// </summary>
    private ISerialLink? _link;
    private ElmUds? _tp;
    private Uds? _uds;
    private Flasher? _flasher;

    /// <summary>
    /// Logs the banner, lists the ports, then fills in default image paths from a repository folder
    /// or from beside the executable when the files exist there.
    /// </summary>
    public MainViewModel()
    {
        UiLog(AppInfo.Banner);
        RefreshPorts();
        // obrazy z repo, jeśli istnieje obok pliku wykonywalnego
        var repo = FindRepo();
        if (repo != null)
        {
            // Returns an empty string rather than null for a missing file, so the callers below
            // turn empty into null with a length pattern.
            static string InRepo(string rel, string repo)
            {
                var p = Path.Combine(repo, rel.Replace('/', Path.DirectorySeparatorChar));
                return File.Exists(p) ? p : "";
            }
            // The repository root is tried first, then the nested path; if neither file exists,
            // SblPath stays null and the fallback below is used.
            SblPath = InRepo("7M2T-14C025-AA.vbf", repo) is { Length: > 0 } a ? a : (InRepo("OwnTools/Flash/IPCupdate-v1.4.0/IPCupdate-v1.4.0/Firmwares/7M2T-14C025-AA.vbf", repo) is { Length: > 0 } b ? b : null);
            MainPath = InRepo("1412-vFL/1412-vFL-main.vbf", repo) is { Length: > 0 } m ? m : null;
            FlashPath = InRepo("1412-vFL/1412-vFL-flash.vbf", repo) is { Length: > 0 } f ? f : null;
            BaselinePath = InRepo("1412-vFL/history/1412-vFL-main_5BC1D72B.vbf", repo) is { Length: > 0 } bl ? bl : null;
            DeltaMode = false;  // tryb VBF ma swoją listę kasowania
        }
        // Also runs when no repository was found, so a packaged build can still pick up its SBL
        // image.
        if (SblPath == null)
        {
            // SBL leżący obok pliku wykonywalnego (gdy ktoś wrzuci obraz do paczki)
            var local = Path.Combine(AppContext.BaseDirectory, "7M2T-14C025-AA.vbf");
            if (File.Exists(local)) SblPath = local;
        }
    }

    /// <summary>
    /// Starts at the executable's folder and climbs at most nine levels. It stops early at the
    /// filesystem root, where GetDirectoryName returns null, and returns the first folder holding
    /// both the 1412-vFL directory and the SBL file.
    /// </summary>
    private static string? FindRepo()
    {
        var d = AppContext.BaseDirectory;
        for (int i = 0; i < 9 && d != null; i++, d = Path.GetDirectoryName(d))
            if (Directory.Exists(Path.Combine(d, "1412-vFL")) && File.Exists(Path.Combine(d, "7M2T-14C025-AA.vbf")))
                return d;
        return null;
    }

    [RelayCommand]
    private void RefreshPorts()
    {
        // Sorted as plain strings, so COM10 comes before COM2.
        Ports = new ObservableCollection<string>(System.IO.Ports.SerialPort.GetPortNames().OrderBy(p => p));
        // A port the user has already chosen is left untouched. Otherwise the first port
        // FtdiLink.TryFind accepts is chosen, then the first port, then null when there are no
        // ports.
        if (SelectedPort == null)
        {
            var ftdi = Ports.FirstOrDefault(p => FtdiLink.TryFind(p, out _));
            SelectedPort = ftdi ?? Ports.FirstOrDefault();
        }
    }

    /// <summary>
    /// Called from worker threads. The sink is read into a local once, so a concurrent OpenSink
    /// cannot swap it between the null check and the write.
    /// </summary>
    private void Append(string line)
    {
        var sink = _sink;
        if (sink != null) sink.Write(line);
        else UiLog(line);
    }
    /// <summary>
    /// Log is a bound property, so the append is posted to the UI thread rather than done on the
    /// calling thread.
    /// </summary>
    private void UiLog(string line) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Log += line + "\n");

    private void OpenSink()
    {
        // The old sink is disposed before a new one is made, so at most one log file is open.
        _sink?.Dispose();
        _sink = null;
        string? path = null;
        if (LogToFile)
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "logs");
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, $"ipcflash_{DateTime.Now:yyyyMMdd_HHmmss}.log");
        }
        // A sink is created even without a file, with a null path, and it forwards lines to UiLog.
        // LogFile becomes empty in that case, which Connect checks before announcing a file.
        _sink = new Logging.Sink(UiLog, path);
        LogFile = path ?? "";
    }

    /// <summary>
    /// Posted because Flasher reports progress from the worker thread.
    /// </summary>
    private void SetProgress(string phase, double p) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { ProgressPhase = phase; Progress = p; });

    /// <summary>
    /// Stays enabled while connected, because the Connect command also disconnects.
    /// </summary>
    public bool CanConnect => !Connecting && !Busy;
    public bool CanFlash => Connected && !Busy && !Connecting;
    /// <summary>
    /// DisconnectAsync sets Connecting while Connected is still true, which is how the text shows
    /// Disconnecting instead of Connecting.
    /// </summary>
    public string ConnectionText => Connecting
        ? (Connected ? Lang.L("Rozłączanie…", "Disconnecting…") : Lang.L("Łączenie…", "Connecting…"))
        : (Connected ? AdapterId : Lang.L("Nie połączono", "Not connected"));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect), nameof(ConnectionText), nameof(CanFlash), nameof(CanToggleSleep))]
    private bool _connecting;

    /// <summary>
    /// Works as a toggle. A press while connecting is ignored, and a press while connected
    /// disconnects.
    /// </summary>
    [RelayCommand]
    private async Task Connect()
    {
        if (Connecting)
            return;
        if (Connected)
        {
            await DisconnectAsync();
            return;
        }
        if (SelectedPort == null) { Status = Lang.L("Nie wybrano portu", "No port selected"); return; }
        // Port, baud and log level are copied before the background work, so the worker never
        // reads view-model properties.
        var port = SelectedPort;
        var maxBaud = MaxBaud;
        var level = LogLevel;
        Connecting = true;
        Status = Lang.L("Łączenie z " + port + "…", "Connecting to " + port + "…");
        try
        {
            // Opened before the link, so messages from adapter initialisation already reach the
            // log file.
            OpenSink();
            Append(AppInfo.Banner);
            if (LogFile.Length > 0) Append(Lang.L("dziennik zapisywany do " + LogFile, "logging to " + LogFile));
            var (link, tp, uds) = await Task.Run(() =>
            {
                // The link is always opened at 115200, and the ElmUds object gets MaxBaud as its
                // upper limit. The resulting speed is read back later from LinkBaud.
                var l = FtdiLink.OpenBest(port, 115200);
                var c = new ElmUds(l, Append) { MaxBaud = maxBaud, Trace = level >= LogLevel.Trace };
                // If Init fails, the transport is disposed before the error is rethrown to the
                // catch below.
                try { c.Init(); }
                catch { c.Dispose(); throw; }
                return (l, c, new Uds(c, Append));
            });
            // Assigned only after the whole chain has been built, so a failure leaves every field
            // null.
            _link = link; _tp = tp; _uds = uds;
            _flasher = new Flasher(uds)
            {
                Log = Append,
                Progress = SetProgress,
                Transfer = t => Avalonia.Threading.Dispatcher.UIThread.Post(() => TransferText = t.Text),
            };
            // Uses the current LogLevel rather than the copy taken earlier, so a level change made
            // while connecting is applied here.
            Logging.Apply(LogLevel, tp, uds);
            // Integer division, so a LinkBaud of 2,000,000 shows as "2000 kbaud".
            AdapterId = $"{tp.AdapterId} @ {tp.LinkBaud / 1000} kbaud";
            Connected = true;
            Status = Lang.L("Połączono: " + AdapterId, "Connected: " + AdapterId);
        }
        catch (Exception e)
        {
            Status = Lang.L("Nie udało się połączyć: ", "Connection failed: ") + e.Message;
            Append(Status);
            // Clears any fields a partial connect may have set, so CanFlash and Run treat the
            // adapter as disconnected.
            _link = null; _tp = null; _uds = null; _flasher = null;
        }
        finally
        {
            // Runs on both paths, so a failed connect never leaves the buttons disabled.
            Connecting = false;
        }
    }

    [RelayCommand]
    private Task Disconnect() => DisconnectAsync();

    /// <summary>
    /// Commands see the disconnected state at once, because the fields are cleared before the slow
    /// dispose on the worker thread.
    /// </summary>
    private async Task DisconnectAsync()
    {
        var tp = _tp; var link = _link;
        _link = null; _tp = null; _uds = null; _flasher = null;
        Connecting = true;
        try
        {
            await Task.Run(() =>
            {
                // Only one object is disposed: the ElmUds object when present, otherwise the bare
                // link. Errors while closing are swallowed so the UI state is always reset.
                try { if (tp != null) tp.Dispose(); else link?.Dispose(); } catch { }
            });
        }
        finally
        {
            Connecting = false;
            Connected = false;
            AdapterId = "";
            Status = Lang.L("Rozłączono", "Disconnected");
            Progress = 0;
            ProgressPhase = "";
            TransferText = "";
        }
    }

    /// <summary>
    /// Computed properties built on Busy get no notification of their own, so this handler raises
    /// one for each.
    /// </summary>
    partial void OnBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanFlash));
        OnPropertyChanged(nameof(CanToggleSleep));
    }

    partial void OnMaxBaudChanged(int value)
        => OnPropertyChanged(nameof(SelectedBaud));

    /// <summary>
    /// Applied to the live transport and Uds at once; while disconnected both are null, and Connect
    /// applies the level again.
    /// </summary>
    partial void OnLogLevelChanged(LogLevel value)
    {
        Logging.Apply(value, _tp, _uds);
        OnPropertyChanged(nameof(SelectedLogLevel));
        Append(Lang.L($"poziom dziennika: {value}", $"log level: {value}"));
    }

    partial void OnLogToFileChanged(bool value)
    {
        // While disconnected, the new setting takes effect on the next Connect, which always calls
        // OpenSink.
        if (Connected)
        {
            OpenSink();
            Append(value ? Lang.L("dziennik zapisywany do " + LogFile, "logging to " + LogFile) : Lang.L("zapis dziennika do pliku wyłączony", "log file writing off"));
        }
    }

    partial void OnConnectedChanged(bool value)
    {
        OnPropertyChanged(nameof(ConnectionText));
        OnPropertyChanged(nameof(CanFlash));
        OnPropertyChanged(nameof(CanToggleSleep));
    }
    partial void OnAdapterIdChanged(string value)
        => OnPropertyChanged(nameof(ConnectionText));

    /// <summary>
    /// Each newly chosen image is loaded and planned right away, so a bad file is flagged before
    /// any write is attempted.
    /// </summary>
    partial void OnMainPathChanged(string? value)
    {
        MainInfo = Describe(value ?? "", out var bad);
        MainPlanBad = bad;
    }

    partial void OnFlashPathChanged(string? value)
    {
        FlashInfo = Describe(value ?? "", out var bad);
        FlashPlanBad = bad;
    }

    /// <summary>
    /// Same mapping pattern as SelectedBaud; OnLogLevelChanged raises its change notification.
    /// </summary>
    public LogLevelOption? SelectedLogLevel
    {
        get => LogLevels.FirstOrDefault(l => l.Level == LogLevel);
        set { if (value != null) LogLevel = value.Level; }
    }


    // ---- zakładki ----
    public bool IsFirmwarePage => SelectedTab == 0;
    public bool IsEepromPage => SelectedTab == 1;
    public bool IsLogPage => SelectedTab == 2;
    /// <summary>
    /// Raises change notifications for the three page flags, which are derived from SelectedTab.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        OnPropertyChanged(nameof(IsFirmwarePage));
        OnPropertyChanged(nameof(IsEepromPage));
        OnPropertyChanged(nameof(IsLogPage));
    }
    /// <summary>
    /// The command parameter must be a number string such as "1"; any other text makes int.Parse
    /// throw.
    /// </summary>
    [RelayCommand]
    private void SetPage(string page)
    {
        SelectedTab = int.Parse(page);
    }

    // ---- wybór plików (okna dialogowe daje widok) ----
    [RelayCommand]
    private async Task PickSbl() => SblPath = await Pick(Lang.L("Wybierz VBF z SBL", "Choose the SBL VBF")) ?? SblPath;

    [RelayCommand]
    private async Task PickMain() => MainPath = await Pick(Lang.L("Wybierz VBF main", "Choose the main VBF")) ?? MainPath;

    [RelayCommand]
    private async Task PickFlash() => FlashPath = await Pick(Lang.L("Wybierz VBF flasha zewnętrznego", "Choose the external flash VBF")) ?? FlashPath;

    partial void OnRescueModeChanged(bool value) => OnPropertyChanged(nameof(WriteHint));

    private static string Refused => Lang.L("ODRZUCONY: ", "REFUSED: ");
    private static string CannotRead => Lang.L("nie można odczytać: ", "cannot read: ");

    /// <summary>
    /// Builds the one-line summary shown under a file picker and reports through bad whether the
    /// image can be written.
    /// </summary>
    private static string Describe(string path, out bool bad)
    {
        bad = false;
        // A missing or empty path gives an empty text with bad false, so a cleared picker shows no
        // warning.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
        try
        {
            var img = VbfImage.Load(path);
            // Computed before validation, so the summary still shows the erase areas even when the
            // plan is refused.
            var er = Flasher.PlanErase(img);
            string plan;
            // A refused plan still returns the full description, with the reason at its end; only
            // a load failure returns the short cannot-read text.
            try { Flasher.ValidatePlan(img, er); plan = "OK"; }
            catch (Exception e) { plan = Refused + e.Message; bad = true; }
            // Summed as long so the total of many areas cannot overflow int.
            var eraseBytes = er.Sum(e => (long)e.Length);
            // The computed marker appears when the VBF carries no erase list of its own, meaning
            // PlanErase derived the list.
            var computed = img.Erase.Count == 0 ? Lang.L(" (wyliczone)", " (computed)") : "";
            var crc = img.CrcOk ? "OK" : Lang.L("BŁĘDNE", "BAD");
            return Lang.L($"{img.PartNumber} {img.PartType}: bloki: {img.Regions.Count}, {img.TotalBytes:N0} B; kasowanie – obszary: {er.Count}, {eraseBytes:N0} B{computed}; CRC {crc}; plan: {plan}",
                          $"{img.PartNumber} {img.PartType}: blocks: {img.Regions.Count}, {img.TotalBytes:N0} B; erase – areas: {er.Count}, {eraseBytes:N0} B{computed}; CRC {crc}; plan: {plan}");
        }
        catch (Exception e) { bad = true; return CannotRead + e.Message; }
    }

    [RelayCommand]
    private async Task PickBaseline() => BaselinePath = await Pick(Lang.L("Wybierz obraz, który jest teraz w liczniku (VBF/BIN)", "Choose the image currently in the cluster (VBF/BIN)")) ?? BaselinePath;

    /// <summary>
    /// A null result means the dialog was cancelled or no picker was supplied. The Pick commands
    /// then keep the previous path through ??.
    /// </summary>
    private async Task<string?> Pick(string title) =>
        PickOpenAsync != null ? await PickOpenAsync(title, "vbf") : null;

    // ---- operacje ----
    private async Task<bool> Run(string what, Action work, bool confirm = true)
    {
        // Shared gate for all cluster operations. It refuses when disconnected or when another
        // operation holds Busy, and returns false so callers skip their follow-up steps.
        if (_flasher == null || Busy)
        {
            Status = Busy ? Lang.L("Trwa inna operacja", "Another operation is running") : Lang.L("Nie połączono", "Not connected");
            return false;
        }
        // Callers that asked the user earlier pass confirm as false to avoid a second prompt.
        if (confirm && ConfirmAsync != null && !await ConfirmAsync(Lang.L(what + "\n\nTo zapisuje do licznika przez adapter i może go uszkodzić. Kontynuować?", what + "\n\nThis writes to the cluster through the adapter and can damage it. Continue?")))
            return false;
        Busy = true;
        Status = what;
        // A new source per run. CancelOp and ToggleBusSleep cancel whichever run is current, and
        // the bus-quiet work reads _cts after this assignment.
        _cts = new CancellationTokenSource();
        _flasher.Cancel = _cts.Token;
        // Copied once at the start, so changing the checkboxes during an operation does not affect
        // it.
        _flasher.Verify = Verify;
        _flasher.QuietBus = QuietBus;
        // Captured locally because a disconnect can null _flasher while the work runs.
        var f = _flasher;
        try
        {
            await Task.Run(() =>
            {
                try { work(); }
                finally
                {
                    // Runs after the work on both success and failure, inside the worker. A
                    // failure here is only logged, so it cannot replace the work's own exception.
                    try { f.FinishQuiet(); }
                    catch (Exception e) { Append(Lang.L("koniec ciszy na magistrali: ", "ending quiet bus: ") + e.Message); }
                }
            });
            // Reached only when the work finished without throwing, so the method returns true
            // only for a completed operation.
            Status = what + Lang.L(" — gotowe", " — done");
            return true;
        }
        catch (Exception ex)
        {
            // The exception message is written to the log before the status is updated.
            Append(Lang.L("BŁĄD: ", "ERROR: ") + ex.Message);
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Status = what + Lang.L(" — BŁĄD: ", " — ERROR: ") + ex.Message);
            return false;
        }
        finally
        {
            // Posted so the reset happens on the UI thread in every case, success or failure.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => { Busy = false; Progress = 0; ProgressPhase = ""; TransferText = ""; });
        }
    }

    private CancellationTokenSource? _cts;
    [RelayCommand]
    private void CancelOp() => _cts?.Cancel();

    /// <summary>
    /// Concurrent execution is enabled so a second press can run while the first call is still
    /// awaiting the loop, and cancel it.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ToggleBusSleep()
    {
        // A second press only cancels the token; the first call's finally blocks wake the bus and
        // clear BusSleeping.
        if (BusSleeping)
        {
            _cts?.Cancel();
            return;
        }
        // Returns quietly when disconnected or busy; the button's CanToggleSleep normally prevents
        // both cases.
        if (_uds == null || Busy)
            return;
        var u = _uds;
        // Set before Run so CanToggleSleep stays true while Busy, which lets the user stop the
        // loop.
        BusSleeping = true;
        try
        {
            await Run(Lang.L("Cisza na magistrali", "Quiet bus"), () =>
            {
                // Run has already set _cts before starting this work, so the null-forgiving access
                // holds.
                var token = _cts!.Token;
                // The previous interval is restored in the finally below, so a 2000 ms interval is
                // in force only during this loop.
                int interval = u.QuietIntervalMs;
                u.QuietIntervalMs = 2000;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    u.QuietBus();
                    // Keeps the bus quiet until cancelled, calling QuietTick about every 100 ms
                    // and updating the elapsed time.
                    while (!token.IsCancellationRequested)
                    {
                        u.QuietTick(false);
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => TransferText = Lang.L($"magistrala wyciszona {sw.Elapsed:m\\:ss}", $"bus quiet {sw.Elapsed:m\\:ss}"));
                        // Waiting on the token's handle ends the wait as soon as cancellation is
                        // requested, rather than after the full 100 ms.
                        token.WaitHandle.WaitOne(100);
                    }
                }
                finally
                {
                    // Always wakes the modules, including when QuietBus or QuietTick throws.
                    u.EndQuiet(wake: true);
                    u.QuietIntervalMs = interval;
                }
            }, confirm: false);
        }
        finally
        {
            // Cleared even when Run refused to start, so the button text never stays on Wake.
            BusSleeping = false;
        }
    }

    /// <summary>
    /// Loaded fresh on each call, so an edit to the SBL file is picked up by the next operation. A
    /// missing selection throws, which callers turn into status text.
    /// </summary>
    private VbfImage RequireSbl()
    {
        if (SblPath == null)
            throw new InvalidOperationException(Lang.L("Nie wybrano SBL", "No SBL selected"));
        return VbfImage.Load(SblPath);
    }

    [RelayCommand]
    private Task WriteMain() => WriteImages(main: true, ext: false);

    [RelayCommand]
    private Task WriteFlash() => WriteImages(main: false, ext: true);

    [RelayCommand]
    private Task WriteBoth() => WriteImages(main: true, ext: true);

    /// <summary>
    /// A main image counts as full only when its erase plan is exactly one area covering the whole
    /// main range.
    /// </summary>
    private static bool IsFullMain(VbfImage img)
    {
        var er = Flasher.PlanErase(img);
        return er.Count == 1 && er[0].Start == Firmware.MainBase && er[0].Length == Firmware.MainSize;
    }

    private async Task<bool> ConfirmImage(VbfImage img, string name, bool isMain)
    {
        // Each check prompts only when a confirmation dialog exists; without one, the image is
        // accepted.
        if (!img.CrcOk && ConfirmAsync != null && !await ConfirmAsync(Lang.L("VBF " + name + ": błędna suma CRC. Zapisać mimo to?", name + " VBF: bad CRC. Write anyway?")))
            return false;
        if (isMain && !IsFullMain(img) && ConfirmAsync != null)
        {
            var er = Flasher.PlanErase(img);
            // Lists at most six areas; with eight areas, the first six are shown followed by ",
            // ...".
            var list = string.Join(", ", er.Take(6)) + (er.Count > 6 ? ", ..." : "");
            if (!await ConfirmAsync(
                Lang.L("Zapis częściowy: PBL kasuje całe sektory (" + list + "), a VBF zapisuje je w całości (sprawdzone). Reszta zostaje taka, jaka jest w liczniku, więc musi się zgadzać z obrazem, z którego zbudowano tę deltę (history/).", "Partial write: the PBL erases whole sectors (" + list + ") and the VBF writes them in full (checked). The rest stays as it is in the cluster, so it must match the image this delta was built from (history/).")
                + (RescueMode ? Lang.L("\n\nTRYB RATUNKOWY: po nieudanym zapisie reszta pamięci może być uszkodzona – bezpieczniej wgrać pełny obraz.", "\n\nRESCUE MODE: after a failed write the rest of the memory may be damaged – writing a full image is safer.") : "") + Lang.L(" Kontynuować?", " Continue?")))
                return false;
        }
        return true;
    }

    public string WriteHint => RescueMode
        ? Lang.L("RATUNEK: po potwierdzeniu wyłącz i włącz zasilanie licznika (KL30) – program czeka do 10 min na bootloader, potem zapisuje. Delta względem obrazu bazowego jest wyłączona (zawartość licznika nieznana).", "RESCUE: after confirming, power-cycle the cluster (KL30) – the program waits up to 10 min for the bootloader, then writes. Delta against the base image is off (cluster contents unknown).")
        : Lang.L("Sesja → security access → SBL → kasowanie (lista z VBF, całe sektory) → zapis → weryfikacja → reset. Pełny main ≈ 6 min, main + flash w jednej sesji ≈ 18 min.", "Session → security access → SBL → erase (list from the VBF, whole sectors) → write → verify → reset. Full main ≈ 6 min, main + flash in one session ≈ 18 min.");

    private string RescueNote => RescueMode
        ? Lang.L("\n\nRATUNEK: po potwierdzeniu wyłącz i włącz zasilanie licznika (KL30); program czeka do 10 min na bootloader.", "\n\nRESCUE: after confirming, power-cycle the cluster (KL30); the program waits up to 10 min for the bootloader.")
        : "";

    /// <summary>
    /// The order is: check paths, load images and check address ranges, confirm each image, decide
    /// on delta, validate everything, ask once more, and only then open a programming session.
    /// </summary>
    private async Task WriteImages(bool main, bool ext)
    {
        // Checked before the SBL is loaded, so a missing image path is reported first.
        if (main && string.IsNullOrEmpty(MainPath)) { Status = Lang.L("Nie wybrano VBF main", "No main VBF selected"); return; }
        if (ext && string.IsNullOrEmpty(FlashPath)) { Status = Lang.L("Nie wybrano VBF flasha zewnętrznego", "No external flash VBF selected"); return; }

        VbfImage? mainImg = null, extImg = null;
        VbfImage sbl;
        try
        {
            sbl = RequireSbl();
            if (main) mainImg = VbfImage.Load(MainPath!);
            if (ext) extImg = VbfImage.Load(FlashPath!);
            // ExtBase splits the two images: main regions must lie below it, and external flash
            // regions at or above it.
            if (mainImg != null && mainImg.Regions.Any(r => r.Addr >= Firmware.ExtBase))
                throw new InvalidOperationException(Lang.L("VBF main ma bloki w obszarze flasha zewnętrznego", "Main VBF has blocks in the external flash area"));
            if (extImg != null && extImg.Regions.Any(r => r.Addr < Firmware.ExtBase))
                throw new InvalidOperationException(Lang.L("VBF flasha ma bloki poza obszarem flasha zewnętrznego", "Flash VBF has blocks outside the external flash area"));
        }
        catch (Exception e) { Status = e.Message; return; }

        // Declining either image's prompt ends the whole write before anything is sent.
        if (mainImg != null && !await ConfirmImage(mainImg, "main", true)) return;
        if (extImg != null && !await ConfirmImage(extImg, Lang.L("flasha zewnętrznego", "external flash"), false)) return;

        // Copied so a change to RescueMode during the prompts does not alter this write.
        bool rescue = RescueMode;
        // Delta applies only outside rescue mode and only to a main image with a single region
        // covering exactly the whole main area. A partial image is written normally even with
        // DeltaMode on.
        bool delta = mainImg != null && DeltaMode && !rescue &&
                     mainImg.Regions.Count == 1 && mainImg.Regions[0].Addr == Firmware.MainBase && mainImg.Regions[0].Data.Length == Firmware.MainSize;
        byte[]? baseline = null;
        // Delta compares against a full main image, so a missing or unreadable baseline stops the
        // write here, before any prompt.
        if (delta)
        {
            if (BaselinePath == null)
            {
                Status = Lang.L("Delta wymaga obrazu bazowego", "Delta needs a base image");
                return;
            }
            try { baseline = LoadFullMain(BaselinePath); }
            catch (Exception e) { Status = CannotRead + e.Message; return; }
        }
        // cała sesja jest pisana po walidacji całości; gdy VBF nie da się zbudować,
        // połowa licznika nie dostaje nowego oprogramowania
        var plain = new List<VbfImage>();
        // A delta main is written by WriteDelta and is left out of this list.
        if (mainImg != null && !delta) plain.Add(mainImg);
        if (extImg != null) plain.Add(extImg);
        // All plain images are validated together before the session starts, so one refused image
        // blocks the others too.
        try { if (plain.Count > 0) Flasher.ValidateAll(plain); }
        catch (Exception e) { Status = Refused + e.Message; Append(Status); return; }

        // Example: main and external flash together give the one-session text whether or not delta
        // applies; main alone names either delta or its block count.
        string what = (main ? (ext ? Lang.L("Zapis main + flash zewnętrzny (jedna sesja)", "Write main + external flash (one session)")
                                   : (delta ? Lang.L("Zapis main (delta względem obrazu bazowego)", "Write main (delta against the base image)") : Lang.L($"Zapis main (bloki: {mainImg!.Regions.Count}, według listy kasowania z VBF)", $"Write main (blocks: {mainImg!.Regions.Count}, erase list from the VBF)")))
                           : Lang.L("Zapis flasha zewnętrznego", "Write external flash"))
                      + (rescue ? Lang.L(" — RATUNEK", " — RESCUE") : "");
        // This is the final prompt, which is why Run below is called with confirm false.
        if (ConfirmAsync != null && !await ConfirmAsync(what + "\n\n" + Lang.L("To zapisuje do licznika przez adapter i może go uszkodzić.", "This writes to the cluster through the adapter and can damage it.") + RescueNote + "\n\n" + Lang.L("Kontynuować?", "Continue?"))) return;
        await Run(what, () =>
        {
            // One programming session is used for both delta and plain writes, followed by a
            // single Reset.
            _flasher!.EnterProgramming(sbl, rescue);
            // Delta writes get their own VerifyBlocks call, guarded by the Verify checkbox.
            if (delta)
            {
                _flasher.WriteDelta(FlashTarget.Main, mainImg!, baseline!, Firmware.MainBase);
                if (Verify) _flasher.VerifyBlocks(mainImg!);
            }
            // Runs after the delta write when the external flash image is also selected.
            if (plain.Count > 0) _flasher.WriteAll(plain);
            _flasher.Reset();
        }, false);
    }

    [RelayCommand]
    private Task DumpMain() => Dump("main", Firmware.MainBase, Firmware.MainSize, "main-dump_00005000.bin");

    [RelayCommand]
    private Task DumpFlash() => Dump(Lang.L("flasha zewnętrznego", "external flash"), Firmware.ExtBase, Firmware.ExtSize, "flash-dump_30000000.bin");

    /// <summary>
    /// Asks for the save path before loading the SBL, so cancelling the dialog costs nothing.
    /// </summary>
    private async Task Dump(string what, uint addr, int size, string suggested)
    {
        if (PickSaveAsync == null) return;
        // The suggested name keeps the base of the given file name and adds a time stamp in
        // yyyyMMdd_HHmmss form.
        var path = await PickSaveAsync($"{Path.GetFileNameWithoutExtension(suggested)}_{DateTime.Now:yyyyMMdd_HHmmss}.bin");
        if (path == null) return;
        VbfImage sbl;
        // A missing or unreadable SBL is shown as status and no session is opened.
        try { sbl = RequireSbl(); }
        catch (Exception e) { Status = e.Message; return; }
        // If writing the file fails, Reset is skipped, but Run still ends the quiet bus and
        // reports the error.
        await Run(Lang.L("Zrzut " + what, "Dump " + what), () =>
        {
            _flasher!.EnterProgramming(sbl, false);
            var data = _flasher.DumpMemory(addr, (uint)size);
            File.WriteAllBytes(path, data);
            Append(Lang.L($"Zapisano {path} ({data.Length} B, 0x{addr:X8})", $"Saved {path} ({data.Length} B, 0x{addr:X8})"));
            _flasher.Reset();
        }, false);
    }

    // ---- EEPROM ----
    [RelayCommand]
    private async Task ReadEeprom()
    {
        // Checked before the unsaved-changes prompt, so a disconnected user is not asked anything.
        if (_flasher == null) { Status = Lang.L("Nie połączono", "Not connected"); return; }
        if (Ee.ChangedBytes > 0 && ConfirmAsync != null && !await ConfirmAsync(Lang.L("Niezapisane zmiany w EEPROM przepadną. Odczytać ponownie?", "Unsaved EEPROM changes will be lost. Read again?")))
            return;
        // Stays null when Run refuses to start or the read fails, and the check below then leaves
        // the editor unchanged.
        byte[]? data = null;
        await Run(Lang.L("Odczyt EEPROM", "Read EEPROM"), () =>
        {
            // The SBL is loaded inside the work here, so a missing SBL shows as an ERROR status
            // from Run.
            _flasher!.EnterProgramming(RequireSbl(), false);
            data = _flasher.DumpMemory(EepromMap.PblWindow, EepromMap.Size);
            _flasher.Reset();
        }, false);
        if (data == null) return;
        Ee.Load(data, Lang.L($"licznik ({AdapterId}), {DateTime.Now:HH:mm:ss}", $"cluster ({AdapterId}), {DateTime.Now:HH:mm:ss}"));
        // Marks the loaded bytes as coming from this cluster, which WriteEepromToCluster requires.
        EeFromCluster = true;
    }

    [RelayCommand]
    private async Task OpenEepromFile()
    {
        if (PickOpenAsync == null) return;
        var path = await PickOpenAsync(Lang.L("Otwórz obraz EEPROM (2 KB, .bin)", "Open EEPROM image (2 KB, .bin)"), "bin");
        if (path == null) return;
        try
        {
            Ee.Load(File.ReadAllBytes(path), Path.GetFileName(path));
            // An image opened from a file cannot be written back until the EEPROM is read from the
            // cluster again.
            EeFromCluster = false;
            Append(Lang.L("EEPROM wczytany z ", "EEPROM loaded from ") + path);
        }
        catch (Exception e) { Status = e.Message; }
    }

    /// <summary>
    /// Saves the current edited bytes rather than the originally loaded ones.
    /// </summary>
    [RelayCommand]
    private async Task SaveEepromFile()
    {
        if (!Ee.Loaded || PickSaveAsync == null) return;
        var path = await PickSaveAsync($"eeprom_{DateTime.Now:yyyyMMdd_HHmmss}.bin");
        if (path != null)
        {
            // A failed write shows its message as status and skips the saved line in the log.
            try { File.WriteAllBytes(path, Ee.Cur); }
            catch (Exception e) { Status = e.Message; return; }
            Append(Lang.L("Zapisano ", "Saved ") + path);
        }
    }

    [RelayCommand]
    private async Task WriteEepromToCluster()
    {
        // The checks run in this order: connection and loaded data, permission checkbox, origin of
        // the data, writability of the changes, and at least one changed run.
        if (!Ee.Loaded || _flasher == null) { Status = Lang.L("Nie połączono albo nic nie wczytano", "Not connected or nothing loaded"); return; }
        if (!EepromExperimentalWrite) { Status = Lang.L("Najpierw zezwól na zapis EEPROM", "Allow EEPROM writing first"); return; }
        // Writes only the bytes that differ from the cluster's own contents, so the image being
        // edited must have been read from it.
        if (!EeFromCluster) { Status = Lang.L("Najpierw odczytaj EEPROM z tego licznika (zmiany są nakładane na jego zawartość)", "Read the EEPROM from this cluster first (changes are applied on top of its contents)"); return; }
        // Only InvalidOperationException is turned into status text; any other exception type
        // propagates.
        try { EepromMap.CheckWritable(Ee.Orig, Ee.Cur); }
        catch (InvalidOperationException e) { Status = e.Message; return; }
        // Each run is an offset and the changed bytes that follow it; only these runs are written.
        var runs = EepromMap.ChangedRuns(Ee.Orig, Ee.Cur);
        if (runs.Count == 0) { Status = Lang.L("EEPROM: nic nie zmieniono", "EEPROM: nothing changed"); return; }
        // Example: a four-byte change at offset 0x1A is listed as "0x01A+4".
        var list = string.Join(", ", runs.Select(r => $"0x{r.Addr:X3}+{r.Data.Length}"));
        // Commit happens only when Run returns true, meaning every run was written and read back
        // equal.
        if (await Run(Lang.L("Zapis bajtów konfiguracji EEPROM " + list, "Write EEPROM configuration bytes " + list), () =>
        {
            _flasher!.EnterProgramming(RequireSbl(), false);
            foreach (var (off, data) in runs)
            {
                // The offset is added to PblWindow, the same base the EEPROM read uses.
                _uds!.Download(EepromMap.PblWindow + (uint)off, data);
                // Each run is read back at once. A mismatch throws, which skips the remaining runs
                // and Reset and keeps the edits uncommitted.
                if (!_flasher.DumpMemory(EepromMap.PblWindow + (uint)off, (uint)data.Length).AsSpan().SequenceEqual(data))
                    throw new UdsException(Lang.L($"EEPROM 0x{off:X3}: odczyt kontrolny różni się od zapisanych danych", $"EEPROM 0x{off:X3}: read-back differs from the written data"));
                Append(Lang.L($"EEPROM 0x{off:X3}..0x{off + data.Length - 1:X3} zapisany, odczyt kontrolny OK", $"EEPROM 0x{off:X3}..0x{off + data.Length - 1:X3} written, read-back OK"));
            }
            _flasher.Reset();
        }, confirm: true))
            Ee.Commit();
    }

    /// <summary>Pamięć programu main (0x5000–0xFFFFF), luki wypełnione 0xFF (skasowane).</summary>
    private static byte[] LoadFullMain(string path)
    {
        // 0x100000 - 0x5000 = 0xFB000 (1028096) bytes, and index 0 is address 0x5000. Bytes not
        // covered stay erased (0xFF).
        var full = new byte[Firmware.MainSize];
        // Every byte starts at 0xFF, so any part that no region or file covers reads as erased.
        Array.Fill(full, (byte)0xFF);
        // The extension check ignores case, so ".VBF" also loads as a VBF. Any other extension is
        // read as a raw binary.
        if (path.EndsWith(".vbf", StringComparison.OrdinalIgnoreCase))
        {
            // Each region is copied at its offset from MainBase. A region that does not fit in the
            // buffer makes Array.Copy throw, and the caller reports this as cannot read.
            foreach (var r in VbfImage.Load(path).Regions)
                Array.Copy(r.Data, 0, full, (int)(r.Addr - Firmware.MainBase), r.Data.Length);
        }
        else
        {
            var data = File.ReadAllBytes(path);
            // A BIN is taken as starting at 0x5000. A longer file is cut to 1028096 bytes, and a
            // shorter one leaves an 0xFF tail.
            Array.Copy(data, full, Math.Min(data.Length, full.Length));
        }
        // The buffer is always exactly MainSize bytes long, the length WriteDelta receives as its
        // baseline.
        return full;
    }
}
