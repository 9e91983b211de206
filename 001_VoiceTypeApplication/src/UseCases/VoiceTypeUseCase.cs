/*
 * Runs one dictation cycle. A hotkey press starts audio capture and a max-length timer. A release,
 * or that timer, stops capture and sends the audio to speech recognition. The recognized text is
 * optionally inserted, and a one-shot timer then returns the state to Idle. Every step is
 * expressed as a state transition, and each accepted change is forwarded to the notification
 * service. InitializeAsync registers the hotkey, but the event subscriptions are already active
 * from the constructor.
 */
using Microsoft.Extensions.Logging;
using VoiceType.Application.StateMachine;
using VoiceType.Domain.Enums;
using VoiceType.Domain.Interfaces;

namespace VoiceType.Application.UseCases;

/// <summary>
/// Главный use case приложения. Оркестрирует весь цикл:
/// Хоткей нажат → Запись → Хоткей отпущен → STT → Вставка текста.
/// Подписывается на IHotkeyService.HotkeyPressed/Released и
/// управляет потоком данных между всеми компонентами.
/// </summary>
public sealed class VoiceTypeUseCase : IDisposable
{
    private readonly IAudioCaptureService _audio;
    private readonly ISttClient _stt;
    private readonly ITextInsertionService _textInsertion;
    private readonly INotificationService _notification;
    private readonly ISettingsService _settings;
    private readonly IHotkeyService _hotkey;
    private readonly AppStateMachine _stateMachine;
    private readonly ILogger<VoiceTypeUseCase> _logger;

    /// <summary>
    /// One-shot timer that moves Done or Error back to Idle; it is replaced each time a return is
    /// scheduled.
    /// </summary>
    private System.Timers.Timer? _autoReturnTimer;
    /// <summary>
    /// Fires once after MaxRecordingSeconds and then acts as a hotkey release; it is null when no
    /// recording is being timed.
    /// </summary>
    private System.Timers.Timer? _maxRecordingTimer;
    private CancellationTokenSource? _sttCts;
    /// <summary>
    /// Set by whichever of release or the max-recording timer stops the recording first; the state
    /// stays Recording while the audio drains, so it cannot tell them apart.
    /// </summary>
    private int _stopClaimed;

    public VoiceTypeUseCase(
        IAudioCaptureService audio,
        ISttClient stt,
        ITextInsertionService textInsertion,
        INotificationService notification,
        ISettingsService settings,
        IHotkeyService hotkey,
        AppStateMachine stateMachine,
        ILogger<VoiceTypeUseCase> logger)
    {
        _audio = audio;
        _stt = stt;
        _textInsertion = textInsertion;
        _notification = notification;
        _settings = settings;
        _hotkey = hotkey;
        _stateMachine = stateMachine;
        _logger = logger;

        _hotkey.HotkeyPressed += OnHotkeyPressed;
        _hotkey.HotkeyReleased += OnHotkeyReleased;
        _stateMachine.StateChanged += OnStateChanged;
    }

    /// <summary>
    /// Запустить use case: зарегистрировать хоткей, проверить STT-сервер.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The hotkey is registered before the health check, so an unreachable server only produces
        // an error notification and recording can still be started.
        _hotkey.Register(_settings.Current.HotkeyVirtualKey);

