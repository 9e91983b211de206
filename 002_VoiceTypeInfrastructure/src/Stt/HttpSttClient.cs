using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VoiceType.Domain.Interfaces;
using VoiceType.Domain.Models;

namespace VoiceType.Infrastructure.Stt;

/// <summary>
/// Клиент STT-сервера с API в стиле OpenAI: GET /health и POST /v1/audio/transcriptions.
/// </summary>
public sealed class HttpSttClient : ISttClient, IDisposable
{
    private readonly ISettingsService _settings;
    private readonly ILogger<HttpSttClient> _logger;
    /// <summary>
    /// The timeout is applied per request from the settings, so the client's own one is switched off.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public HttpSttClient(ISettingsService settings, ILogger<HttpSttClient> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    public async Task<TranscriptionResult> TranscribeAsync(AudioData audio, CancellationToken ct = default)
    {
        // Settings are read on every call, so a change saved in the settings window applies at once.
        var s = _settings.Current;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(s.RequestTimeoutSeconds));

        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(audio.WavBytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(file, "file", "audio.wav");
        // "auto" leaves the language out, so the server detects it itself.
        if (s.Language != "auto")
            form.Add(new StringContent(s.Language), "language");

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{s.Endpoint}/v1/audio/transcriptions") { Content = form };
        if (!string.IsNullOrEmpty(s.ApiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.ApiKey);

        try
        {
            using var response = await _http.SendAsync(request, timeout.Token);
            var body = await response.Content.ReadAsStringAsync(timeout.Token);
            if (!response.IsSuccessStatusCode)
            {
                return new TranscriptionResult("", false, $"HTTP {(int)response.StatusCode}: {body}");
            }

            using var json = JsonDocument.Parse(body);
            var text = json.RootElement.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
            _logger.LogInformation("Распознано {Length} символов", text.Length);
            return new TranscriptionResult(text, true);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or OperationCanceledException or JsonException)
        {
            // Only the caller's own cancellation escapes; a refused connection, the timeout or a
            // malformed answer becomes an error result that the use case shows to the user.
            var message = ex is OperationCanceledException
                ? $"Таймаут запроса ({s.RequestTimeoutSeconds}с)"
                : ex.Message;
            _logger.LogError(ex, "Запрос к STT-серверу не удался");
            return new TranscriptionResult("", false, message);
        }
    }

    public async Task<bool> CheckHealthAsync(CancellationToken ct = default)
    {
        var s = _settings.Current;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(s.RequestTimeoutSeconds));
            using var response = await _http.GetAsync($"{s.Endpoint}/health", timeout.Token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Never throws: the start-up check and the settings window only report false.
            _logger.LogWarning(ex, "STT-сервер {Endpoint} не отвечает", s.Endpoint);
            return false;
        }
    }

    public void Dispose() => _http.Dispose();
}
