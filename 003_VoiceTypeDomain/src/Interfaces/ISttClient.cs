using VoiceType.Domain.Models;

namespace VoiceType.Domain.Interfaces;

/// <summary>
/// Клиент транскрибации через STT сервер
/// </summary>
public interface ISttClient
{
    /// <summary>
    /// Транскрибировать аудио
    /// </summary>
    Task<TranscriptionResult> TranscribeAsync(AudioData audio, CancellationToken ct = default);

    /// <summary>
    /// Проверить доступность сервера
    /// </summary>
    Task<bool> CheckHealthAsync(CancellationToken ct = default);
}
