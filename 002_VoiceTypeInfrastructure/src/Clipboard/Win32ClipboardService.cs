/*
 * Wraps the WPF clipboard so a caller can snapshot its text, put new text on it and later put the
 * snapshot back. Each operation runs on the dispatcher of Application.Current and is awaited
 * through InvokeAsync. A snapshot keeps only text, so restoring one taken while the clipboard held
 * no text clears the clipboard. Read and restore failures are logged and swallowed, while a failed
 * SetTextAsync is rethrown.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using VoiceType.Domain.Interfaces;

namespace VoiceType.Infrastructure.Clipboard;

/// <summary>
/// Сервис работы с буфером обмена через System.Windows.Clipboard (WPF).
/// </summary>
public sealed class Win32ClipboardService : IClipboardService
{
    private readonly ILogger<Win32ClipboardService> _logger;

    public Win32ClipboardService(ILogger<Win32ClipboardService> logger)
    {
        _logger = logger;
    }

    /// <summary>Сохраняет текущее содержимое clipboard</summary>
    public async Task<IClipboardSnapshot> SaveAsync()
    {
        return await Application.Current.Dispatcher.InvokeAsync<IClipboardSnapshot>(() =>
        {
            string? savedText = null;
            // If ContainsText throws, hadText stays false; if GetText throws, hadText is true but
            // savedText is null. In both cases a later restore clears the clipboard.
            var hadText = false;

            try
            {
                hadText = System.Windows.Clipboard.ContainsText();
                if (hadText)
                {
                    savedText = System.Windows.Clipboard.GetText();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось прочитать clipboard для сохранения");
            }

            _logger.LogDebug("Clipboard сохранён (содержал текст: {HadText})", hadText);
            return new ClipboardSnapshot(savedText, hadText);
        });
    }

    /// <summary>Восстанавливает содержимое из snapshot</summary>
    public async Task RestoreAsync(IClipboardSnapshot snapshot)
    {
        // Only snapshots made by this class are accepted; any other IClipboardSnapshot makes this
        // cast throw InvalidCastException before the dispatcher is reached.
        var snap = (ClipboardSnapshot)snapshot;
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                // Both checks are needed, because a failed read can leave HadText true with Text
                // null.
                if (snap.HadText && snap.Text is not null)
                {
                    System.Windows.Clipboard.SetText(snap.Text);
                    _logger.LogDebug("Clipboard восстановлен (текст)");
                }
                else
                {
                    System.Windows.Clipboard.Clear();
                    _logger.LogDebug("Clipboard очищен (до сохранения был пуст)");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось восстановить clipboard");
            }
        });
    }

    /// <summary>Устанавливает текст в clipboard</summary>
    public async Task SetTextAsync(string text)
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                // SetDataObject с copy: true — данные остаются в clipboard и после выхода приложения
                System.Windows.Clipboard.SetDataObject(text, true);
                _logger.LogDebug("Текст установлен в clipboard ({Length} символов)", text.Length);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось установить текст в clipboard");
                // The exception is rethrown so the caller learns that the text never reached the
                // clipboard.
                throw;
            }
        });
    }

    private sealed class ClipboardSnapshot : IClipboardSnapshot
    {
        public string? Text { get; }
        public bool HadText { get; }

        public ClipboardSnapshot(string? text, bool hadText)
        {
            Text = text;
            HadText = hadText;
        }

        /// <summary>
        /// There is nothing to release, because the snapshot holds only a managed string and a
        /// flag.
        /// </summary>
        public void Dispose() { }
    }
}
