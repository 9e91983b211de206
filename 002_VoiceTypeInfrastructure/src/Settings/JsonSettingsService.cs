using System.IO;
using System.Text.Json;
using VoiceType.Domain.Interfaces;
using VoiceType.Domain.Models;

namespace VoiceType.Infrastructure.Settings;

/// <summary>
/// Хранит настройки в settings.json в папке VoiceType под AppData пользователя.
/// </summary>
public sealed class JsonSettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;

    /// <summary>
    /// Every caller reads settings through this one object, and the settings window changes its
    /// properties in place before SaveAsync, so it is replaced only by LoadAsync at start.
    /// </summary>
    public AppSettings Current { get; private set; } = new();

    public event EventHandler? SettingsChanged;

    /// <param name="directory">Папка файла; по умолчанию %APPDATA%\VoiceType (другая нужна тестам)</param>
    public JsonSettingsService(string? directory = null)
    {
        directory ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VoiceType");
        _filePath = Path.Combine(directory, "settings.json");
    }

    public async Task LoadAsync()
    {
        // With no file yet, the defaults of AppSettings stay in force until the first save.
        if (!File.Exists(_filePath)) return;

        await using var stream = File.OpenRead(_filePath);
        Current = await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions) ?? new AppSettings();
    }

    public async Task SaveAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        await using (var stream = File.Create(_filePath))
        {
            await JsonSerializer.SerializeAsync(stream, Current, JsonOptions);
        }
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }
}
