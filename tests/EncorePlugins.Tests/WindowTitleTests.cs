/*
 * Both an English and a Japanese caption are replaced, and the host prints the plugin's
 * ForcedTitle once for each.
 */
using Xunit;

public class WindowTitleTests
{
    [Fact]
    public void EveryCaptionTheGameSetsBecomesTheForcedTitle()
    {
        var output = TestGame.Run("title Some caption", "title 別のタイトル");

        var forced = "title " + Private.Get(typeof(WindowTitleHookPlugin), null, "ForcedTitle") + "\n";
        Assert.Equal(forced + forced, output);
    }
}
