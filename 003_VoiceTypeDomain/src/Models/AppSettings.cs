using VoiceType.Domain.Enums;

namespace VoiceType.Domain.Models;

/// <summary>
/// Настройки приложения
/// </summary>
public class AppSettings
{
    /// <summary>
    /// URL STT сервера
    /// </summary>
    public string Endpoint { get; set; } = "https://stt.example";

    /// <summary>
    /// Bearer токен для авторизации
    /// </summary>
    public string ApiKey { get; set; } = "";

    /// <summary>
    /// Горячая клавиша
    /// </summary>
    public int HotkeyVirtualKey { get; set; } = 0x78; // VK_F9

    /// <summary>
    /// Язык распознавания: ru, en, auto
    /// </summary>
    public string Language { get; set; } = "ru";

    /// <summary>
    /// Максимальная длительность записи (секунды)
    /// </summary>
    public int MaxRecordingSeconds { get; set; } = 120;

    /// <summary>
    /// Устройство захвата звука
    /// </summary>
    public int MicrophoneDeviceNumber { get; set; } = 0;

    /// <summary>
    /// Режим вставки текста
    /// </summary>
    public TextInsertionMode InsertionMode { get; set; } = TextInsertionMode.Auto;

    /// <summary>
    /// Автоматическая вставка после транскрибации
    /// </summary>
    public bool AutoInsert { get; set; } = true;

    /// <summary>
    /// Показывать всплывающие уведомления
    /// </summary>
    public bool ShowNotifications { get; set; } = true;

    /// <summary>
    /// Добавлять пробел в конце
    /// </summary>
    public bool AppendSpace { get; set; }

    /// <summary>
    /// Добавлять перенос строки в конце
    /// </summary>
    public bool AppendNewLine { get; set; }

    /// <summary>
    /// Нормализовать текст (убирать лишние пробелы, дупликаты)
    /// </summary>
    public bool NormalizeText { get; set; } = true;

    /// <summary>
    /// Автозапуск при старте Windows
    /// </summary>
    public bool AutoStart { get; set; }

    /// <summary>
    /// Уровень детализации логирования
    /// </summary>
    public string LogLevel { get; set; } = "basic";

    /// <summary>
    /// Таймаут HTTP запроса (секунды)
    /// </summary>
    public int RequestTimeoutSeconds { get; set; } = 30;
}
