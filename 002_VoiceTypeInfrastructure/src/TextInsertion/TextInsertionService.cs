using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using VoiceType.Domain.Enums;
using VoiceType.Domain.Interfaces;
using VoiceType.Domain.Models;
using VoiceType.Infrastructure.Native;

namespace VoiceType.Infrastructure.TextInsertion;

/// <summary>
/// Вставляет распознанный текст в активное окно: через clipboard и Ctrl+V или посимвольно SendInput.
/// </summary>
public sealed class TextInsertionService : ITextInsertionService
{
    /// <summary>In Auto mode text up to this length is typed, longer text is pasted.</summary>
    private const int AutoSendInputMaxLength = 50;

    /// <summary>Time the target window gets to read the clipboard after Ctrl+V before it is restored.</summary>
    private const int PasteSettleMilliseconds = 150;

    private readonly IClipboardService _clipboard;
    private readonly ISettingsService _settings;
    private readonly ILogger<TextInsertionService> _logger;

    public TextInsertionService(IClipboardService clipboard, ISettingsService settings, ILogger<TextInsertionService> logger)
    {
        _clipboard = clipboard;
        _settings = settings;
        _logger = logger;
    }

    public async Task InsertTextAsync(string text)
    {
        var s = _settings.Current;
        text = PrepareText(text, s);

        var mode = s.InsertionMode;
        if (mode == TextInsertionMode.Auto)
            mode = text.Length <= AutoSendInputMaxLength ? TextInsertionMode.SendInput : TextInsertionMode.ClipboardPaste;

        _logger.LogInformation("Вставка {Length} символов, режим {Mode}", text.Length, mode);
        if (mode == TextInsertionMode.SendInput)
            TypeText(text);
        else
            await PasteAsync(text);
    }

    /// <summary>
    /// NormalizeText collapses whitespace runs into one space, trims, and drops a word that repeats
    /// the word right before it; AppendSpace and then AppendNewLine add to the end.
    /// </summary>
    public static string PrepareText(string text, AppSettings settings)
    {
        if (settings.NormalizeText)
        {
            var words = Regex.Split(text.Trim(), @"\s+");
            text = string.Join(' ', words.Where((word, i) => i == 0 || word != words[i - 1]));
        }
        if (settings.AppendSpace) text += " ";
        if (settings.AppendNewLine) text += "\n";
        return text;
    }

    private async Task PasteAsync(string text)
    {
        var snapshot = await _clipboard.SaveAsync();
        try
        {
            await _clipboard.SetTextAsync(text);
            Send(Key(NativeMethods.VK_CONTROL, 0), Key(NativeMethods.VK_V, 0),
                Key(NativeMethods.VK_V, NativeMethods.KEYEVENTF_KEYUP), Key(NativeMethods.VK_CONTROL, NativeMethods.KEYEVENTF_KEYUP));
            await Task.Delay(PasteSettleMilliseconds);
        }
        finally
        {
            // The user's clipboard comes back even when setting the text or the paste failed.
            await _clipboard.RestoreAsync(snapshot);
            snapshot.Dispose();
        }
    }

    /// <summary>
    /// Each character goes as a Unicode key down and up; a line break is pressed as Enter, since
    /// many windows ignore a typed line-feed character.
    /// </summary>
    private static void TypeText(string text)
    {
        var inputs = new List<NativeMethods.INPUT>();
        foreach (var c in text)
        {
            if (c == '\n')
            {
                inputs.Add(Key(NativeMethods.VK_RETURN, 0));
                inputs.Add(Key(NativeMethods.VK_RETURN, NativeMethods.KEYEVENTF_KEYUP));
                continue;
            }
            inputs.Add(Unicode(c, NativeMethods.KEYEVENTF_UNICODE));
            inputs.Add(Unicode(c, NativeMethods.KEYEVENTF_UNICODE | NativeMethods.KEYEVENTF_KEYUP));
        }
        Send(inputs.ToArray());
    }

    private static NativeMethods.INPUT Key(ushort vk, uint flags) => new()
    {
        type = NativeMethods.INPUT_KEYBOARD,
        u = new NativeMethods.InputUnion { ki = new NativeMethods.KEYBDINPUT { wVk = vk, dwFlags = flags } }
    };

    private static NativeMethods.INPUT Unicode(char c, uint flags) => new()
    {
        type = NativeMethods.INPUT_KEYBOARD,
        u = new NativeMethods.InputUnion { ki = new NativeMethods.KEYBDINPUT { wScan = c, dwFlags = flags } }
    };

    private static void Send(params NativeMethods.INPUT[] inputs)
    {
        if (inputs.Length == 0) return;
        // SendInput returns how many events it inserted; fewer means input was blocked, for example
        // by a window of higher integrity.
        var sent = NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.INPUT>());
        if (sent != inputs.Length)
            throw new InvalidOperationException(
                $"SendInput вставил {sent} из {inputs.Length} событий: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
    }
}
