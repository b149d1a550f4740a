/*
 * Runs a hidden message window that watches raw keyboard input for two configured hotkeys and
 * speaks a line protocol over the console. A reader thread queues stdin lines and wakes the window
 * with a posted message. The window thread applies SET and STOP commands to a HotkeyState, feeds
 * it each raw keystroke, and queues READY, ACK and ACTION lines for a writer thread to print.
 * Session lock, unlock and device changes clear and re-seed held keys. End of input, bad input,
 * output overflow or exit of the parent ends the message loop, after which Dispose unregisters and
 * drains output.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>Process-scoped raw-input message window and non-blocking request protocol.</summary>
sealed class HotkeyWindow : NativeWindow, IDisposable
{
    /// <summary>
    /// Posted by the reader thread: WParam zero means commands are waiting in the queue, nonzero
    /// means stdin ended or was rejected and the window must close.
    /// </summary>
    const uint CommandMessage = 0x8001;
    [StructLayout(LayoutKind.Sequential)]
    struct Device
    {
        public ushort Page;
        public ushort Usage;
        public uint Flags;
        public IntPtr Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Header
    {
        public uint Type;
        public uint Size;
        public IntPtr Device;
        public IntPtr WParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Keyboard
    {
        public ushort Make;
        public ushort Flags;
        public ushort Reserved;
        public ushort VKey;
        public uint Message;
        public uint Extra;
    }

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterRawInputDevices(Device[] devices, uint count, uint size);

    [DllImport("user32.dll")]
    static extern uint GetRawInputData(IntPtr input, uint command, IntPtr data, ref uint size, uint headerSize);

    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);

    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    static extern uint MapVirtualKeyEx(uint code, uint type, IntPtr layout);

    [DllImport("user32.dll")]
    static extern IntPtr GetKeyboardLayout(uint thread);

    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

    [DllImport("wtsapi32.dll")]
    static extern bool WTSRegisterSessionNotification(IntPtr hwnd, uint flags);

    [DllImport("wtsapi32.dll")]
    static extern bool WTSUnRegisterSessionNotification(IntPtr hwnd);

    readonly Process parent;
    readonly HotkeyState state = new HotkeyState();
    readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
    readonly BlockingCollection<string> output = new BlockingCollection<string>(32);
    readonly System.Windows.Forms.Timer timer;
    /// <summary>
    /// One unmanaged buffer reused for every WM_INPUT read; Dispose frees it only after the handle
    /// is destroyed, so no later message can read into it.
    /// </summary>
    readonly IntPtr buffer = Marshal.AllocHGlobal(4096);
    readonly Thread writer;
    /// <summary>
    /// closed makes Close run once and stops queued commands after STOP; locked drops raw input
    /// while the session is locked.
    /// </summary>
    bool closed;
    bool locked;

    public HotkeyWindow(Process owner)
    {
        parent = owner;
        CreateParams parameters = new CreateParams();
        parameters.Caption = "Dorrarel Hotkeys";
        CreateHandle(parameters);
        // Generic-desktop keyboard with RIDEV_INPUTSINK and RIDEV_DEVNOTIFY, so keystrokes arrive
        // while other windows have focus and device changes raise WM_INPUT_DEVICE_CHANGE.
        Device[] devices = new Device[1];
        devices[0] = new Device
        {
            Page = 0x01,
            Usage = 0x06,
            Flags = 0x00002100,
            Target = Handle
        };
        if (!RegisterRawInputDevices(devices, 1, (uint)Marshal.SizeOf(typeof(Device))))
        {
            throw new InvalidOperationException("raw-input-registration");
        }
        WTSRegisterSessionNotification(Handle, 0);
        writer = new Thread(WriteOutput);
        writer.IsBackground = true;
        writer.Start();
        Thread reader = new Thread(ReadCommands);
        reader.IsBackground = true;
        reader.Start();
        // Polls the parent every 500 ms on the window thread and ends the loop once it has exited.
        timer = new System.Windows.Forms.Timer();
        timer.Interval = 500;
        timer.Tick += delegate
        {
            if (parent.HasExited)
            {
                Close();
            }
        };
        timer.Start();
        // READY is queued only after registration and both threads are running, so the parent may
        // send SET as soon as it reads it.
        Send("READY");
    }

    void Send(string line)
    {
        // TryAdd does not block: with 32 lines already waiting on an unread stdout, the process
        // exits with code 2 instead of stalling the window thread.
        if (!output.TryAdd(line))
        {
            Environment.Exit(2);
        }
    }

    void WriteOutput()
    {
        try
        {
            // The loop ends when Dispose calls CompleteAdding; flushing per line lets the parent
            // see each line at once.
            foreach (string line in output.GetConsumingEnumerable())
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
        catch
        {
            Environment.Exit(2);
        }
    }

    void ReadCommands()
    {
        try
        {
            StringBuilder line = new StringBuilder();
            int value;
            // Lines end at '\n' with '\r' dropped; any other character outside printable ASCII, or
            // a 129th character on one line, stops reading.
            while ((value = Console.In.Read()) >= 0)
            {
                if (value == '\r')
                {
                    continue;
                }
                if (value == '\n')
                {
                    // More than 32 unapplied commands also stops reading, which closes the window
                    // like end of input.
                    if (commands.Count >= 32)
                    {
                        break;
                    }
                    commands.Enqueue(line.ToString());
                    line.Clear();
                    // A failed post means the window is gone, so nothing is left to wake.
                    if (!PostMessage(Handle, CommandMessage, IntPtr.Zero, IntPtr.Zero))
                    {
                        break;
                    }
                    continue;
                }
                if (value < 32 || value > 126 || line.Length >= 128)
                {
                    break;
                }
                line.Append((char)value);
            }
        }
        catch
        {
        }
        // Every exit from the loop, including an exception, posts WParam 1 so WndProc closes the
        // window.
        PostMessage(Handle, CommandMessage, new IntPtr(1), IntPtr.Zero);
    }

    /// <summary>
    /// Marks modifiers already physically down, so a hotkey pressed while they are held still
    /// matches and their auto-repeats are not new keydowns in OnKey. Each scan code is mapped with
    /// the foreground window's layout (MapVirtualKeyEx type 3 gives a left/right-specific virtual
    /// key), and a negative GetAsyncKeyState means the key is down.
    /// </summary>
    void SeedHeld()
    {
        IntPtr window = GetForegroundWindow();
        uint unused;
        IntPtr layout = GetKeyboardLayout(GetWindowThreadProcessId(window, out unused));
        int[] keys = new int[] { 0x1d, 0xe01d, 0x38, 0xe038, 0x2a, 0x36, 0xe05b, 0xe05c };
        foreach (int scan in keys)
        {
            int virtualKey = (int)MapVirtualKeyEx((uint)scan, 3, layout);
            if (virtualKey != 0 && GetAsyncKeyState(virtualKey) < 0)
            {
                state.SeedPressed(scan);
            }
        }
    }

    /// <summary>
    /// Expects SET revision pause muteScan muteModifiers screenScan screenModifiers, e.g. SET 3 0
    /// 50 5 31 5 installs revision 3, unpaused, with both hotkeys needing OnKey's bits 1 and 4. Any
    /// malformed line throws FormatException, which WndProc turns into exit code 2.
    /// </summary>
    void Apply(string line)
    {
        if (line == "STOP")
        {
            Close();
            return;
        }
        string[] tokens = line.Split(' ');
        int[] numbers = new int[6];
        if (tokens.Length != 7 || tokens[0] != "SET")
        {
            throw new FormatException();
        }
        for (int index = 0; index < 6; index++)
        {
            if (!int.TryParse(tokens[index + 1], out numbers[index]))
            {
                throw new FormatException();
            }
        }
        // Revision must strictly increase (it starts at 0, so the first SET needs at least 1, and
        // a repeat is rejected rather than re-acknowledged); scans stay within the 0xe1-prefixed
        // range built from raw input, and masks use only OnKey's four bits.
        if (numbers[0] <= state.Revision ||
            numbers[1] < 0 || numbers[1] > 1 ||
            numbers[2] < 0 || numbers[2] > 0xe17f ||
            numbers[4] < 0 || numbers[4] > 0xe17f ||
            numbers[3] < 0 || numbers[3] > 15 ||
            numbers[5] < 0 || numbers[5] > 15)
        {
            throw new FormatException();
        }
        state.Configure(numbers[0], numbers[1] == 1, numbers[2], numbers[3],
            numbers[4], numbers[5]);
        // Seeding follows Configure without clearing, so keys already tracked stay down.
        SeedHeld();
        Send("ACK " + numbers[0]);
    }

    protected override void WndProc(ref Message message)
    {
        try
        {
            if (message.Msg == CommandMessage)
            {
                if (message.WParam != IntPtr.Zero)
                {
                    Close();
                    return;
                }
                string command;
                // After STOP sets closed, any commands still queued are not applied.
                while (!closed && commands.TryDequeue(out command))
                {
                    Apply(command);
                }
            }
            else if (message.Msg == 0x02b1)
            {
                // WM_WTSSESSION_CHANGE: 7 is lock, which clears state and blocks WM_INPUT; 8 is
                // unlock, where releases missed while locked are discarded and held modifiers
                // re-seeded.
                if (message.WParam.ToInt32() == 7)
                {
                    locked = true;
                    state.ResetPressed();
                }
                if (message.WParam.ToInt32() == 8)
                {
                    locked = false;
                    state.ResetPressed();
                    SeedHeld();
                }
            }
            else if (message.Msg == 0x00fe)
            {
                // WM_INPUT_DEVICE_CHANGE: a removed keyboard can leave keys marked down with no
                // release to come, so state is rebuilt from the actual key state.
                state.ResetPressed();
                SeedHeld();
            }
            else if (message.Msg == 0x00ff && !locked)
            {
                // Reads RID_INPUT; the result must cover the header plus the 16-byte keyboard
                // record and fit the buffer, and the error value (uint.MaxValue) fails the upper
                // bound.
                uint size = 4096;
                uint header = (uint)Marshal.SizeOf(typeof(Header));
                uint result = GetRawInputData(message.LParam, 0x10000003, buffer, ref size, header);
                if (result >= header + 16 && result <= 4096)
                {
                    Header data = (Header)Marshal.PtrToStructure(buffer, typeof(Header));
                    // Type 1 is a keyboard event; its record starts right after the header, whose
                    // size differs between 32- and 64-bit processes.
                    if (data.Type == 1)
                    {
                        Keyboard key = (Keyboard)Marshal.PtrToStructure(IntPtr.Add(buffer, (int)header), typeof(Keyboard));
                        if (key.Make > 0 && key.Make < 255 && key.VKey != 255)
                        {
                            // Flag 2 (E0) or 4 (E1) becomes a prefix, e.g. right Ctrl arrives as
                            // Make 0x1d with E0 and becomes 0xe01d, the form OnKey and SET use;
                            // flag 1 marks a release.
                            int scan = key.Make | ((key.Flags & 2) != 0 ? 0xe000 : (key.Flags & 4) != 0 ? 0xe100 : 0);
                            string action = state.OnKey(scan, (key.Flags & 1) != 0);
                            if (action != null)
                            {
                                // The revision in force is sent with the action, tying it to the
                                // configuration that matched it.
                                Send("ACTION " + state.Revision + " " + action);
                            }
                        }
                    }
                }
            }
        }
        catch
        {
            // Any exception, including a rejected command, makes Main return 2; base.WndProc still
            // runs below.
            Environment.ExitCode = 2;
            Close();
        }
        base.WndProc(ref message);
    }

    void Close()
    {
        if (closed)
        {
            return;
        }
        closed = true;
        // Ends Application.Run in Main, whose using block then disposes the window.
        Application.ExitThread();
    }

    public void Dispose()
    {
        closed = true;
        timer.Stop();
        timer.Dispose();
        // RIDEV_REMOVE with a null target unregisters keyboard raw input before the handle is
        // destroyed.
        Device[] devices = new Device[1];
        devices[0] = new Device
        {
            Page = 0x01,
            Usage = 0x06,
            Flags = 0x00000001,
            Target = IntPtr.Zero
        };
        RegisterRawInputDevices(devices, 1, (uint)Marshal.SizeOf(typeof(Device)));
        WTSUnRegisterSessionNotification(Handle);
        DestroyHandle();
        Marshal.FreeHGlobal(buffer);
        output.CompleteAdding();
        // The writer is a background thread, so it is waited for: lines still queued, such as
        // an ACK just before STOP, reach stdout before the process exits.
        writer.Join();
        parent.Dispose();
    }

    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            int parentPid;
            if (args.Length != 2 || args[0] != "--parent" ||
                !int.TryParse(args[1], out parentPid) || parentPid <= 0)
            {
                return 2;
            }
            Process parent = Process.GetProcessById(parentPid);
            // Reading Handle opens the process handle now, while the parent is known to run, and
            // later HasExited checks go through it.
            IntPtr parentHandle = parent.Handle;
            using (HotkeyWindow window = new HotkeyWindow(parent))
            {
                Application.Run();
                // Zero unless WndProc set 2 after an exception.
                return Environment.ExitCode;
            }
        }
        catch
        {
            return 2;
        }
    }
}
