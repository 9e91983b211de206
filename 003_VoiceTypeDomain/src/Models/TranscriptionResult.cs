namespace VoiceType.Domain.Models;

/// <summary>
/// Результат транскрибации
/// </summary>
public record TranscriptionResult(
    string Text,
    bool Success,
    string? Error = null
);
