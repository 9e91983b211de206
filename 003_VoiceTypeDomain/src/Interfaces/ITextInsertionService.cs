namespace VoiceType.Domain.Interfaces;

/// <summary>
/// Сервис вставки текста в активное окно
/// </summary>
public interface ITextInsertionService
{
    /// <summary>
    /// Вставить текст в текущую позицию курсора
    /// </summary>
    Task InsertTextAsync(string text);
}
