using Xunit;

/// <summary>The rules of HotkeyState that the shortcut and held-key jobs rest on.</summary>
public class HotkeyStateTests
{
    [Fact]
    public void ModifiersMatchExactlyOnEitherSide()
    {
        HotkeyState state = new HotkeyState();
        // Mute is Ctrl+Alt+Shift+Win with E0 Delete, screen share Ctrl+S.
        state.Configure(1, false, 0xe053, 15, 0x1f, 1);
        int[][] sides = { new[] { 0x1d, 0x38, 0x2a, 0xe05b }, new[] { 0xe01d, 0xe038, 0x36, 0xe05c } };
        foreach (int[] side in sides)
        {
            foreach (int modifier in side)
            {
                Assert.Null(state.OnKey(modifier, false));
            }
            Assert.Null(state.OnKey(0x53, false));
            Assert.Equal("mute", state.OnKey(0xe053, false));
            Assert.Null(state.OnKey(0x1f, false));
            foreach (int key in side)
            {
                state.OnKey(key, true);
            }
            state.OnKey(0x53, true);
            state.OnKey(0xe053, true);
            state.OnKey(0x1f, true);
        }
        state.OnKey(0x1d, false);
        Assert.Equal("screenShare", state.OnKey(0x1f, false));
        // When both shortcuts are equal, mute wins.
        state.Configure(2, false, 0x1f, 1, 0x1f, 1);
        state.OnKey(0x1f, true);
        Assert.Equal("mute", state.OnKey(0x1f, false));
    }

    [Fact]
    public void HeldKeysCountOnceAndSurvivePause()
    {
        HotkeyState state = new HotkeyState();
        state.Configure(1, true, 0x32, 4, 0x1f, 0);
        Assert.Null(state.OnKey(0x2a, false));
        Assert.Null(state.OnKey(0x32, false));
        state.OnKey(0x32, true);
        // Shift pressed while paused still counts once resumed; autorepeat fires nothing.
        state.Configure(2, false, 0x32, 4, 0x1f, 0);
        Assert.Equal("mute", state.OnKey(0x32, false));
        Assert.Null(state.OnKey(0x32, false));
        state.ResetPressed();
        Assert.Null(state.OnKey(0x32, false));
        state.OnKey(0x32, true);
        state.SeedPressed(0x2a);
        Assert.Equal("mute", state.OnKey(0x32, false));
    }
}
