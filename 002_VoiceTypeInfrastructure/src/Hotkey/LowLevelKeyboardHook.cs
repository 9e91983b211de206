using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using VoiceType.Domain.Interfaces;
using VoiceType.Infrastructure.Native;

namespace VoiceType.Infrastructure.Hotkey;

/// <summary>
/// Глобальный перехватчик клавиатуры на основе Low-Level Keyboard Hook (WH_KEYBOARD_LL).
///
/// Ключевые отличия от RegisterHotKey:
/// 1. Перехватывает ЛЮБУЮ клавишу, включая правую Ctrl (VK_RCONTROL = 0xA3)
/// 2. Не блокирует другие приложения — хук только наблюдает
/// 3. Позволяет отслеживать keydown И keyup для push-to-talk режима
///
/// Хук нестабилен если callback выполняется долго (>300мс),
/// поэтому все обработчики ДОЛЖНЫ быть неблокирующими (async void / Task.Run).
/// </summary>
public sealed class LowLevelKeyboardHook : IHotkeyService
{
    private readonly ILogger<LowLevelKeyboardHook> _logger;
    private readonly NativeMethods.LowLevelKeyboardProc _hookCallback;
    private nint _hookId = nint.Zero;
    private int _targetVkCode;
    private bool _isKeyDown;
    private bool _disposed;

    /// <summary>Событие нажатия горячей клавиши</summary>
    public event EventHandler? HotkeyPressed;

    /// <summary>Событие отпускания горячей клавиши</summary>
    public event EventHandler? HotkeyReleased;

    /// <summary>
    /// Создаёт новый экземпляр перехватчика.
    /// </summary>
    /// <param name="logger">Логгер</param>
    public LowLevelKeyboardHook(ILogger<LowLevelKeyboardHook> logger)
    {
        _logger = logger;
        // ⚠️ КРИТИЧНО: Храним callback в поле, иначе GC его соберёт
        // и произойдёт AccessViolationException при вызове из нативного кода
        _hookCallback = HookCallback;
    }

    /// <summary>
    /// Регистрирует перехватчик клавиатуры.
    /// Поддерживает любую клавишу, включая системные модификаторы (Ctrl, Shift, Win, RCtrl).
    /// </summary>
    /// <param name="virtualKeyCode">Виртуальный код клавиши (VK_CODE)</param>
    public void Register(int virtualKeyCode)
    {
        // Re-registering replaces any existing hook, so calling Register twice never leaves two
        // hooks installed or a stale key code active.
        Unregister();

        _targetVkCode = virtualKeyCode;
        // Reset so a key held during re-registration cannot leave the state stuck in "pressed" and
        // swallow the next press.
        _isKeyDown = false;

        using var currentProcess = Process.GetCurrentProcess();
        using var currentModule = currentProcess.MainModule!;

        // The module handle of this executable is passed as the hook's owner; a low-level hook
        // runs in the installing thread, so the handle only has to be non-null and valid.
        var moduleHandle = NativeMethods.GetModuleHandle(currentModule.ModuleName);

        _hookId = NativeMethods.SetWindowsHookEx(
            NativeMethods.WH_KEYBOARD_LL,
            _hookCallback,
            moduleHandle,
            0);

        if (_hookId == nint.Zero)
        {
            // Read the error right after the failed call, before logging or other P/Invoke can
            // overwrite the last Win32 error.
            var error = Marshal.GetLastWin32Error();
            _logger.LogError("Не удалось установить клавиатурный хук. Win32 ошибка: {Error}", error);
            throw new InvalidOperationException($"Не удалось установить глобальный клавиатурный хук. Код ошибки: {error}");
        }

        _logger.LogInformation("Клавиатурный хук установлен. Горячая клавиша: VK=0x{VkCode:X2}", _targetVkCode);
    }

    /// <summary>
    /// Снимает перехватчик клавиатуры.
    /// </summary>
    public void Unregister()
    {
        if (_hookId != nint.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(_hookId);
            _hookId = nint.Zero;
            _isKeyDown = false;

            _logger.LogInformation("Клавиатурный хук снят");
        }
    }

    /// <summary>
    /// Обработчик низкоуровнего ввода клавиатуры.
    /// ⚠️ ВАЖНО: Этот метод вызывается из потока message pump Windows!
    /// Любая блокирующая операция здесь вызывает нестабильность хука.
    /// </summary>
    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        // A negative nCode means the message must go straight to the next hook without being
        // examined.
        if (nCode >= 0)
        {
            var kbStruct = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
            var currentVkCode = (int)kbStruct.vkCode;

            if (currentVkCode == _targetVkCode)
            {
                var messageType = wParam.ToInt32();

                // WM_SYSKEYDOWN is checked too, because keys pressed with Alt or F10 arrive as
                // system messages and would otherwise be missed.
                if (messageType == NativeMethods.WM_KEYDOWN || messageType == NativeMethods.WM_SYSKEYDOWN)
                {
                    // Windows repeats WM_KEYDOWN while a key is held; this flag turns auto-repeat
                    // into a single HotkeyPressed until the matching key-up.
                    if (!_isKeyDown)
                    {
                        _isKeyDown = true;
                        _logger.LogDebug("Горячая клавиша нажата (VK=0x{VkCode:X2})", currentVkCode);

                        // Handler exceptions are caught here so they never unwind into native code
                        // and break the hook chain.
                        try
                        {
                            HotkeyPressed?.Invoke(this, EventArgs.Empty);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Ошибка в обработчике HotkeyPressed");
                        }
                    }
                }
                else if (messageType == NativeMethods.WM_KEYUP || messageType == NativeMethods.WM_SYSKEYUP)
                {
                    // A key-up with no recorded press, for example one that began before Register,
                    // raises no HotkeyReleased.
                    if (_isKeyDown)
                    {
                        _isKeyDown = false;
                        _logger.LogDebug("Горячая клавиша отпущена (VK=0x{VkCode:X2})", currentVkCode);

                        try
                        {
                            HotkeyReleased?.Invoke(this, EventArgs.Empty);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Ошибка в обработчике HotkeyReleased");
                        }
                    }
                }
            }
        }

        // Always passes the event on, so the hotkey still reaches the focused application and
        // other hooks.
        return NativeMethods.CallNextHookEx(_hookId, nCode, wParam, lParam);
    }

    /// <summary>
    /// Освобождает ресурсы и снимает хук.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            Unregister();
            // Set after Unregister, so repeated Dispose calls do nothing further.
            _disposed = true;
        }
    }
}
