using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// Removes every copy of MqPro installed either just for the logged-on Windows account ("user")
/// or for all users ("machine"). A copy is identified by the entries Windows writes for it:
///
///     HKCU\Software\Microsoft\Installer\UpgradeCodes\...    MSI copies for this account
///     HKLM\SOFTWARE\Classes\Installer\UpgradeCodes\...      MSI copies for all users
///     HKCU/HKLM \Software\Microsoft\Windows\CurrentVersion\Uninstall\...    Inno copies
///
/// Exit code 1641 from an MSI uninstall means Windows expects a restart; it is turned into 3010 here.
/// </summary>
internal static class Program
{
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    private static readonly string[] PackedUpgradeCodes =
    {
        "9EB742A30032E09459FFA1F1EB6C4689",
        "4F123F04DE611A84892DA5DFD5B13775",
    };
    private static readonly string[] InnoKeys =
    {
        "Dravatec MqPro Internet Client_is1",
        "mqpro_is1",
    };

    private const int ErrorSuccessRebootRequired = 3010;
    private const int ErrorSuccessRebootInitiated = 1641;
    private const int ErrorUnknownProduct = 1605;

    private static int Main(string[] args)
    {
        bool user = args.Length == 1
            && args[0].Equals("user", StringComparison.OrdinalIgnoreCase);
        bool machine = args.Length == 1
            && args[0].Equals("machine", StringComparison.OrdinalIgnoreCase);
        // 87 is returned unless there is exactly one argument, "user" or "machine", in any letter
        // case.
        if (!user && !machine) return 87;

        try
        {
            // The log is appended to across runs. If it cannot be opened, logging is skipped and
            // the removal still goes ahead.
            log = new StreamWriter(Path.Combine(Path.GetTempPath(), "MqProSetup_Remove.log"), true)
            {
                AutoFlush = true
            };
        }
        catch (Exception)
        {
        }
        Log("Removing the copies of MqPro installed " + (user
            ? "just for " + Environment.UserName : "for all users"));

        int result = 0;
        try
        {
            result = user
                ? RemoveCopies(RegistryHive.CurrentUser,
                    @"Software\Microsoft\Installer\UpgradeCodes")
                : RemoveCopies(RegistryHive.LocalMachine,
                    @"SOFTWARE\Classes\Installer\UpgradeCodes");
        }
        catch (Exception ex)
        {
            Log("Failed: " + ex);
            // An unexpected exception is reported with the generic MSI failure code.
            result = 1603;
        }
        Log("Finished, exit code " + result);
        log?.Dispose();
        return result;
    }

