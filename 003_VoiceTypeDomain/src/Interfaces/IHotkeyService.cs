namespace VoiceType.Domain.Interfaces;

/// <summary>
/// Сервис глобальных горячих клавиш
/// </summary>
public interface IHotkeyService : IDisposable
{
    /// <summary>
    /// Нажата горячая клавиша записи
    /// </summary>
    event EventHandler HotkeyPressed;

    /// <summary>
    /// Отпущена горячая клавиша записи
    /// </summary>
    event EventHandler HotkeyReleased;

    /// <summary>
    /// Зарегистрировать горячую клавишу
    /// </summary>
    void Register(int virtualKeyCode);

    /// <summary>
    /// Отменить регистрацию
    /// </summary>
    void Unregister();
}
