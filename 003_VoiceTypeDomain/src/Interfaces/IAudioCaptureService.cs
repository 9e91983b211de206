using VoiceType.Domain.Models;

namespace VoiceType.Domain.Interfaces;

/// <summary>
/// Сервис захвата аудио с микрофона
/// </summary>
public interface IAudioCaptureService : IDisposable
{
    /// <summary>
    /// Начать запись
    /// </summary>
    void StartRecording();

    /// <summary>
    /// Остановить запись и вернуть результат
    /// </summary>
    Task<AudioData> StopRecordingAsync();

    /// <summary>
    /// Состояние записи
    /// </summary>
    bool IsRecording { get; }

    /// <summary>
    /// Доступные устройства
    /// </summary>
    IReadOnlyList<(int DeviceNumber, string ProductName)> GetAvailableDevices();

    /// <summary>
    /// Событие изменения длительности записи
    /// </summary>
    event EventHandler<TimeSpan> RecordingDurationChanged;
}
