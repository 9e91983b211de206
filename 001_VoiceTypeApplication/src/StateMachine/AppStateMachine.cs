/*
 * Keeps the application's current state behind a lock and lets it change only along a fixed table
 * of allowed transitions. A caller asks for a move with TransitionTo and gets false when the pair
 * is not in the table. After each accepted move, StateChanged is raised with the new state.
 */
using Microsoft.Extensions.Logging;
using VoiceType.Domain.Enums;

namespace VoiceType.Application.StateMachine;

/// <summary>
/// Конечный автомат состояний приложения.
/// Idle → Recording → Processing → Done → Idle
///                  ↘ Error ↗
/// </summary>
public sealed class AppStateMachine
{
    private readonly ILogger<AppStateMachine> _logger;
    /// <summary>
    /// Guards reads and writes of _currentState, so a check and its update happen as one step even
    /// when hotkey and timer threads call in together.
    /// </summary>
    private readonly object _lock = new();
    private AppState _currentState = AppState.Idle;

    public AppState CurrentState
    {
        get { lock (_lock) return _currentState; }
    }

    public event Action<AppState>? StateChanged;

    public AppStateMachine(ILogger<AppStateMachine> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Перейти в новое состояние. Возвращает false, если переход недопустим.
    /// </summary>
    public bool TransitionTo(AppState newState)
    {
        lock (_lock)
        {
            // A rejected move leaves the state unchanged and raises no event.
            if (!IsValidTransition(_currentState, newState))
            {
                _logger.LogWarning("Недопустимый переход: {From} → {To}, игнорирую",
                    _currentState, newState);
                return false;
            }

            var previousState = _currentState;
            _currentState = newState;

            _logger.LogInformation("Переход: {From} → {To}", previousState, newState);
        }

        // Raised outside the lock, so subscribers run without holding it. Another thread may
        // already have moved the state on by the time a handler sees newState.
        StateChanged?.Invoke(newState);
        return true;
    }

    /// <summary>
    /// Any pair not listed is rejected, including a move to the same state. For example, Idle→Idle
    /// and Done→Error both return false.
    /// </summary>
    private static bool IsValidTransition(AppState from, AppState to) => (from, to) switch
    {
        (AppState.Idle, AppState.Recording) => true,
        (AppState.Recording, AppState.Processing) => true,
        (AppState.Recording, AppState.Idle) => true,  // Отмена записи
        (AppState.Recording, AppState.Error) => true,
        (AppState.Processing, AppState.Idle) => true,
        (AppState.Processing, AppState.Done) => true,
        (AppState.Processing, AppState.Error) => true,
        (AppState.Done, AppState.Idle) => true,
        (AppState.Error, AppState.Idle) => true,
        _ => false
    };
}
