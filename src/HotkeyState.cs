using System.Collections.Generic;

/// <summary>Pure state machine used by the keyboard helper.</summary>
sealed class HotkeyState
{
    readonly HashSet<int> down = new HashSet<int>();
    bool paused;
    int muteScan;
    int muteModifiers;
    int screenScan;
    int screenModifiers;

    /// <summary>Last accepted monotonic configuration revision.</summary>
    public int Revision
    {
        get;
        private set;
    }

    /// <summary>Apply one complete desired snapshot.</summary>
    /// <remarks>The caller owns monotonic revision and range validation.</remarks>
    public void Configure(int revision, bool pause, int muteScan, int muteModifiers, int screenScan,
        int screenModifiers)
    {
        Revision = revision;
        paused = pause;
        this.muteScan = muteScan;
        this.muteModifiers = muteModifiers;
        this.screenScan = screenScan;
        this.screenModifiers = screenModifiers;
    }

    /// <summary>Clear transient key state without changing configuration.</summary>
    public void ResetPressed()
    {
        down.Clear();
    }

    /// <summary>Seed a key that was already down when configuration is installed.</summary>
    public void SeedPressed(int scan)
    {
        down.Add(scan);
    }

    /// <summary>Return an action only for a new non-modifier matching keydown.</summary>
    public string OnKey(int scan, bool released)
    {
        if (released)
        {
            down.Remove(scan);
            return null;
        }
        // A keydown for a key already held (autorepeat) fails Add, so a held shortcut fires once.
        // While paused, keys are still recorded so modifier state stays correct on resume.
        if (!down.Add(scan) || paused)
        {
            return null;
        }
        // Modifier mask from set-1 scan codes, left or right: 1 Ctrl, 2 Alt, 4 Shift, 8 Win. For
        // example, Ctrl+Shift gives 5.
        int current = 0;
        if (down.Contains(0x1d) || down.Contains(0xe01d))
        {
            current |= 1;
        }
        if (down.Contains(0x38) || down.Contains(0xe038))
        {
            current |= 2;
        }
        if (down.Contains(0x2a) || down.Contains(0x36))
        {
            current |= 4;
        }
        if (down.Contains(0xe05b) || down.Contains(0xe05c))
        {
            current |= 8;
        }
        // The mask must match exactly, so an extra held modifier prevents a match. If both
        // shortcuts are equal, mute wins.
        if (scan == muteScan && current == muteModifiers)
        {
            return "mute";
        }
        if (scan == screenScan && current == screenModifiers)
        {
            return "screenShare";
        }
        return null;
    }
}
