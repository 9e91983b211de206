using Microsoft.Extensions.Logging;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using VoiceType.Domain.Interfaces;
using VoiceType.Domain.Models;

namespace VoiceType.Infrastructure.Audio;

/// <summary>
/// Сервис записи аудио на базе NAudio.
/// Записывает в WAV формате (16 kHz, 16-bit, mono).
/// </summary>
public sealed class NAudioCaptureService : IAudioCaptureService
{
    private readonly ILogger<NAudioCaptureService> _logger;
    private readonly ISettingsService _settings;
    private WaveInEvent? _waveIn;
    private MemoryStream? _memoryStream;
    private WaveFileWriter? _waveWriter;
    private System.Timers.Timer? _durationTimer;
    private DateTime _recordingStartTime;
    /// <summary>
    /// Completed by RecordingStopped, which NAudio raises only after the capture thread has handed
    /// over its last buffer; created before the start so a device error that ends capture early is
    /// not missed.
    /// </summary>
    private TaskCompletionSource? _captureStopped;
    /// <summary>
    /// 16000 samples/s × 2 bytes × 1 channel gives 32000 bytes of audio per second, plus the WAV
    /// header.
    /// </summary>
    private static readonly WaveFormat RecordingFormat = new(16000, 16, 1);
    private bool _disposed;

    /// <summary>
    /// Recording state is defined by the presence of _waveIn, which StopRecordingAsync sets back to
    /// null.
    /// </summary>
    public bool IsRecording => _waveIn is not null;
    public event EventHandler<TimeSpan>? RecordingDurationChanged;

    public NAudioCaptureService(ILogger<NAudioCaptureService> logger, ISettingsService settings)
    {
        _logger = logger;
        _settings = settings;
    }

    /// <summary>
    /// Начинает запись аудио в памяти.
    /// </summary>
    public void StartRecording()
    {
        if (IsRecording)
        {
            _logger.LogWarning("Попытка начать запись, но запись уже идёт");
            return;
        }

        var deviceNumber = _settings.Current.MicrophoneDeviceNumber;

        // Проверяем что выбранное устройство существует
        if (WaveInEvent.DeviceCount == 0)
        {
            throw new InvalidOperationException("Микрофоны не найдены в системе");
        }

        // An out-of-range saved device number falls back to device 0 rather than failing, as
        // happens after a microphone is removed.
        if (deviceNumber >= WaveInEvent.DeviceCount)
        {
            _logger.LogWarning(
                "Устройство #{DeviceNumber} не найдено, используем устройство по умолчанию (#0)",
                deviceNumber);
            deviceNumber = 0;
        }

        // Создаём поток для записи
        _memoryStream = new MemoryStream();

        // Создаём WaveInEvent с указанным устройством
        _waveIn = new WaveInEvent
        {
            DeviceNumber = deviceNumber,
            WaveFormat = RecordingFormat,
            BufferMilliseconds = 100
        };

        // Создаём WAV writer для записи в память
        _waveWriter = new WaveFileWriter(_memoryStream, _waveIn.WaveFormat);

        // Подписываемся на данные
        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.RecordingStopped += OnRecordingStopped;

        // Начинаем запись
        _captureStopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _waveIn.StartRecording();
        }
        catch
        {
            // A device that fails to open (busy, unplugged) leaves nothing recording, so the next
            // press can try again.
            _waveIn.Dispose();
            _waveIn = null;
            _waveWriter.Dispose();
            _waveWriter = null;
            _memoryStream.Dispose();
            _memoryStream = null;
            throw;
        }
        _recordingStartTime = DateTime.UtcNow;

        // Таймер для обновления длительности записи (каждые 200ms)
        _durationTimer = new System.Timers.Timer(200);
        // Runs on a thread-pool thread, so subscribers must marshal to the UI themselves.
        _durationTimer.Elapsed += (_, _) =>
        {
            var duration = DateTime.UtcNow - _recordingStartTime;
            RecordingDurationChanged?.Invoke(this, duration);
        };
        _durationTimer.Start();

        var deviceName = WaveInEvent.GetCapabilities(deviceNumber).ProductName;
        _logger.LogInformation(
            "Запись начата. Устройство: #{DeviceNumber} ({DeviceName}), формат: {Format}",
            deviceNumber, deviceName, RecordingFormat);
    }

    /// <summary>
    /// Останавливает запись и возвращает AudioData.
    /// </summary>
    public async Task<AudioData> StopRecordingAsync()
    {
        // Stopping when not recording returns empty audio with zero duration instead of throwing.
        if (!IsRecording || _waveIn is null || _waveWriter is null || _memoryStream is null)
        {
            _logger.LogWarning("Попытка остановить запись, но запись не идёт");
            return new AudioData(Array.Empty<byte>(), TimeSpan.Zero);
        }

        // Останавливаем таймер
        _durationTimer?.Stop();
        _durationTimer?.Dispose();
        _durationTimer = null;

        // Останавливаем запись
        _waveIn.StopRecording();

        // Вычисляем длительность
        var duration = DateTime.UtcNow - _recordingStartTime;

        // StopRecording only signals the capture thread; the buffers still in flight are written
        // before the writer is closed.
        await _captureStopped!.Task;

        // Закрываем writer — это сохраняет WAV header с правильными размерами
        _waveWriter.Flush();
        // Disposing the writer writes the final RIFF and data sizes into the header; ToArray must
        // come after this or the header is incomplete.
        _waveWriter.Dispose();
        _waveWriter = null;

        // Получаем WAV данные из потока
        var wavData = _memoryStream.ToArray();

        _memoryStream.Dispose();
        _memoryStream = null;

        // Отписываемся от событий
        _waveIn.DataAvailable -= OnDataAvailable;
        _waveIn.RecordingStopped -= OnRecordingStopped;

        // Event handlers are detached before disposal; capture has already ended, so no buffer is
        // lost here.
        _waveIn.Dispose();
        _waveIn = null;

        _logger.LogInformation(
            "Запись остановлена. Длительность: {Duration:F1}с, размер: {Size} байт",
            duration.TotalSeconds, wavData.Length);

        return new AudioData(wavData, duration);
    }

    /// <summary>
    /// Возвращает список доступных устройств записи.
    /// </summary>
    public IReadOnlyList<(int DeviceNumber, string ProductName)> GetAvailableDevices()
    {
        var devices = new List<(int DeviceNumber, string ProductName)>();

        for (var i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            var capabilities = WaveInEvent.GetCapabilities(i);
            devices.Add((i, capabilities.ProductName));
        }

        return devices;
    }

    // ========== ПРИВАТНЫЕ МЕТОДЫ ==========

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Пишем аудиоданные в WAV writer
        _waveWriter?.Write(e.Buffer, 0, e.BytesRecorded);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null)
        {
            _logger.LogError(e.Exception, "Ошибка при записи аудио");
        }
        _captureStopped?.TrySetResult();
    }

    /// <summary>
    /// Освобождает ресурсы.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            // Disposal without stopping discards any audio still in memory.
            _durationTimer?.Dispose();
            _waveWriter?.Dispose();
            _memoryStream?.Dispose();
            _waveIn?.Dispose();

            _disposed = true;
        }
    }
}
