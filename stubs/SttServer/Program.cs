// Stand-in for the STT server, which is outside this program and cannot be had here. It answers
// the two routes the client calls and transcribes for real with Debian's pocketsphinx
// (US English model only, so the language field is taken and ignored).
// Start: dotnet run --project stubs/SttServer -- --urls http://127.0.0.1:5080 [--api-key KEY]
using System.Diagnostics;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
// "--api-key KEY" on the command line arrives as the configuration key "api-key".
var apiKey = app.Configuration["api-key"];

app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

app.MapPost("/v1/audio/transcriptions", async (HttpRequest request) =>
{
    if (!string.IsNullOrEmpty(apiKey) && request.Headers.Authorization != $"Bearer {apiKey}")
        return Results.Unauthorized();
    if (!request.HasFormContentType)
        return Results.BadRequest(new { error = "multipart/form-data expected" });

    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    if (file is null)
        return Results.BadRequest(new { error = "field 'file' is missing" });

    // pocketsphinx picks the reader by the extension, so the temp file keeps .wav.
    var wavPath = Path.Combine(Path.GetTempPath(), $"stt-{Guid.NewGuid():N}.wav");
    try
    {
        await using (var target = File.Create(wavPath))
            await file.CopyToAsync(target);

        var start = new ProcessStartInfo("pocketsphinx_continuous")
        {
            ArgumentList = { "-infile", wavPath, "-logfn", "/dev/null" },
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            return Results.Problem($"pocketsphinx exited with {process.ExitCode}");

        // One line is printed per utterance; they are joined into one text.
        var text = string.Join(' ', output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return Results.Ok(new { text });
    }
    catch (System.ComponentModel.Win32Exception ex)
    {
        return Results.Problem($"pocketsphinx is not installed: {ex.Message}");
    }
    finally
    {
        File.Delete(wavPath);
    }
});

app.Run();
