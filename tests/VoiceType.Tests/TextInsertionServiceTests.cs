/*
 * Checks PrepareText on one messy string. By default the repeats and whitespace collapse to
 * "привет мир"; with normalising off the text stays as it is; and the space is appended before the
 * line break.
 */
using VoiceType.Domain.Models;
using VoiceType.Infrastructure.TextInsertion;
using Xunit;

namespace VoiceType.Tests;

public class TextInsertionServiceTests
{
    [Fact]
    public void PreparesTextAsTheSettingsSay()
    {
        const string raw = "  привет   привет\tмир \n мир  ";

        Assert.Equal("привет мир", TextInsertionService.PrepareText(raw, new AppSettings()));
        Assert.Equal(raw, TextInsertionService.PrepareText(raw, new AppSettings { NormalizeText = false }));
        Assert.Equal("привет мир \n",
            TextInsertionService.PrepareText(raw, new AppSettings { AppendSpace = true, AppendNewLine = true }));
    }
}
