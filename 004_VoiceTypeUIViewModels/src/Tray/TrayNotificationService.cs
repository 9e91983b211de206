using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using VoiceType.Domain.Enums;
using VoiceType.Domain.Interfaces;
using VoiceType.UI.ViewModels;
using VoiceType.UI.Views;

namespace VoiceType.UI.Tray;

/// <summary>
/// Иконка в трее: всплывающие уведомления, состояние в подсказке, меню «Настройки…» и «Выход».
/// </summary>
public sealed class TrayNotificationService : INotificationService, IDisposable
{
    private const int BalloonMilliseconds = 3000;

    private readonly IServiceProvider _services;
    /// <summary>
    /// The use case calls in from timer and thread-pool threads, while NotifyIcon belongs to the UI
    /// thread that created this service, so every call is posted to its dispatcher.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly NotifyIcon _icon;
    private SettingsWindow? _settingsWindow;

    public TrayNotificationService(IServiceProvider services)
    {
        _services = services;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Настройки…", null, (_, _) => OpenSettings());
        menu.Items.Add("Выход", null, (_, _) => System.Windows.Application.Current.Shutdown());
        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = StateText(AppState.Idle),
            ContextMenuStrip = menu,
            Visible = true
        };
    }

    public void ShowSuccess(string text) => Balloon("VoiceType", text, ToolTipIcon.Info);

    public void ShowError(string title, string message) => Balloon(title, message, ToolTipIcon.Error);

    public void ShowInfo(string title, string message) => Balloon(title, message, ToolTipIcon.Info);

    public void UpdateState(AppState state) => _dispatcher.InvokeAsync(() => _icon.Text = StateText(state));

    private void Balloon(string title, string text, ToolTipIcon icon) =>
        _dispatcher.InvokeAsync(() => _icon.ShowBalloonTip(BalloonMilliseconds, title, text, icon));

    private static string StateText(AppState state) => "VoiceType: " + state switch
    {
        AppState.Recording => "запись",
        AppState.Processing => "распознавание",
        AppState.Done => "текст вставлен",
        AppState.Error => "ошибка",
        _ => "ожидание"
    };

    /// <summary>Only one settings window at a time; a second click brings the open one forward.</summary>
    private void OpenSettings()
    {
        if (_settingsWindow is not null)
        {
            _settingsWindow.Activate();
            return;
        }
        _settingsWindow = new SettingsWindow(_services.GetRequiredService<SettingsViewModel>());
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
    }

    public void Dispose()
    {
        // Hidden first, otherwise the icon lingers in the tray until the mouse passes over it.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
