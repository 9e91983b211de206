/*
 * Round-trips settings through a unique temporary folder. A missing file leaves the defaults in
 * place. A save raises SettingsChanged once. A second service reading the same folder gets back
 * the saved values.
 */
using VoiceType.Domain.Enums;
using VoiceType.Infrastructure.Settings;
using Xunit;

namespace VoiceType.Tests;

public class JsonSettingsServiceTests
{
    [Fact]
    public async Task SavedSettingsComeBackAndMissingFileGivesDefaults()
    {
        var folder = Path.Combine(Path.GetTempPath(), "voicetype-" + Guid.NewGuid().ToString("N"));
        try
        {
            var fresh = new JsonSettingsService(folder);
            await fresh.LoadAsync();
            Assert.Equal(0x78, fresh.Current.HotkeyVirtualKey);
            Assert.Equal("ru", fresh.Current.Language);

            var changed = 0;
            fresh.SettingsChanged += (_, _) => changed++;
            // The properties are changed in place on Current before SaveAsync, the same way the
            // settings window edits them.
            fresh.Current.Endpoint = "http://127.0.0.1:5080";
            fresh.Current.InsertionMode = TextInsertionMode.SendInput;
            fresh.Current.AppendSpace = true;
            await fresh.SaveAsync();
            Assert.Equal(1, changed);

            var reloaded = new JsonSettingsService(folder);
            await reloaded.LoadAsync();
            Assert.Equal("http://127.0.0.1:5080", reloaded.Current.Endpoint);
            Assert.Equal(TextInsertionMode.SendInput, reloaded.Current.InsertionMode);
            Assert.True(reloaded.Current.AppendSpace);
        }
        finally
        {
            // The folder exists only if SaveAsync created it; the recursive delete also removes
            // settings.json.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
