/*
 * Runs an always-on overlay that reads the scoreboard and the match clock from screenshots and
 * shares the results with a room of other players over a WebSocket relay. Global hotkeys reach
 * WndProc and start a scan, a broadcast or the timer loop, or hide the window. Handlers can't
 * await, so the async work they start goes through Run, which puts any failure on the status line.
 * Settings are loaded once in the constructor and saved after each change, and KeepPremiumAndSave
 * carries the premium fields over from the old settings. Closing is held back until the timer loop
 * has stopped and the room has been told the session ended.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using OpenCvSharp;
using WWMTool.Models;
using WWMTool.Services;
using Window = System.Windows.Window;

namespace WWMTool;

public partial class MainWindow : Window
{
    /// <summary>
    /// CheckPremiumStatusAsync posts the username here as JSON and reads ok, lifetime, expiry and
    /// token from the reply.
    /// </summary>
    private const string PremiumStatusUrl = "https://premium-server.example/premium/status";
    private const string DefaultRelayUrl = "wss://relay-server.example/ws";
    private const string NotificationSound = "Notification.mp3";
    /// <summary>
    /// One client shared for the app's life; the 15 s timeout bounds how long the startup premium
    /// check, and so the promo that follows it, can be held up.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// OCR data folder beside the executable, used by both the clock scanner and the scoreboard
    /// analyzer.
    /// </summary>
    private static readonly string TessdataDir = Path.Combine(AppContext.BaseDirectory, "tessdata");
    private static readonly string SoundsDir = Path.Combine(AppContext.BaseDirectory, "Sounds");
    /// <summary>
    /// A MediaPlayer that is collected stops playing, so each one is held here until it ends.
    /// </summary>
    private static readonly List<MediaPlayer> PlayingSounds = new();

    /// <summary>
    /// WM_HOTKEY is the Windows message a registered hotkey sends; MOD_NOREPEAT keeps a held key
    /// from firing again and again.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// UnregisterHotkeys loops from ShowHotkeyId to TimerHotkeyId, so any new id must stay inside
    /// that unbroken range.
    /// </summary>
    private const int ShowHotkeyId = 1, BroadcastHotkeyId = 2, OcrHotkeyId = 3, TimerHotkeyId = 4;

    private readonly AppSettingsService _settingsService = new();
    private readonly ScoreboardAnalyzer _analyzer = new();
    private readonly MatchTimerScanner _timerScanner = new();
    private readonly SyncClient _sync = new();
    /// <summary>
    /// Replaced as a whole by KeepPremiumAndSave, so no other object should keep the old instance.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// Replaced on every StartTimerAsync, so the spawn and alert flags of one match never carry
    /// into the next.
    /// </summary>
    private MatchTimerService _matchTimer = new();
    /// <summary>
    /// Null means no timer loop is running; the start, stop and set-time paths all test this.
    /// </summary>
    private CancellationTokenSource? _timerCts;
    /// <summary>
    /// Awaited by StopTimerAsync so that no scan is still under way when the session end is
    /// published.
    /// </summary>
    private Task _timerLoop = Task.CompletedTask;
    private OcrDebugWindow? _ocrDebugWindow;
    private HwndSource? _hwndSource;
    /// <summary>
    /// Set only on the UI thread, so checking it and then setting it can't race.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// _closing marks that teardown has begun; _readyToClose lets the second Close call go through
    /// once teardown is done.
    /// </summary>
    private bool _closing;
    private bool _readyToClose;

    /// <summary>
    /// WWMTOOL_RELAY_URL points the room at another relay, such as the stand-in in stubs/relay.
    /// </summary>
    private static string RelayUrl =>
        Environment.GetEnvironmentVariable("WWMTOOL_RELAY_URL") is { Length: > 0 } url ? url : DefaultRelayUrl;

    public MainWindow()
    {
        InitializeComponent();
        _settings = _settingsService.Load();
        Width = _settings.OverlayWidth;
        Height = _settings.OverlayHeight;
        Opacity = _settings.OverlayOpacity;
        TextElement.SetFontSize(OverlayPanel, _settings.OverlayFontSize);
        RoomCodeTextBox.Text = _settings.RoomCode;
        // Hotkeys are only shown here; registering them needs the window handle, which
        // Window_ContentRendered gets.
        ShowHotkeys();

        // The client raises its events on its own threads.
        _sync.MessageReceived += (_, message) => Dispatcher.InvokeAsync(() => ShowRoomMessage(message));
        // IsIntentionalDisconnect tells a user's own disconnect apart from a lost connection,
        // which only changes the text shown.
        _sync.Disconnected += (_, _) => Dispatcher.InvokeAsync(() =>
        {
            StatusText.Text = _sync.IsIntentionalDisconnect ? "Disconnected" : "Connection lost, reconnecting...";
            ShowConnection();
        });
        _sync.Reconnected += (_, _) => Dispatcher.InvokeAsync(() =>
        {
            StatusText.Text = "Reconnected to the room.";
            ShowConnection();
        });
    }

    public string GetCurrentUsername() => _settings.Username;

    /// <summary>
    /// Static so other windows can play the sound without this instance; MediaPlayer takes a volume
    /// from 0 to 1.
    /// </summary>
    public static void PlayNotificationSoundAtVolume(double volume) => PlaySound(NotificationSound, volume);

    /// <summary>
    /// Asks the premium server about this user. Any failure keeps the stored premium state.
    /// </summary>
    public async Task CheckPremiumStatusAsync()
    {
        try
        {
            // The body is built as a string rather than serialized, so quotes in the name rely on
            // EscapeJson.
            var body = $"{{\"username\":\"{ActivatePremiumWindow.EscapeJson(_settings.Username)}\"}}";
            var content = new StringContent(body, Encoding.UTF8, new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"));
            // The status code is not checked; an error body that isn't JSON makes Parse throw, and
            // the catch keeps the stored state.
            var resp = await Http.PostAsync(PremiumStatusUrl, content);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;

            // A missing or false ok leaves the settings untouched; an ok that isn't a boolean
            // makes GetBoolean throw into the catch.
            if (root.TryGetProperty("ok", out var okProp) && okProp.GetBoolean())
            {
                // All three are read before any is stored, so a malformed reply changes nothing.
                var lifetime = root.TryGetProperty("lifetime", out var lifetimeProp) && lifetimeProp.GetBoolean();
                // Text without an offset is taken as UTC and text with one is converted to UTC; a
                // missing or null expiry gives DateTime.MinValue.
                var expiry = root.TryGetProperty("expiry", out var expiryProp) && expiryProp.GetString() is { } text
                    ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)
                    : DateTime.MinValue;
                // A missing or null token is stored as an empty string.
                var token = root.TryGetProperty("token", out var tokenProp) ? tokenProp.GetString() ?? "" : "";
                _settings.PremiumLifetime = lifetime;
                _settings.PremiumExpiry = expiry;
                _settings.PremiumToken = token;
                _settingsService.Save(_settings);
            }
        }
        catch { }
        // Runs after a failure as well, so the label always shows whatever state is stored now.
        PremiumText.Text = _settings.IsPremiumActive ? "Premium" : "Free";
    }

    private async void Window_ContentRendered(object? sender, EventArgs e)
    {
        // On first run the name dialog comes first; if it is cancelled the name stays blank and
        // startup goes on.
        if (string.IsNullOrWhiteSpace(_settings.Username))
        {
            var setup = new SettingsWindow(_settings, forceUsername: true) { Owner = this };
            if (setup.ShowDialog() == true && setup.ResultSettings != null)
                KeepPremiumAndSave(setup.ResultSettings);
        }

        // The hook must be in place before RegisterHotkeys, which does nothing while _hwndSource
        // is null.
        _hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        _hwndSource.AddHook(WndProc);
        RegisterHotkeys();

        // A failed OCR setup only takes away the clock; scans, the room and hotkeys still work.
        try
        {
            _timerScanner.Initialize(TessdataDir);
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Match clock OCR unavailable: {ex.Message}";
        }

        // The promo appears only after the check, so a premium state just confirmed by the server
        // suppresses it.
        await CheckPremiumStatusAsync();
        if (!_settings.IsPremiumActive && !_settings.PremiumPromoDismissed)
            ShowPremiumPromo();
    }

    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Second pass: teardown is done, so the close is allowed.
        if (_readyToClose) return;
        // The room must hear the session end before the window goes, so the close waits for it.
        e.Cancel = true;
        // A close asked for again during teardown stays cancelled and starts nothing new.
        if (_closing) return;
        _closing = true;

        // Hotkeys exist only if the handle was obtained in Window_ContentRendered.
        if (_hwndSource != null) UnregisterHotkeys();
        // A failure here is swallowed so the window still closes and the settings are still saved.
        try
        {
            await StopTimerAsync();
            await _sync.DisconnectAsync();
        }
        catch { }
        // Disposed only after StopTimerAsync, since the timer loop calls the scanner.
        _timerScanner.Dispose();
        // The real size is saved so the next start restores it.
        _settings.OverlayWidth = ActualWidth;
        _settings.OverlayHeight = ActualHeight;
        _settingsService.Save(_settings);
        _readyToClose = true;
        Close();
    }

    /// <summary>
    /// Dragging with the left button anywhere on the overlay moves it.
    /// </summary>
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SettingsWindow(_settings, false) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.ResultSettings == null) return;

        KeepPremiumAndSave(dialog.ResultSettings);
        // The keys may have changed, so all hotkeys are registered anew.
        RegisterHotkeys();
        // The name can change in the dialog, so the client, the room and the premium check all get
        // the new one.
        _sync.SetUsername(_settings.Username);
        Run(async () =>
        {
            await _sync.PublishNameAsync(_settings.Username);
            await CheckPremiumStatusAsync();
        });
    }

    /// <summary>
    /// SettingsWindow builds new settings that hold no premium state, so it is carried over.
    /// </summary>
    private void KeepPremiumAndSave(AppSettings result)
    {
        result.PremiumToken = _settings.PremiumToken;
        result.PremiumExpiry = _settings.PremiumExpiry;
        result.PremiumLifetime = _settings.PremiumLifetime;
        result.PremiumPromoDismissed = _settings.PremiumPromoDismissed;
        // The dialog's result becomes the live settings from here on.
        _settings = result;
        _settingsService.Save(_settings);
        // This updates the text only; callers that change keys must also call RegisterHotkeys.
        ShowHotkeys();
    }

    private void PremiumButton_Click(object sender, RoutedEventArgs e) => ShowPremiumPromo();

    private void ShowPremiumPromo()
    {
        var promo = new PremiumPromoWindow { Owner = this };
        promo.ShowDialog();
        // Saved at once so the promo stays hidden on later starts.
        if (promo.DismissForever)
        {
            _settings.PremiumPromoDismissed = true;
            _settingsService.Save(_settings);
        }
    }

    private void OcrDebugButton_Click(object sender, RoutedEventArgs e)
    {
        if (_ocrDebugWindow != null)
        {
            _ocrDebugWindow.Activate();
            return;
        }
        _ocrDebugWindow = new OcrDebugWindow { Owner = this };
        // Clearing the field lets the next click open a new window, and it stops scans from
        // sending frames to a closed window.
        _ocrDebugWindow.Closed += (_, _) => _ocrDebugWindow = null;
        _ocrDebugWindow.Show();
    }

    private void ConnectButton_Click(object sender, RoutedEventArgs e) => Run(async () =>
    {
        if (_sync.IsConnected)
        {
            await _sync.DisconnectAsync();
        }
        else
        {
            // Saved before connecting, so the code is remembered even if connecting fails.
            _settings.RoomCode = RoomCodeTextBox.Text.Trim();
            _settingsService.Save(_settings);
            StatusText.Text = "Connecting...";
            // The code is escaped into the query, so "a b" is sent as room=a%20b.
            await _sync.ConnectAsync(RelayUrl + "?room=" + Uri.EscapeDataString(_settings.RoomCode));
            _sync.SetUsername(_settings.Username);
            await _sync.PublishNameAsync(_settings.Username);
            // If the connect or publish throws, Run replaces "Connecting..." with the error.
            StatusText.Text = $"Connected to room {_settings.RoomCode}.";
        }
        ShowConnection();
    });

    private void AlertButton_Click(object sender, RoutedEventArgs e) =>
        Run(() => _sync.PublishAlertAsync(_settings.Username, MessageTextBox.Text));

    private void SetTimeButton_Click(object sender, RoutedEventArgs e)
    {
        // m:ss in the invariant culture, so "24:30" gives 24 minutes 30 seconds; any other shape
        // is refused here.
        if (!TimeSpan.TryParseExact(MatchTimeTextBox.Text.Trim(), @"m\:ss", CultureInfo.InvariantCulture, out var time))
        {
            StatusText.Text = "Type the match time as m:ss, for example 24:30.";
            return;
        }
        // Run starts StartTimerAsync at once and runs it up to its first await, so the new
        // MatchTimerService already exists on the next line and gets the forced time.
        if (_timerCts == null)
            Run(StartTimerAsync);
        _matchTimer.ForceSetMatchTime(time);
    }

    private void ShowConnection()
    {
        // Only the button text and peer count change here; StatusText is set by the callers.
        ConnectButton.Content = _sync.IsConnected ? "Disconnect" : "Connect";
        if (!_sync.IsConnected)
            PeerCountText.Text = "";
    }

    private void ShowRoomMessage(SyncHealerMessage message)
    {
        // Compared in lower case, so peerCount or sessionStart from the relay also match; unknown
        // types are ignored.
        switch (message.Type.ToLowerInvariant())
        {
            case "healers":
                TeamText.Text = message.ToChatString();
                break;
            case "broadcast":
                RoomMessageText.Text = message.ToChatString();
                PlayNotificationSound();
                break;
            case "alert":
                RoomMessageText.Text = $"[Alert] {message.Sender}: {message.BroadcastText}";
                PlayNotificationSound();
                break;
            case "peercount":
                PeerCountText.Text = $"{message.Count} in room";
                break;
            case "system":
            case "hoststatus":
                StatusText.Text = message.Message;
                break;
            case "roomshutdownwarning":
                StatusText.Text = $"The room closes in {message.MinutesLeft} min.";
                break;
            case "roomshutdowncancelled":
                StatusText.Text = "The room will stay open.";
                break;
            case "roomshutdown":
                RoomMessageText.Text = message.Message;
                // The room is closing, so this client leaves as well.
                Run(_sync.DisconnectAsync);
                break;
            case "sessionstart":
                RoomMessageText.Text = $"{message.Sender} started a match.";
                break;
            case "sessionend":
                RoomMessageText.Text = $"{message.Sender} ended a match.";
                break;
        }
    }

    private void ShowHotkeys() =>
        HotkeysText.Text = $"Show {_settings.HotkeyDisplay} · Scan {_settings.OcrHotkeyDisplay} · " +
                           $"Broadcast {_settings.BroadcastHotkeyDisplay} · Timer {_settings.TimerHotkeyDisplay}";

    private void RegisterHotkeys()
    {
        if (_hwndSource == null) return;
        // All four are freed first so that a changed key does not leave the old combination held.
        UnregisterHotkeys();
        RegisterHotkey(ShowHotkeyId, _settings.HotkeyCtrl, _settings.HotkeyAlt, _settings.HotkeyShift, _settings.HotkeyKey, _settings.HotkeyDisplay);
        RegisterHotkey(BroadcastHotkeyId, _settings.BroadcastHotkeyCtrl, _settings.BroadcastHotkeyAlt, _settings.BroadcastHotkeyShift, _settings.BroadcastHotkeyKey, _settings.BroadcastHotkeyDisplay);
        RegisterHotkey(OcrHotkeyId, _settings.OcrHotkeyCtrl, _settings.OcrHotkeyAlt, _settings.OcrHotkeyShift, _settings.OcrHotkeyKey, _settings.OcrHotkeyDisplay);
        RegisterHotkey(TimerHotkeyId, _settings.TimerHotkeyCtrl, _settings.TimerHotkeyAlt, _settings.TimerHotkeyShift, _settings.TimerHotkeyKey, _settings.TimerHotkeyDisplay);
    }

    private void RegisterHotkey(int id, bool ctrl, bool alt, bool shift, string key, string display)
    {
        // Example: Ctrl and Shift give 0x4000 | 0x2 | 0x4 = 0x4006; only the first character of
        // the key is used, so "k" registers 0x4B.
        uint modifiers = MOD_NOREPEAT | (ctrl ? MOD_CONTROL : 0) | (alt ? MOD_ALT : 0) | (shift ? MOD_SHIFT : 0);
        // The virtual-key code of a letter or digit is its upper-case character code.
        if (string.IsNullOrEmpty(key) || !RegisterHotKey(_hwndSource!.Handle, id, modifiers, char.ToUpperInvariant(key[0])))
            StatusText.Text = $"Hotkey {display} could not be registered.";
    }

    private void UnregisterHotkeys()
    {
        // The result is ignored; freeing an id that was never registered does no harm here.
        for (int id = ShowHotkeyId; id <= TimerHotkeyId; id++)
            UnregisterHotKey(_hwndSource!.Handle, id);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other messages are left to WPF; for WM_HOTKEY, wParam carries the id given to
        // RegisterHotKey.
        if (msg != WM_HOTKEY) return IntPtr.Zero;
        handled = true;
        switch (wParam.ToInt32())
        {
            case ShowHotkeyId:
                if (IsVisible) Hide();
                else Show();
                break;
            case BroadcastHotkeyId:
                Run(() => _sync.PublishBroadcastAsync(_settings.Username, MessageTextBox.Text));
                break;
            case OcrHotkeyId:
                Run(ScanScoreboardAsync);
                break;
            case TimerHotkeyId:
                // Toggles: the loop runs while _timerCts is set.
                Run(() => _timerCts == null ? StartTimerAsync() : StopTimerAsync());
                break;
        }
        return IntPtr.Zero;
    }

    private async Task ScanScoreboardAsync()
    {
        // The analyzer keeps the last annotated frame, so two scans must not overlap.
        if (_scanning) return;
        _scanning = true;
        try
        {
            // Read on the UI thread before Task.Run, since a WPF control can't be read from a pool
            // thread.
            bool enemySide = EnemySideCheckBox.IsChecked == true;
            StatusText.Text = "Scanning...";
            // Capture and OCR run on a pool thread; the screenshot is disposed as soon as the
            // analysis returns.
            var result = await Task.Run(() =>
            {
                using var screenshot = CaptureScreen();
                return _analyzer.AnalyzeFrame(screenshot, TessdataDir, "eng", enemySide, AppContext.BaseDirectory);
            });

            StatusText.Text = result.StatusMessage;
            ResultText.Text = result.ChatReadyText;
            // Ready to paste into the game's chat.
            Clipboard.SetText(result.ChatReadyText);
            if (_ocrDebugWindow != null)
            {
                // UpdateFrame gets the frame only for the call; it is disposed right after.
                using var annotated = _analyzer.GetLastAnnotated();
                if (annotated != null)
                    _ocrDebugWindow.UpdateFrame(annotated, result.RowDiagnostics, result.OcrDiagnostics, result.FrameInfo);
            }
            PlayNotificationSound();
            // Published last, so a relay failure still leaves the result on screen and in the
            // clipboard.
            await _sync.PublishRolesAsync(result.Players, enemySide ? "Enemy" : "Ally");
        }
        finally
        {
            // Reset even when the scan throws, so a failed scan never blocks later ones.
            _scanning = false;
        }
    }

    private async Task StartTimerAsync()
    {
        // The alert flags belong to one match, so every start gets a new service.
        _matchTimer = new MatchTimerService();
        // The loop is not awaited; its task is kept so StopTimerAsync can wait for it.
        _timerCts = new CancellationTokenSource();
        _timerLoop = RunTimerAsync(_timerCts.Token);
        await _sync.PublishSessionStartAsync();
    }

    private async Task StopTimerAsync()
    {
        if (_timerCts == null) return;
        _timerCts.Cancel();
        // Cleared before awaiting, so a second stop returns at once and the timer hotkey sees the
        // timer as stopped.
        _timerCts = null;
        // Waits for the current pass to end so no timer update reaches the room after the session
        // end.
        await _timerLoop;
        await _sync.PublishSessionEndAsync();
    }

    private async Task RunTimerAsync(CancellationToken token)
    {
        // Started on the UI thread, so after each await the loop is back there and can set the
        // texts.
        var lastHeartbeat = DateTime.Now;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Roughly one pass a second: scan time plus the one-second delay below.
                var scanned = await Task.Run(() =>
                {
                    using var screenshot = CaptureScreen();
                    return _timerScanner.ScanTimer(screenshot);
                });
                // A stop during the scan must not publish timers after it.
                if (token.IsCancellationRequested) break;

                var state = _matchTimer.ProcessScannedTime(scanned);
                ShowTimers(state);
                // A copy, because PlayInOrder takes files from the queue it is given.
                PlayInOrder(new Queue<string>(state.VoiceAlerts));
                if (state.PlayBossSound)
                    PlayNotificationSound();
                await _sync.PublishTimersAsync(state);
                if (DateTime.Now - lastHeartbeat >= TimeSpan.FromSeconds(30))
                {
                    lastHeartbeat = DateTime.Now;
                    await _sync.PublishHeartbeatAsync();
                }
            }
            catch (Exception ex)
            {
                // A failed pass only shows its error; the loop keeps going.
                StatusText.Text = ex.Message;
            }

            try
            {
                // A cancelled delay throws; the exception is swallowed and the while condition
                // then ends the loop.
                await Task.Delay(1000, token);
            }
            catch (OperationCanceledException) { }
        }
    }

    private void ShowTimers(MatchTimerState state)
    {
        // mm pads the minutes, so 4:30 shows as "04:30"; no reading yet shows nothing.
        MatchTimeText.Text = state.CurrentMatchTime is { } time ? time.ToString(@"mm\:ss") : "";
        JungleText.Text = state.ShowJungleTimer ? state.JungleTimerText : "";
        // JungleColor is a colour string such as "#FF4500"; one that can't be converted throws
        // into the loop's catch.
        JungleText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(state.JungleColor));
        BossText.Text = state.ShowBossTimer ? state.BossTimerText : "";
        HalftimeText.Text = state.ShowHalftimeTimer ? state.HalftimeTimerText : "";
    }

    /// <summary>
    /// Runs an action that a handler can't await; a failure shows on the status line.
    /// </summary>
    private async void Run(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// NotificationVolume is a percentage, so 80 gives 0.8.
    /// </summary>
    private void PlayNotificationSound() => PlayNotificationSoundAtVolume(_settings.NotificationVolume / 100.0);

    /// <summary>
    /// Voice alerts play one after another, each when the one before it ends.
    /// </summary>
    private void PlayInOrder(Queue<string> files)
    {
        if (files.Count == 0) return;
        // The queue is shared by the handlers, so each ending plays the next file until the queue
        // is empty.
        var player = PlaySound(files.Dequeue(), _settings.NotificationVolume / 100.0);
        // Failure moves on as well, so a missing file does not stop the rest.
        player.MediaEnded += (_, _) => PlayInOrder(files);
        player.MediaFailed += (_, _) => PlayInOrder(files);
    }

    private static MediaPlayer PlaySound(string file, double volume)
    {
        var player = new MediaPlayer { Volume = volume };
        // Held in PlayingSounds until it ends, per the note on that list.
        PlayingSounds.Add(player);
        player.MediaEnded += (_, _) =>
        {
            PlayingSounds.Remove(player);
            player.Close();
        };
        player.MediaFailed += (_, _) => PlayingSounds.Remove(player);
        // Files are looked up in the Sounds folder beside the executable.
        player.Open(new Uri(Path.Combine(SoundsDir, file)));
        player.Play();
        return player;
    }

    /// <summary>
    /// Copies the primary screen into a BGR Mat, the layout the scanners read.
    /// </summary>
    private static Mat CaptureScreen()
    {
        // The primary screen's size in pixels; other monitors are not captured.
        int width = GetSystemMetrics(SM_CXSCREEN);
        int height = GetSystemMetrics(SM_CYSCREEN);
        IntPtr screenDc = GetDC(IntPtr.Zero);
        IntPtr memoryDc = CreateCompatibleDC(screenDc);
        IntPtr bitmap = CreateCompatibleBitmap(screenDc, width, height);
        try
        {
            // The bitmap must be selected into the memory DC for BitBlt to draw into it.
            IntPtr previous = SelectObject(memoryDc, bitmap);
            BitBlt(memoryDc, 0, 0, width, height, screenDc, 0, 0, SRCCOPY);
            // GetDIBits needs the bitmap out of any DC, so the old object goes back first.
            SelectObject(memoryDc, previous);

            // A negative height asks for rows top-down, as a Mat keeps them.
            var header = new BITMAPINFOHEADER { Size = Marshal.SizeOf<BITMAPINFOHEADER>(), Width = width, Height = -height, Planes = 1, BitCount = 32 };
            // 32 bits per pixel are stored as B, G, R, A bytes with no row padding, the same
            // layout as CV_8UC4 of this size.
            using var bgra = new Mat(height, width, MatType.CV_8UC4);
            GetDIBits(memoryDc, bitmap, 0, (uint)height, bgra.Data, ref header, DIB_RGB_COLORS);
            var bgr = new Mat();
            // The alpha byte is dropped; the caller owns and must dispose the returned Mat.
            Cv2.CvtColor(bgra, bgr, ColorConversionCodes.BGRA2BGR);
            return bgr;
        }
        finally
        {
            // Runs even when capture throws, so no GDI handles are leaked.
            DeleteObject(bitmap);
            DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    /// <summary>
    /// Win32 values: screen width and height indexes, plain copy for BitBlt, and colours as RGB
    /// rather than palette indexes.
    /// </summary>
    private const int SM_CXSCREEN = 0, SM_CYSCREEN = 1;
    private const uint SRCCOPY = 0x00CC0020, DIB_RGB_COLORS = 0;

    /// <summary>
    /// Must match the Win32 BITMAPINFOHEADER field for field (40 bytes); Size is set from this
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        /// <summary>
        /// Left at 0, which asks for uncompressed RGB.
        /// </summary>
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    /// <summary>
    /// Returns false when another program already holds the combination.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr src, int srcX, int srcY, uint rop);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr hdc, IntPtr bitmap, uint start, uint lines, IntPtr bits, ref BITMAPINFOHEADER info, uint usage);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
}
