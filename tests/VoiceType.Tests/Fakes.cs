/*
 * Test doubles for the Windows-bound services, plus a small HTTP server on the loopback address,
 * so the use case can run inside a test. The test drives the hotkey and microphone fakes directly.
 * The insertion and notification fakes record what the use case hands them. The server records the
 * last transcription request and returns whatever status and answer the test has set on it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using VoiceType.Domain.Enums;
using VoiceType.Domain.Interfaces;
using VoiceType.Domain.Models;

namespace VoiceType.Tests;

/// <summary>Клавиатурный хук без Win32: тест сам нажимает и отпускает клавишу.</summary>
sealed class FakeHotkey : IHotkeyService
{
    public event EventHandler? HotkeyPressed;
    public event EventHandler? HotkeyReleased;
    /// <summary>
    /// Null means no key is registered; a second Register overwrites the first.
    /// </summary>
    public int? RegisteredKey;
    public void Register(int virtualKeyCode) => RegisteredKey = virtualKeyCode;
    public void Unregister() => RegisteredKey = null;
    /// <summary>
    /// The events are raised synchronously on the caller's thread, so the use case's handlers start
    /// before Press or Release returns.
    /// </summary>
    public void Press() => HotkeyPressed?.Invoke(this, EventArgs.Empty);
    public void Release() => HotkeyReleased?.Invoke(this, EventArgs.Empty);
    public void Dispose() { }
}

/// <summary>Микрофон без winmm: отдаёт заданную запись.</summary>
sealed class FakeMicrophone(AudioData recording) : IAudioCaptureService
{
    public bool IsRecording { get; private set; }
    /// <summary>
    /// The accessors drop every handler, so subscribing works but the event never fires.
    /// </summary>
    public event EventHandler<TimeSpan>? RecordingDurationChanged { add { } remove { } }
    public void StartRecording() => IsRecording = true;
    public Task<AudioData> StopRecordingAsync()
    {
        IsRecording = false;
        // It always returns the recording given to the constructor; its Duration is the length the
        // use case sees.
        return Task.FromResult(recording);
    }
    public IReadOnlyList<(int DeviceNumber, string ProductName)> GetAvailableDevices() => [];
    public void Dispose() { }
}

sealed class FakeInsertion : ITextInsertionService
{
    public readonly List<string> Inserted = [];
    public Task InsertTextAsync(string text)
    {
        Inserted.Add(text);
        return Task.CompletedTask;
    }
}

/// <summary>Трей без WinForms: записывает уведомления; Next ждёт следующее.</summary>
sealed class FakeNotifications : INotificationService
{
    /// <summary>
    /// Unbounded, so TryWrite always succeeds from any thread, and notices queue in order until
    /// Next reads them.
    /// </summary>
    private readonly System.Threading.Channels.Channel<string> _shown =
        System.Threading.Channels.Channel.CreateUnbounded<string>();
    public readonly List<AppState> States = [];

    public void ShowSuccess(string text) => _shown.Writer.TryWrite($"success: {text}");
    public void ShowError(string title, string message) => _shown.Writer.TryWrite($"error: {title}: {message}");
    public void ShowInfo(string title, string message) => _shown.Writer.TryWrite($"info: {title}: {message}");
    /// <summary>
    /// Locked because the use case may call in from thread-pool and timer threads while another
    /// call is adding.
    /// </summary>
    public void UpdateState(AppState state) { lock (States) States.Add(state); }

    /// <summary>
    /// After 10 seconds without a notice this throws TimeoutException, so a test whose notice never
    /// comes fails instead of hanging.
    /// </summary>
    public async Task<string> Next() =>
        await _shown.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
}

/// <summary>STT-сервер на 127.0.0.1: отвечает /health и отдаёт заданный ответ на распознавание.</summary>
sealed class TestSttServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public readonly string Endpoint;
    public int Status = 200;
    public string Answer = "{\"text\":\"\"}";
    public int Requests;
    public string? Authorization;
    public string Body = "";

    public TestSttServer()
    {
        Endpoint = $"http://127.0.0.1:{FreePort()}";
        _listener.Prefixes.Add(Endpoint + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public static int FreePort()
    {
        // Port 0 makes the system pick a free port; it is read and the probe is released so
        // HttpListener can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, GetContextAsync throws, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            var response = context.Response;
            var answer = "ok";
            // Every other path, /health included, gets status 200 and the body "ok".
            if (context.Request.Url!.AbsolutePath == "/v1/audio/transcriptions")
            {
                // Interlocked, because the test reads Requests from its own thread while this loop
                // runs on the thread pool.
                Interlocked.Increment(ref Requests);
                Authorization = context.Request.Headers["Authorization"];
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                // Latin1 maps each byte to exactly one char, so the raw multipart body, binary
                // part included, can be searched as a string.
                Body = Encoding.Latin1.GetString(body.ToArray());
                response.StatusCode = Status;
                answer = Answer;
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            await response.OutputStream.WriteAsync(bytes);
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