        var serverOk = await _stt.CheckHealthAsync();
        if (serverOk)
        {
            _notification.ShowInfo("VoiceType", "STT-сервер доступен. Готов к работе.");
        }
        else
        {
            _notification.ShowError("VoiceType", "STT-сервер недоступен. Проверьте подключение.");
        }
    }

    private void OnHotkeyPressed(object? sender, EventArgs e)
    {
        // Only Idle starts a recording, so presses during Processing, Done or Error are dropped.
        if (_stateMachine.CurrentState != AppState.Idle)
        {
            _logger.LogDebug("Хоткей нажат, но состояние не Idle ({State}), игнорирую",
                _stateMachine.CurrentState);
            return;
        }

        try
        {
            // Cleared here so that the first stop of this recording, whether release or timeout,
            // can claim it.
            _stopClaimed = 0;
            // The state moves before capture starts. If StartRecording throws, the catch moves
            // Recording→Error, which the table allows.
            _stateMachine.TransitionTo(AppState.Recording);
            _audio.StartRecording();
            StartMaxRecordingTimer();
            _logger.LogInformation("Запись начата по хоткею");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при начале записи");
            _stateMachine.TransitionTo(AppState.Error);
            _notification.ShowError("Ошибка записи", ex.Message);
            ScheduleReturnToIdle(3000);
        }
    }

    private async void OnHotkeyReleased(object? sender, EventArgs e)
    {
        // The max-recording timer also calls this method, on a pool thread, so whichever of release
        // or timeout arrives second finds the stop already claimed and returns here.
        if (_stateMachine.CurrentState != AppState.Recording
            || Interlocked.Exchange(ref _stopClaimed, 1) == 1)
        {
            _logger.LogDebug("Хоткей отпущен, но состояние не Recording ({State}), игнорирую",
                _stateMachine.CurrentState);
            return;
        }

        // The winner of the claim stops the timer. When the timer itself is the caller, this
        // disposes the timer whose Elapsed handler is running.
        StopMaxRecordingTimer();

        try
        {
            var audioData = await _audio.StopRecordingAsync();

            // Слишком короткая запись — пропускаем
            if (audioData.Duration.TotalMilliseconds < 300)
            {
                _logger.LogInformation("Запись слишком короткая ({Duration:F0}мс), пропускаю",
                    audioData.Duration.TotalMilliseconds);
                _stateMachine.TransitionTo(AppState.Idle);
                return;
            }

            _stateMachine.TransitionTo(AppState.Processing);

            _sttCts = new CancellationTokenSource();
            var result = await _stt.TranscribeAsync(audioData, _sttCts.Token);

            if (!result.Success)
            {
                _logger.LogError("STT ошибка: {Error}", result.Error);
                _stateMachine.TransitionTo(AppState.Error);
                // result.Error may be null, so a generic message is shown instead.
                _notification.ShowError("Ошибка распознавания", result.Error ?? "Неизвестная ошибка");
                ScheduleReturnToIdle(3000);
                return;
            }

            // A successful but blank result goes Processing→Idle directly, so no auto-return timer
            // is needed.
            if (string.IsNullOrWhiteSpace(result.Text))
            {
                _logger.LogInformation("STT вернул пустой результат");
                _stateMachine.TransitionTo(AppState.Idle);
                if (_settings.Current.ShowNotifications)
                {
                    _notification.ShowInfo("VoiceType", "Речь не распознана");
                }
                return;
            }

            // Вставляем текст
            if (_settings.Current.AutoInsert)
            {
                await _textInsertion.InsertTextAsync(result.Text);
            }

            _stateMachine.TransitionTo(AppState.Done);

            if (_settings.Current.ShowNotifications)
            {
                _notification.ShowSuccess(result.Text);
            }

            // Done is held for 2 seconds, while error paths hold Error for 3 seconds.
            ScheduleReturnToIdle(2000);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка в процессе распознавания/вставки");
            // A failure in StopRecordingAsync happens while still Recording, and a failure in
            // transcription or insertion happens in Processing. Both may move to Error.
            _stateMachine.TransitionTo(AppState.Error);
            _notification.ShowError("Ошибка", ex.Message);
            ScheduleReturnToIdle(3000);
        }
    }

    private void OnStateChanged(AppState newState)
    {
        // Runs on whichever thread made the transition, including timer threads.
        _notification.UpdateState(newState);
    }

    private void ScheduleReturnToIdle(int delayMs)
    {
        // Any pending return is dropped so that only the latest delay decides when Idle is
        // reached.
        _autoReturnTimer?.Stop();
        _autoReturnTimer?.Dispose();
        _autoReturnTimer = new System.Timers.Timer(delayMs);
        _autoReturnTimer.AutoReset = false;
        _autoReturnTimer.Elapsed += (_, _) =>
        {
            // Done→Idle or Error→Idle. If the state has already left those, the machine rejects
            // the move and logs a warning.
            _stateMachine.TransitionTo(AppState.Idle);
        };
        _autoReturnTimer.Start();
    }

    private void StartMaxRecordingTimer()
    {
        var maxSeconds = _settings.Current.MaxRecordingSeconds;
        // The setting is in seconds and the timer takes milliseconds; for example, 60 becomes
        // 60000.
        _maxRecordingTimer = new System.Timers.Timer(maxSeconds * 1000);
        _maxRecordingTimer.AutoReset = false;
        _maxRecordingTimer.Elapsed += (_, _) =>
        {
            _logger.LogWarning("Достигнут лимит записи ({Max}с), останавливаю", maxSeconds);
            // Ведём себя так, как будто отпустили хоткей
            OnHotkeyReleased(this, EventArgs.Empty);
        };
        _maxRecordingTimer.Start();
    }

    private void StopMaxRecordingTimer()
    {
        _maxRecordingTimer?.Stop();
        _maxRecordingTimer?.Dispose();
        _maxRecordingTimer = null;
    }

    public void Dispose()
    {
        _hotkey.HotkeyPressed -= OnHotkeyPressed;
        _hotkey.HotkeyReleased -= OnHotkeyReleased;
        _stateMachine.StateChanged -= OnStateChanged;
        // Cancels a transcription still in flight through the token passed to TranscribeAsync.
        _sttCts?.Cancel();
        _sttCts?.Dispose();
        _autoReturnTimer?.Dispose();
        _maxRecordingTimer?.Dispose();
    }
}
