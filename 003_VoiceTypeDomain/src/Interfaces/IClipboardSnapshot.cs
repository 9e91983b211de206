namespace VoiceType.Domain.Interfaces;

/// <summary>
/// Снимок содержимого clipboard; только IClipboardService, который его создал, умеет его восстановить
/// </summary>
public interface IClipboardSnapshot : IDisposable
{
}
