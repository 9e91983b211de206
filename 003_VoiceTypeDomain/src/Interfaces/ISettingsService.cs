using VoiceType.Domain.Models;

namespace VoiceType.Domain.Interfaces;

/// <summary>
/// Сервис хранения настроек
/// </summary>
public interface ISettingsService
{
    /// <summary>
    /// Текущие настройки
    /// </summary>
    AppSettings Current { get; }

    /// <summary>
    /// Загрузить настройки
    /// </summary>
    Task LoadAsync();

    /// <summary>
    /// Сохранить настройки
    /// </summary>
    Task SaveAsync();

    /// <summary>
    /// Событие изменения настроек
    /// </summary>
    event EventHandler? SettingsChanged;
}
