using Xunit;

/// <summary>The text jobs as a played script and UI labels show them: voice, indent, font, names and UI text.</summary>
public class DialogueTests
{
    static DialogueTests()
    {
        const string lines = "由綺: 「こんにちは<br>　またね」|#72549e99|\n通行人: plain text|#bbbb2222|\n";
        // The aliased script is played by one test only, so its one remap log line is seen there.
        TestGame.Write("Scripts/Scenario/scenario2_0014.nani", lines);
        TestGame.Write("Scripts/Scenario/indent.nani", lines);
    }

    [Fact]
    public void AliasedVoiceIsRemappedAndLoggedOnce()
    {
        var output = TestGame.Run("play Scenario/scenario2_0014", "play Scenario/scenario2_0014");

        Assert.Equal(2, Count(output, "voice Scenario/scenario2_0014/~4f29193\n"));
        Assert.Equal(1, Count(output, "Remapped missing auto voice to shipped clip: Scenario/scenario2_0014/~72549e99 -> Scenario/scenario2_0014/~4f29193"));
        Assert.Contains("voice Scenario/scenario2_0014/~bbbb2222\n", output);
    }

    [Fact]
    public void DialogueAndBacklogAreIndentedInTheSwappedFontWithMappedNames()
    {
        var output = TestGame.Run("play Scenario/indent");

        const string indented = "「<indent=1em>こんにちは</indent><br>　<indent=1em>またね」</indent>";
        Assert.Contains("print 由绮: " + indented + " [思源黑体 SDF]\n", output);
        Assert.Contains("backlog 由绮: " + indented + "\n", output);
        Assert.Contains("print 通行人: plain text [思源黑体 SDF]\n", output);

        // A character with no display name gets no author name from the engine.
        string noName = null;
        ReplaceNamePlugin.Postfix_GetAuthorName("通行人", ref noName);
        Assert.Null(noName);
    }

    [Fact]
    public void UiTextIsReplacedWholeAndNotIndented()
    {
        var output = TestGame.Run("ui Windowed", "ui windowed", "ui 「Hello」", "ui Windowed mode");

        Assert.Equal("ui 窗口模式 [思源黑体 SDF]\nui 窗口模式 [思源黑体 SDF]\nui 「Hello」 [思源黑体 SDF]\nui Windowed mode [思源黑体 SDF]\n", output);
    }

    [Theory]
    [InlineData("「a<br>　b」", "「<indent=1em>a</indent><br>　<indent=1em>b」</indent>")]
    [InlineData("「a<br>b」", "「<indent=1em>a<br>b」</indent>")]
    [InlineData("<color=red>『a\n<b>　b』</color>", "<color=red>『<indent=1em>a</indent>\n<b>　<indent=1em>b』</color></indent>")]
    [InlineData("<br>「a", "<br>「a")]
    [InlineData("a<br>　b", "a<br>　b")]
    [InlineData("「<indent=1em>a", "「<indent=1em>a")]
    public void ContinuationIndentRules(string value, string expected)
    {
        Assert.Equal(expected, DialogueLineBreakIndentFormatter.AddContinuationIndent(value));
    }

    private static int Count(string text, string part) => text.Split(part).Length - 1;
}
