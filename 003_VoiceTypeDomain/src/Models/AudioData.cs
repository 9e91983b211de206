namespace VoiceType.Domain.Models;

/// <summary>
/// Данные записи аудио
/// </summary>
public record AudioData(
    byte[] WavBytes,
    TimeSpan Duration
);
