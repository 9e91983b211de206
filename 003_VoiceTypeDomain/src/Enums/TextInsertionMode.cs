namespace VoiceType.Domain.Enums;

/// <summary>
/// Режимы вставки текста
/// </summary>
public enum TextInsertionMode
{
    /// <summary>
    /// Auto is value zero, so an unset insertion mode falls back to automatic choice.
    /// </summary>
    Auto,             // Выбирать автоматически (clipboard для длинного, SendInput для короткого)
    ClipboardPaste,   // Вставка через clipboard
    SendInput         // Посимвольный ввод (только короткий текст)
}
