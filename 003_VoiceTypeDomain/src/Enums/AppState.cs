namespace VoiceType.Domain.Enums;

/// <summary>
/// Состояния приложения
/// </summary>
public enum AppState
{
    /// <summary>
    /// Idle is listed first, so default(AppState) and zero both mean Idle.
    /// </summary>
    Idle,        // Ожидание
    Recording,   // Запись
    Processing,  // Распознавание
    Done,        // Текст вставлен
    Error        // Ошибка
}
