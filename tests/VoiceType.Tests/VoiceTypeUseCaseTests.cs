/*
 * Runs whole dictation cycles through the real state machine, settings service and HTTP client
 * against the loopback test server. Each test sets the server's status and answer, then builds the
 * use case. It presses and releases the fake hotkey, awaits the notice that ends the cycle, and
 * finally checks the machine's state, the inserted text and the captured request.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using VoiceType.Application.StateMachine;
using VoiceType.Application.UseCases;
using VoiceType.Domain.Enums;
using VoiceType.Domain.Models;
using VoiceType.Infrastructure.Settings;
using VoiceType.Infrastructure.Stt;
using Xunit;

namespace VoiceType.Tests;

/// <summary>
/// The use case joined as the program joins it: real state machine, settings service and HTTP
/// client against a server on 127.0.0.1; fakes stand only for the Windows devices.
/// </summary>
public sealed class VoiceTypeUseCaseTests : IDisposable
{
    private static readonly byte[] Wav = Encoding.Latin1.GetBytes("RIFF\0\0\0\0WAVEfmt test-audio");

    private readonly TestSttServer _server = new();
    /// <summary>
    /// A fresh folder per test instance; LoadAsync is never called, so Current starts with the
    /// defaults of AppSettings.
    /// </summary>
    private readonly JsonSettingsService _settings = new(Path.Combine(Path.GetTempPath(), "voicetype-" + Guid.NewGuid().ToString("N")));
    private readonly FakeHotkey _hotkey = new();
    private readonly FakeInsertion _insertion = new();
    private readonly FakeNotifications _notifications = new();
    private readonly AppStateMachine _machine = new(NullLogger<AppStateMachine>.Instance);
    private HttpSttClient? _client;
    private VoiceTypeUseCase? _useCase;

    public VoiceTypeUseCaseTests()
    {
        // The client reads Current on every request, so values set here apply to every cycle the
        // test runs.
        _settings.Current.Endpoint = _server.Endpoint;
        _settings.Current.ApiKey = "secret";
    }

    /// <summary>
    /// Each call builds a new client and use case; the fields keep only the last pair, for Dispose.
    /// </summary>
    private VoiceTypeUseCase Start(TimeSpan recorded)
    {
        _client = new HttpSttClient(_settings, NullLogger<HttpSttClient>.Instance);
        _useCase = new VoiceTypeUseCase(new FakeMicrophone(new AudioData(Wav, recorded)), _client, _insertion,
            _notifications, _settings, _hotkey, _machine, NullLogger<VoiceTypeUseCase>.Instance);
        return _useCase;
    }

    /// <summary>Press and release with a one-second recording; returns the notice that ends the cycle.</summary>
    private async Task<string> DictateAsync(string answer, int status = 200)
    {
        // Set before the press, since the server reads these fields only when the request arrives.
        _server.Status = status;
        _server.Answer = answer;
        Start(TimeSpan.FromSeconds(1));
        _hotkey.Press();
        _hotkey.Release();
        return await _notifications.Next();
    }

    [Fact]
    public async Task StartRegistersHotkeyAndSaysWhetherServerIsReachable()
    {
        await Start(TimeSpan.FromSeconds(1)).InitializeAsync();
        // The key registered is the default hotkey from the settings, so InitializeAsync reads it
        // from Current.
        Assert.Equal(0x78, _hotkey.RegisteredKey);
        Assert.Equal("info: VoiceType: STT-сервер доступен. Готов к работе.", await _notifications.Next());

        // Nothing listens on this port: the check gives false instead of throwing.
        _settings.Current.Endpoint = $"http://127.0.0.1:{TestSttServer.FreePort()}";
        // A second InitializeAsync on the same use case repeats the health check against the new
        // endpoint.
        await _useCase!.InitializeAsync();
        Assert.StartsWith("error: VoiceType: STT-сервер недоступен", await _notifications.Next());
    }

    [Fact]
    public async Task DictationSendsRecordingAndInsertsRecognisedText()
    {
        Assert.Equal("success: привет мир", await DictateAsync("{\"text\":\"привет мир\"}"));
        Assert.Equal(AppState.Done, _machine.CurrentState);
        Assert.Equal(["привет мир"], _insertion.Inserted);
        Assert.Equal("Bearer secret", _server.Authorization);
        // Both sides use Latin1, so the WAV bytes must appear in the body unchanged.
        Assert.Contains(Encoding.Latin1.GetString(Wav), _server.Body);
        Assert.Contains("Content-Type: audio/wav", _server.Body);
        Assert.Contains("name=file; filename=audio.wav", _server.Body);
        // The default language is not "auto", so the client adds it as a form field.
        Assert.Contains("name=language\r\n\r\nru\r\n", _server.Body);
        Assert.Equal([AppState.Recording, AppState.Processing, AppState.Done], _notifications.States);
    }

    [Fact]
    public async Task ShortPressSendsNothingAndReturnsToIdle()
    {
        Start(TimeSpan.FromMilliseconds(200));
        _hotkey.Press();
        _hotkey.Release();

        // Checked right after Release with no await: a 200 ms recording is expected to bring the
        // machine back to Idle at once. The delay then gives any stray request time to reach the
        // server.
        Assert.Equal(AppState.Idle, _machine.CurrentState);
        await Task.Delay(200);
        Assert.Equal(0, _server.Requests);
    }

    [Fact]
    public async Task ServerErrorEndsInErrorWithServersMessage()
    {
        // The client turns the 500 into "HTTP 500: модель не загружена", and the use case shows it
        // under its own title.
        Assert.Equal("error: Ошибка распознавания: HTTP 500: модель не загружена",
            await DictateAsync("модель не загружена", 500));
        Assert.Equal(AppState.Error, _machine.CurrentState);
        Assert.Empty(_insertion.Inserted);
    }

    [Fact]
    public async Task EmptyTextReturnsToIdleWithNotice()
    {
        // A text of spaces only counts as nothing recognised: no insertion, and back to Idle.
        Assert.Equal("info: VoiceType: Речь не распознана", await DictateAsync("{\"text\":\"  \"}"));
        Assert.Equal(AppState.Idle, _machine.CurrentState);
        Assert.Empty(_insertion.Inserted);
    }

    [Fact]
    public async Task RecordingStopsAtMaxRecordingSeconds()
    {
        _server.Answer = "{\"text\":\"длинная речь\"}";
        // With a one-second limit the cycle must end without a release.
        _settings.Current.MaxRecordingSeconds = 1;
        Start(TimeSpan.FromSeconds(1));
        _hotkey.Press();

        // The key is never released: the limit's timer ends the recording.
        Assert.Equal("success: длинная речь", await _notifications.Next());
        // The late release comes after the cycle ended; Requests staying at 1 shows it sent
        // nothing more.
        _hotkey.Release();
        Assert.Equal(1, _server.Requests);
    }

    public void Dispose()
    {
        // The use case goes first, then the client it uses, and the server last.
        _useCase?.Dispose();
        _client?.Dispose();
        _server.Dispose();
    }
}
