using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VoiceType.Application.StateMachine;
using VoiceType.Application.UseCases;
using VoiceType.Domain.Interfaces;
using VoiceType.Infrastructure.Audio;
using VoiceType.Infrastructure.Clipboard;
using VoiceType.Infrastructure.Hotkey;
using VoiceType.Infrastructure.Settings;
using VoiceType.Infrastructure.Stt;
using VoiceType.Infrastructure.TextInsertion;
using VoiceType.UI.Tray;
using VoiceType.UI.ViewModels;

namespace VoiceType.UI;

/// <summary>
/// Точка входа: собирает контейнер, показывает иконку в трее и запускает цикл диктовки.
/// Окна нет, поэтому программа живёт до «Выход» в меню трея (ShutdownMode OnExplicitShutdown).
/// </summary>
public partial class App : System.Windows.Application
{
    private ServiceProvider? _services;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Loaded before the container is built, so no service can read Current before the file.
        var settings = new JsonSettingsService();
        await settings.LoadAsync();

        var services = new ServiceCollection();
        services.AddLogging(logging => logging.AddDebug());
        services.AddSingleton<ISettingsService>(settings);
        services.AddSingleton<IAudioCaptureService, NAudioCaptureService>();
        services.AddSingleton<ISttClient, HttpSttClient>();
        services.AddSingleton<IClipboardService, Win32ClipboardService>();
        services.AddSingleton<ITextInsertionService, TextInsertionService>();
        services.AddSingleton<IHotkeyService, LowLevelKeyboardHook>();
        services.AddSingleton<INotificationService, TrayNotificationService>();
        services.AddSingleton<AppStateMachine>();
        services.AddSingleton<VoiceTypeUseCase>();
        services.AddTransient<SettingsViewModel>();
        _services = services.BuildServiceProvider();

        // The tray icon is created here, on the UI thread, so it shows before the server check.
        _services.GetRequiredService<INotificationService>();

        // Still on the UI thread: the low-level hook is called through this thread's message loop.
        await _services.GetRequiredService<VoiceTypeUseCase>().InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposes the use case, the keyboard hook, the microphone and the tray icon.
        _services?.Dispose();
        base.OnExit(e);
    }
}
