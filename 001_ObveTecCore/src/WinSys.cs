/*
 * Wraps a handful of operating-system calls behind methods that do not throw. Power status and
 * sleep prevention go through kernel32 P/Invoke, login autostart through the current user's Run
 * registry key, and the inbound firewall rule through netsh. Each Windows-only method checks
 * OperatingSystem.IsWindows first and returns null, false or unknown elsewhere, and most catch
 * failures into those same values. Autostart and Firewall both recognise this program by
 * Environment.ProcessPath, so entries made for an exe at another path do not count.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ObveTec.Core;

/// <summary>
/// The few Windows services the program uses: power line, autostart, keep-awake and the firewall
/// rule for this exe. Elsewhere they report "not supported"; free space and the OS text work
/// everywhere.
/// </summary>
public static class WinSys
{
    private static string Exe => Environment.ProcessPath ?? "";

    /// <summary>True on mains power, false on battery, null where the machine reports neither.</summary>
    public static bool? OnAC()
    {
        if (!OperatingSystem.IsWindows() || !GetSystemPowerStatus(out var s))
            return null;
        // Win32 reports 0 for offline, 1 for online and 255 for unknown; anything but 0 or 1 maps
        // to null.
        return s.ACLineStatus switch { 1 => true, 0 => false, _ => null };
    }

    public static long? FreeBytes(string path)
    {
        // Any exception, such as from an invalid path or a drive that is not ready, gives null
        // instead of a size.
        try { return new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace; }
        catch { return null; }
    }

    public static string OsText() => RuntimeInformation.OSDescription;

    public static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Name = "OBVETEC SCAN";

        public static bool Supported => OperatingSystem.IsWindows();

        public static bool IsEnabled()
        {
            if (!OperatingSystem.IsWindows())
                return false;
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
                // Counts as enabled only if the Run value exists and contains the current exe
                // path, ignoring case. An entry that points at another copy of the program reads
                // as off.
                return k?.GetValue(Name) is string v && v.Contains(Exe, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static bool Set(bool on)
        {
            if (!OperatingSystem.IsWindows())
                return false;
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
                // The exe path is quoted so spaces in it survive, and --minimized is passed at
                // login. DeleteValue with false does not throw when the value is absent, so
                // switching off twice still returns true.
                if (on) k.SetValue(Name, $"\"{Exe}\" --minimized");
                else k.DeleteValue(Name, false);
                return true;
            }
            catch { return false; }
        }
    }

    public static class KeepAwake
    {
        /// <summary>
        /// These are ES_CONTINUOUS and ES_SYSTEM_REQUIRED. Continuous makes the request last until
        /// the next call, and passing it alone withdraws an earlier system-required request.
        /// </summary>
        private const uint Continuous = 0x80000000, SystemRequired = 0x1;

        public static bool Active { get; private set; }

        public static bool Set(bool on)
        {
            if (!OperatingSystem.IsWindows())
                return false;
            // SetThreadExecutionState returns 0 on failure, so Active is true only after a
            // successful request to stay awake. The method still returns true on Windows when the
            // call failed. The request is held for the calling thread.
            Active = SetThreadExecutionState(on ? Continuous | SystemRequired : Continuous) != 0 && on;
            return true;
        }
    }

    public static class Firewall
    {
        public enum State { ok, needsAllow, maybeBlocked, blocked, unknown }

        private const string RuleName = "OBVETEC SCAN FTP";

        public static bool Supported => OperatingSystem.IsWindows();

        /// <summary>Reads the inbound rules that name this exe.</summary>
        public static State Check()
        {
            if (!Supported)
                return State.unknown;
            // Lists every inbound rule in verbose form; if netsh cannot start, Netsh gives -1,
            // which maps to unknown.
            var (code, text) = Netsh("advfirewall firewall show rule name=all dir=in verbose");
            if (code != 0)
                return State.unknown;
            // Rules are blocks separated by blank lines; only enabled ones for this exe count.
            var mine = text.Replace("\r", "").Split("\n\n")
                .Where(r => r.Contains(Exe, StringComparison.OrdinalIgnoreCase) && Field(r, "Enabled") == "Yes")
                .Select(r => Field(r, "Action")).ToList();
            // An enabled Block rule outweighs any Allow rule here, and no enabled rule for this
            // exe means needsAllow.
            if (mine.Contains("Block"))
                return State.blocked;
            if (mine.Contains("Allow"))
                return State.ok;
            return State.needsAllow;
        }

        /// <summary>Removes this exe's inbound rules and adds one allow rule, in one elevated (UAC) call.</summary>
        public static bool Allow()
        {
            if (!Supported)
                return false;
            try
            {
                // The two netsh commands are joined with &, so the add runs even when the delete
                // finds nothing. Deleting first leaves exactly one inbound rule for this program,
                // whatever block or duplicate rules existed before.
                var args = $"/c netsh advfirewall firewall delete rule name=all dir=in program=\"{Exe}\" & "
                         + $"netsh advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow program=\"{Exe}\" enable=yes profile=any";
                // UseShellExecute with the runas verb raises the elevation prompt. In this mode
                // output cannot be redirected, so only the exit code is checked.
                using var p = Process.Start(new ProcessStartInfo("cmd.exe", args) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
                if (p is null)
                    return false;
                p.WaitForExit();
                return p.ExitCode == 0;
            }
            catch { return false; }   // the UAC prompt was cancelled
        }

        /// <summary>
        /// Splits each line only at its first colon, so values that contain colons, such as program
        /// paths, stay whole. A line "Action:   Block" gives "Block", and an absent field gives "".
        /// </summary>
        private static string Field(string rule, string name) =>
            rule.Split('\n').Select(l => l.Split(':', 2)).Where(kv => kv.Length == 2 && kv[0].Trim() == name)
                .Select(kv => kv[1].Trim()).FirstOrDefault() ?? "";

        private static (int Code, string Text) Netsh(string args)
        {
            try
            {
                // Output is read to the end before WaitForExit, so netsh cannot stall on a full
                // pipe.
                using var p = Process.Start(new ProcessStartInfo("netsh", args) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true })!;
                var text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, text);
            }
            catch { return (-1, ""); }
        }
    }

    /// <summary>
    /// Sequential layout matches SYSTEM_POWER_STATUS: four bytes followed by two 32-bit integers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PowerStatus
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out PowerStatus status);

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}
