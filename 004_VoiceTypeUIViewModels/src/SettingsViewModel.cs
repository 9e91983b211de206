/*
 * Backs a settings window. The constructor copies the stored settings into bindable properties and
 * fills the microphone list. The user edits them through bindings and commands, and Save writes
 * every value back to the settings service, persists it, updates the per-user Windows startup
 * entry and re-registers the hotkey. Hotkey capture takes two steps: StartHotkeyCapture arms it,
 * then the view forwards key presses to OnKeyDownForCapture until a non-modifier key arrives. The
 * virtual-key code lives in a private field, and only its display name is bound.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using VoiceType.Domain.Enums;
using VoiceType.Domain.Interfaces;

namespace VoiceType.UI.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settings;
    private readonly ISttClient _stt;
    private readonly IAudioCaptureService _audio;
    private readonly IHotkeyService _hotkey;

    public SettingsViewModel(ISettingsService settings, ISttClient stt, IAudioCaptureService audio, IHotkeyService hotkey)
    {
        _settings = settings;
        _stt = stt;
        _audio = audio;
        _hotkey = hotkey;
        // Loading runs before RefreshMicrophones so the stored device index is checked against the
        // current device list.
        LoadFromSettings();
        RefreshMicrophones();
    }

    [ObservableProperty] private string _endpoint = "";
    [ObservableProperty] private string _apiKey = "";
    [ObservableProperty] private string _language = "ru";
    /// <summary>
    /// Position in Microphones; Save stores this value directly as the microphone device number.
    /// </summary>
    [ObservableProperty] private int _selectedMicrophoneIndex;
    [ObservableProperty] private TextInsertionMode _insertionMode;
    [ObservableProperty] private int _maxRecordingSeconds = 120;
    [ObservableProperty] private bool _autoInsert = true;
    [ObservableProperty] private bool _appendSpace;
    [ObservableProperty] private bool _appendNewLine;
    [ObservableProperty] private bool _autoStart;
    [ObservableProperty] private bool _showNotifications = true;

    /// <summary>
    /// Refilled in place by RefreshMicrophones, so bindings to this same collection see every
    /// change.
    /// </summary>
    public ObservableCollection<MicrophoneItem> Microphones { get; } = new();
    public TextInsertionMode[] InsertionModes { get; } = Enum.GetValues<TextInsertionMode>();
    public string[] Languages { get; } = { "ru", "en", "de", "fr", "es", "zh", "ja", "ko" };

    [RelayCommand]
    private void RefreshMicrophones()
    {
        // Taken before Clear, because a bound ComboBox writes -1 back when its items are cleared.
        var selected = SelectedMicrophoneIndex;
        Microphones.Clear();
        foreach (var (num, name) in _audio.GetAvailableDevices())
            Microphones.Add(new MicrophoneItem(num, name));

        // An index past the end falls back to the first device; for example, a stored 3 with only
        // two devices present becomes 0.
        SelectedMicrophoneIndex = selected >= Microphones.Count ? 0 : selected;
    }

    [ObservableProperty] private bool _isCheckingServer;
    [ObservableProperty] private string _serverStatus = "";

    [RelayCommand]
    private async Task CheckServer()
    {
        // The flag is cleared in finally, so a failing health check never leaves it set. An
        // exception's message is shown as the status instead of propagating.
        IsCheckingServer = true;
        ServerStatus = "Проверяю...";
        try
        {
            bool healthy = await _stt.CheckHealthAsync();
            ServerStatus = healthy ? "Сервер доступен" : "Сервер недоступен";
        }
        catch (Exception ex)
        {
            ServerStatus = $"Ошибка: {ex.Message}";
        }
        finally
        {
            IsCheckingServer = false;
        }
    }

    // ── Normalisation & timeout ──────────────────────────────────────────────

    [ObservableProperty] private bool _normalizeText = true;
    [ObservableProperty] private int _requestTimeoutSeconds = 30;

    // ── Hotkey capture ───────────────────────────────────────────────────────

    [ObservableProperty] private bool _isCapturingHotkey;
    [ObservableProperty] private string _hotkeyDisplayName = "F9";

    /// <summary>
    /// Read and written directly by Save, LoadFromSettings and OnKeyDownForCapture, not through a
    /// bound property.
    /// </summary>
    private int _hotkeyVirtualKey = 0x78; // default VK_F9

    [RelayCommand]
    private void StartHotkeyCapture()
    {
        IsCapturingHotkey = true;
        HotkeyDisplayName = "Нажмите клавишу...";
    }

    public void OnKeyDownForCapture(System.Windows.Input.Key key)
    {
        // Presses outside capture are ignored. A modifier-only press returns without ending
        // capture, so the next real key is still taken.
        if (!IsCapturingHotkey) return;

        // Skip modifier-only presses
        if (IsModifierKey(key)) return;

        // The view passes SystemKey for what WPF reports as Key.System (F10, Alt combinations).
        _hotkeyVirtualKey = System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
        // For example, F9 yields virtual key 0x78 and the name F9. Clearing the flag ends capture
        // so later presses are ignored.
        HotkeyDisplayName = VirtualKeyToName(_hotkeyVirtualKey);
        IsCapturingHotkey = false;
    }

    /// <summary>
    /// Key.System is included so an unconverted Alt or F10 press is skipped rather than stored as
    /// the hotkey.
    /// </summary>
    private static bool IsModifierKey(System.Windows.Input.Key key) =>
        key == System.Windows.Input.Key.LeftCtrl || key == System.Windows.Input.Key.RightCtrl ||
        key == System.Windows.Input.Key.LeftAlt || key == System.Windows.Input.Key.RightAlt ||
        key == System.Windows.Input.Key.LeftShift || key == System.Windows.Input.Key.RightShift ||
        key == System.Windows.Input.Key.LWin || key == System.Windows.Input.Key.RWin ||
        key == System.Windows.Input.Key.System;

    // ── Save ─────────────────────────────────────────────────────────────────

    public event Action? SaveCompleted;

    [RelayCommand]
    private async Task Save()
    {
        var s = _settings.Current;
        s.Endpoint = Endpoint.TrimEnd('/');
        s.ApiKey = ApiKey;
        s.Language = Language;
        s.MicrophoneDeviceNumber = SelectedMicrophoneIndex;
        s.InsertionMode = InsertionMode;
        s.MaxRecordingSeconds = MaxRecordingSeconds;
        s.AutoInsert = AutoInsert;
        s.AppendSpace = AppendSpace;
        s.AppendNewLine = AppendNewLine;
        s.AutoStart = AutoStart;
        s.ShowNotifications = ShowNotifications;
        s.NormalizeText = NormalizeText;
        s.RequestTimeoutSeconds = RequestTimeoutSeconds;
        s.HotkeyVirtualKey = _hotkeyVirtualKey;

        // Values are persisted before the startup entry and hotkey are applied. SaveCompleted
        // fires last, only after all of these have finished.
        await _settings.SaveAsync();
        SetAutoStart(AutoStart);

        _hotkey.Register(_hotkeyVirtualKey);

        SaveCompleted?.Invoke();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private void LoadFromSettings()
    {
        var s = _settings.Current;
        Endpoint = s.Endpoint;
        ApiKey = s.ApiKey;
        Language = s.Language;
        SelectedMicrophoneIndex = s.MicrophoneDeviceNumber;
        InsertionMode = s.InsertionMode;
        MaxRecordingSeconds = s.MaxRecordingSeconds;
        AutoInsert = s.AutoInsert;
        AppendSpace = s.AppendSpace;
        AppendNewLine = s.AppendNewLine;
        AutoStart = s.AutoStart;
        ShowNotifications = s.ShowNotifications;
        NormalizeText = s.NormalizeText;
        RequestTimeoutSeconds = s.RequestTimeoutSeconds;
        _hotkeyVirtualKey = s.HotkeyVirtualKey;
        // Only the code is stored; the display name is rebuilt from it on each load.
        HotkeyDisplayName = VirtualKeyToName(_hotkeyVirtualKey);
    }

    private static void SetAutoStart(bool enable)
    {
        try
        {
            // Uses the per-user Run key. A missing key or any registry error is silently ignored,
            // leaving autostart as it was.
            using var key = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", writable: true);
            if (key == null) return;

            if (enable)
            {
                var exePath = Environment.ProcessPath ?? "";
                // The path is quoted so a location containing spaces stays one command. An empty
                // process path writes nothing.
                if (!string.IsNullOrEmpty(exePath))
                    key.SetValue("VoiceType", $"\"{exePath}\"");
            }
            else
            {
                // Deleting a value that isn't there is not treated as an error.
                key.DeleteValue("VoiceType", throwOnMissingValue: false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Function keys are named by arithmetic: 0x78 - 0x70 + 1 = 9 gives F9, up to 0x87 for F24. The
    /// listed codes get fixed names, and any other code takes the name of the matching WPF Key
    /// value.
    /// </summary>
    private static string VirtualKeyToName(int vk)
    {
        // Function keys F1–F24
        if (vk is >= 0x70 and <= 0x87)
            return $"F{vk - 0x70 + 1}";

        return vk switch
        {
            0x14 => "CapsLock",
            0x2C => "PrintScreen",
            0x13 => "Pause",
            0x2D => "Insert",
            0x90 => "NumLock",
            0x91 => "ScrollLock",
            _ => System.Windows.Input.KeyInterop.KeyFromVirtualKey(vk).ToString()
        };
    }

    public record MicrophoneItem(int DeviceNumber, string Name)
    {
        /// <summary>
        /// Shown in the device list as #0: name, with the device number first.
        /// </summary>
        public override string ToString() => $"#{DeviceNumber}: {Name}";
    }
}
