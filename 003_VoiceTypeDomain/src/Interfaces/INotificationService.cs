using VoiceType.Domain.Enums;

namespace VoiceType.Domain.Interfaces;

/// <summary>
/// Сервис уведомлений
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// Показать успешное уведомление
    /// </summary>
    void ShowSuccess(string text);

    /// <summary>
    /// Показать ошибку
    /// </summary>
    void ShowError(string title, string message);

    /// <summary>
    /// Показать информационное уведомление
    /// </summary>
    void ShowInfo(string title, string message);

    /// <summary>
    /// Обновить состояние в tray
    /// </summary>
    void UpdateState(AppState state);
}