    private static int RemoveCopies(RegistryHive hive, string upgradeCodesKey)
    {
        int result = 0;
        // MSI copies are looked up in the default registry view only. Inno copies for all users
        // get both views below.
        using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
        {
            foreach (string packed in PackedUpgradeCodes)
            {
                using (RegistryKey key = root.OpenSubKey(upgradeCodesKey + @"\" + packed))
                {
                    if (key == null) continue;
                    // The values under an upgrade-code key are packed product codes. Anything else
                    // is skipped, so it never reaches msiexec.
                    foreach (string value in key.GetValueNames())
                        if (value.Length == 32 && Guid.TryParseExact(value, "N", out Guid _))
                            result = Combine(result, RemoveMsi(UnpackGuid(value)));
                }
            }
        }

        // An Inno copy for all users can sit in the 32-bit or the 64-bit Uninstall view.
        RegistryView[] views = hive == RegistryHive.CurrentUser
            ? new[] { RegistryView.Default }
            : new[] { RegistryView.Registry32, RegistryView.Registry64 };
        foreach (RegistryView view in views)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
            {
                foreach (string key in InnoKeys)
                    result = Combine(result,
                        RemoveInno(root, UninstallKey + @"\" + key));
            }
        }
        return result;
    }

    private static int RemoveMsi(string productCode)
    {
        string logPath = Path.Combine(Path.GetTempPath(),
            "MqProSetup_Remove_" + productCode.Trim('{', '}') + ".log");
        // /qn runs with no UI and /l*v writes a verbose log per product. The path is quoted
        // because the temp folder may contain spaces.
        string arguments = "/x " + productCode + " /qn /norestart /l*v \"" + logPath + "\"";
        Log("MSI " + productCode + ": msiexec " + arguments);

        int code = Run(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), arguments);
        Log("MSI " + productCode + ": exit code " + code);
        // This product is not installed; gone is gone.
        if (code == ErrorUnknownProduct) return 0;
        // With /norestart this code still means success, so it is reported as a pending reboot.
        if (code == ErrorSuccessRebootInitiated) return ErrorSuccessRebootRequired;
        return code;
    }

    /// <summary>
    /// Runs an Inno uninstaller silently, then waits up to two minutes for its Uninstall key to go.
    /// An entry whose uninstaller is missing is removed instead.
    /// </summary>
    private static int RemoveInno(RegistryKey root, string keyPath)
    {
        string commandLine;
        using (RegistryKey key = root.OpenSubKey(keyPath))
        {
            if (key == null) return 0;
            commandLine = key.GetValue("UninstallString") as string;
        }
        string exe = ExePath(commandLine);
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
        {
            // The entry names a file that is no longer there, so there is nothing to uninstall.
            Log("Inno " + root.Name + @"\" + keyPath + ": uninstaller '" + commandLine
                + "' is missing, removing the entry");
            // The second argument stops a key that has already vanished from throwing.
            root.DeleteSubKeyTree(keyPath, false);
            return 0;
        }
        Log("Inno " + root.Name + @"\" + keyPath + ": " + exe);

        const string silent = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
        int launch = Run(exe, silent);
        // A nonzero launch code is returned as it is, without waiting for the key to go.
        if (launch != 0)
        {
            Log("Inno: exit code " + launch);
            return launch;
        }
        // The uninstaller may hand off to a copy of itself and exit early, so the removal of its
        // key is the real sign it finished. This polls once a second for up to 120 seconds.
        for (int seconds = 0; seconds < 120; seconds++)
        {
            using (RegistryKey key = root.OpenSubKey(keyPath))
                if (key == null) { Log("Inno: removed"); return 0; }
            Thread.Sleep(1000);
        }
        Log("Inno: still installed after 2 minutes");
        return 1603;
    }

    private static int Run(string exe, string arguments)
    {
        ProcessStartInfo info = new ProcessStartInfo(exe, arguments);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        using (Process process = Process.Start(info))
        {
            // The wait has no timeout, so a hung uninstaller blocks the whole run.
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Cuts the executable off an UninstallString, which may be quoted and may carry arguments.
    /// </summary>
    private static string ExePath(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return null;
        commandLine = commandLine.Trim();
        if (commandLine.StartsWith("\""))
        {
            int close = commandLine.IndexOf('"', 1);
            // The text between the first pair of quotes is returned. A lone opening quote with no
            // close just has its quotes stripped.
            if (close > 0) return commandLine.Substring(1, close - 1);
            return commandLine.Trim('"');
        }
        // An unquoted path is cut right after its first ".exe", which keeps spaces inside the
        // path. With no ".exe" the whole string is returned, and the caller's File.Exists check
        // rejects it.
        int end = commandLine.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return end > 0 ? commandLine.Substring(0, end + 4) : commandLine;
    }

    /// <summary>
    /// The installer registry packs a GUID into 32 characters: the first three fields reversed and
    /// the last two byte-swapped. msiexec takes the real form, so it is unpacked first.
    /// </summary>
    private static string UnpackGuid(string packed)
    {
        Func<int, int, string> reversed = (start, length) =>
        {
            char[] chars = packed.Substring(start, length).ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        };
        char[] swapped = new char[16];
        for (int i = 0; i < 16; i += 2)
        {
            // Each byte of the last 16 characters is stored with its two hex digits swapped, so
            // the pair is put back in order here.
            swapped[i] = packed[16 + i + 1];
            swapped[i + 1] = packed[16 + i];
        }
        string hex = new string(swapped);
        // The first three fields are reversed in full; the byte-swapped tail supplies four digits
        // for the fourth field and twelve for the fifth.
        return "{" + reversed(0, 8) + "-" + reversed(8, 4) + "-" + reversed(12, 4)
            + "-" + hex.Substring(0, 4) + "-" + hex.Substring(4) + "}";
    }

    private static int Combine(int result, int exitCode)
    {
        // Only a clean or reboot-pending result can be overwritten, so the first real failure
        // sticks. For example 0 then 3010 gives 3010, 3010 then 1603 gives 1603, and 1603 then
        // 3010 stays 1603.
        if (result == 0 || result == ErrorSuccessRebootRequired)
            return exitCode == 0 ? result : exitCode;
        return result;
    }

    private static StreamWriter log;
    private static void Log(string message)
    {
        if (log != null) log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message);
    }
}
