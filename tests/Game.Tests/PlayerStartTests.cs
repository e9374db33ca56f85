using Xunit;

[Collection("Game")]
public class PlayerStartTests
{
    [Fact]
    public void ThePlayerStartsTheGameRunsItsCommandsAndEndsAtTheEndOfInput()
    {
        GameHarness.Boot();
        // An unknown command is echoed with ? and does not end the run.
        var (code, output) = GameHarness.RunPlayer("wait 2\nNotAKey\nscreen\n");
        Assert.Equal(0, code);
        Assert.Contains("? NotAKey", output);
    }
}
