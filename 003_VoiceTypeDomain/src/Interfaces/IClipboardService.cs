namespace VoiceType.Domain.Interfaces;

/// <summary>
/// Сервис работы с буфером обмена
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// Сохранить текущее содержимое clipboard
    /// </summary>
    Task<IClipboardSnapshot> SaveAsync();

    /// <summary>
    /// Восстановить содержимое clipboard
    /// </summary>
    Task RestoreAsync(IClipboardSnapshot snapshot);

    /// <summary>
    /// Установить текст в clipboard
    /// </summary>
    Task SetTextAsync(string text);
}
