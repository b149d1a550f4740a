using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

/// <summary>The built helper under mono, as the README starts it, with a keyboard FIFO of its own.</summary>
sealed class Helper : IDisposable
{
    static readonly string root = FindRoot();
    readonly Process process;
    readonly BlockingCollection<string> lines = new BlockingCollection<string>();
    readonly string keyboard = Path.Combine(Path.GetTempPath(), "keyboard-" + Guid.NewGuid().ToString("N"));

    public Helper(string arguments)
    {
        Process.Start("mkfifo", keyboard).WaitForExit();
        ProcessStartInfo start = new ProcessStartInfo("mono",
            Path.Combine(root, "src/bin/Debug/net48/HotkeyWindow.exe") + " " + arguments);
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.Environment["LD_LIBRARY_PATH"] = Path.Combine(root, "stubs");
        start.Environment["STUB_KEYBOARD"] = keyboard;
        process = Process.Start(start);
        process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs line)
        {
            if (line.Data != null)
            {
                lines.Add(line.Data);
            }
        };
        process.BeginOutputReadLine();
    }

    public Helper() : this("--parent " + Environment.ProcessId)
    {
    }

    public int ExitCode
    {
        get { return process.ExitCode; }
    }

    static string FindRoot()
    {
        string directory = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(directory, "src/HotkeyWindow.csproj")))
        {
            directory = Path.GetDirectoryName(directory);
        }
        return directory;
    }

    /// <summary>The next line printed, or null when none comes within ten seconds.</summary>
    public string Next()
    {
        string line;
        return lines.TryTake(out line, 10000) ? line : null;
    }

    public void Send(string text)
    {
        process.StandardInput.Write(text + "\n");
        process.StandardInput.Flush();
    }

    public void CloseInput()
    {
        process.StandardInput.Close();
    }

    /// <summary>Feeds lines to the keyboard stand-in: "down 1d", "up e01d", "lock", "unlock", "device".</summary>
    /// <remarks>At most eight at once: Mono's queue reorders messages when more than ten wait.</remarks>
    public void Press(params string[] keys)
    {
        File.AppendAllText(keyboard, string.Join("\n", keys) + "\n");
    }

    /// <summary>Waits for the helper to end, then gives what it printed that wasn't read yet.</summary>
    public string[] Ended()
    {
        if (!process.WaitForExit(10000))
        {
            return null;
        }
        // Without a limit, WaitForExit also waits until the last output line has been read.
        process.WaitForExit();
        return lines.ToArray();
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill();
        }
        process.Dispose();
        File.Delete(keyboard);
    }
}
