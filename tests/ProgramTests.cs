/*
 * Runs the built remover under Mono with a scratch environment and checks its exit codes, the
 * msiexec log files it leaves in the temp folder and which registry keys survive. Each test first
 * fills a per-test Mono registry store with SetKey, then calls Run, then inspects files and
 * KeyExists. The constructor points HOME, MONO_REGISTRY_PATH and TMPDIR at one fresh folder and
 * puts the stubs folder first on PATH, so stub commands run in place of real ones. Dispose removes
 * that folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using Xunit;

/// <summary>
/// Runs the built program as its users do, `mono MqProSetup_Remove.exe ARG` with stubs/ first on
/// PATH, each test in its own HOME, registry store and temp folder.
/// </summary>
public class ProgramTests : IDisposable
{
    private const string UserCodes = @"Software\Microsoft\Installer\UpgradeCodes";
    private const string MachineCodes = @"SOFTWARE\Classes\Installer\UpgradeCodes";
    private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UpgradeCode = "9EB742A30032E09459FFA1F1EB6C4689";
    private const string Packed1 = "87654321BA09FEDC2143658709BADCFE";
    private const string Product1 = "{12345678-90AB-CDEF-1234-567890ABCDEF}";
    private const string Packed2 = "4D3C2B1A6F5E817092A3B4C5D6E7F809";
    private const string Product2 = "{A1B2C3D4-E5F6-0718-293A-4B5C6D7E8F90}";

    private static readonly string Stubs = FindStubs();
    /// <summary>
    /// The space in the folder name puts a space into every path built from home, so the program
    /// must quote the paths it passes on.
    /// </summary>
    private readonly string home = Path.Combine(Path.GetTempPath(), "MqPro test " + Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, string> env = new Dictionary<string, string>();

    public ProgramTests()
    {
        Directory.CreateDirectory(Tmp);
        env["HOME"] = home;
        env["MONO_REGISTRY_PATH"] = home;
        env["TMPDIR"] = Tmp;
        // PATH is colon separated, and the stubs come first so they shadow any real command of the
        // same name.
        env["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
    }

    public void Dispose() => Directory.Delete(home, true);

    private string Tmp => Path.Combine(home, "tmp");
    private string RunLog => Path.Combine(Tmp, "MqProSetup_Remove.log");
    /// <summary>
    /// Example: Product1 gives "MqProSetup_Remove_12345678-90AB-CDEF-1234-567890ABCDEF.log".
    /// </summary>
    private string MsiLog(string product) => Path.Combine(Tmp, "MqProSetup_Remove_" + product.Trim('{', '}') + ".log");

    [Theory]
    [InlineData("user", UserCodes)]
    [InlineData("machine", MachineCodes)]
    public void RemovesEveryCopy(string hive, string upgradeCodes)
    {
        SetKey(hive, upgradeCodes + @"\" + UpgradeCode, Packed1);
        // The value with no data and a name that is not a packed code must be skipped; only
        // Packed2 should become an uninstall.
        SetKey(hive, upgradeCodes + @"\4F123F04DE611A84892DA5DFD5B13775", Packed2, "NotAPackedProductCode_0123456789");
        SetKey(hive, Uninstall + @"\Dravatec MqPro Internet Client_is1",
            "UninstallString=\"" + Stubs + "/unins000.exe\" /LOG");
        // This uninstaller file does not exist, yet the test still expects its key to be removed.
        SetKey(hive, Uninstall + @"\mqpro_is1", "UninstallString=\"" + home + "/gone/unins000.exe\"");

        Assert.Equal(0, Run(hive));

        // The test expects each log to hold exactly the msiexec arguments, including its own path
        // after /l*v.
        foreach (string product in new[] { Product1, Product2 })
            Assert.Equal("/x " + product + " /qn /norestart /l*v " + MsiLog(product),
                File.ReadAllText(MsiLog(product)).Trim());
        // Three files: the two MSI logs and the run log, so nothing else is written to the temp
        // folder.
        Assert.Equal(3, Directory.GetFiles(Tmp).Length);
        Assert.False(KeyExists(hive, Uninstall + @"\Dravatec MqPro Internet Client_is1"));
        Assert.False(KeyExists(hive, Uninstall + @"\mqpro_is1"));
        Assert.EndsWith("Finished, exit code 0", File.ReadAllLines(RunLog).Last());
    }

    [Fact]
    public void TakesOneArgumentUserOrMachineInAnyCase()
    {
        SetKey("machine", MachineCodes + @"\" + UpgradeCode, Packed1);

        foreach (string args in new[] { "", "machine user", "all" })
            Assert.Equal(87, Run(args));
        Assert.Empty(Directory.GetFiles(Tmp));

        Assert.Equal(0, Run("MACHINE"));
        Assert.True(File.Exists(MsiLog(Product1)));
    }

    [Theory]
    [InlineData("0", 1)]
    [InlineData("87", 87)]
    public void TheFirstFailingUninstallDecidesTheResult(string msiexecExit, int expected)
    {
        SetKey("user", UserCodes + @"\" + UpgradeCode, Packed1);
        SetKey("user", Uninstall + @"\mqpro_is1", "UninstallString=/bin/false");
        env["MSIEXEC_EXIT"] = msiexecExit;

        // With msiexec succeeding, /bin/false's exit code 1 is returned; with msiexec giving 87,
        // the earlier MSI failure wins.
        Assert.Equal(expected, Run("user"));

        Assert.Contains("Inno: exit code 1", File.ReadAllText(RunLog));
        // A failed uninstaller leaves its key in place.
        Assert.True(KeyExists("user", Uninstall + @"\mqpro_is1"));
    }

    [Fact]
    public void AnUnexpectedFailureEndsIn1603AndTheLogIsAppendedTo()
    {
        Assert.Equal(0, Run("user"));
        SetKey("user", UserCodes + @"\" + UpgradeCode, Packed1);
        // Without the stubs, starting msiexec throws a Win32Exception.
        env["PATH"] = "/usr/bin:/bin";

        // Unix keeps only the low 8 bits of an exit code: 1603 is 0x643, so 0x43 = 67 is seen.
        Assert.Equal(1603 & 0xFF, Run("user"));

        string[] lines = File.ReadAllLines(RunLog);
        // The first run's closing line is still at index 1, so the second run appended rather than
        // overwrote.
        Assert.EndsWith("Finished, exit code 0", lines[1]);
        Assert.Contains(lines, line => line.Contains("Failed: System.ComponentModel.Win32Exception"));
        Assert.EndsWith("Finished, exit code 1603", lines.Last());
    }

    private int Run(string args)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MqProSetup_Remove.exe");
        // UseShellExecute must be false for EnvironmentVariables to apply to the child.
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
        foreach (KeyValuePair<string, string> variable in env)
            info.EnvironmentVariables[variable.Key] = variable.Value;
        using (Process process = Process.Start(info))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>Writes a key into Mono's registry store; each value is "name=data" or a name with no data.</summary>
    private void SetKey(string hive, string path, params string[] values)
    {
        string dir = KeyFolder(hive, path);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>" + string.Concat(values.Select(value =>
        {
            // Splitting at the first '=' only lets the data itself contain '='. A value with no
            // '=' becomes a self-closing element with no data.
            string[] parts = value.Split(new[] { '=' }, 2);
            return "<value name=\"" + parts[0] + "\" type=\"string\""
                + (parts.Length == 1 ? "/>" : ">" + SecurityElement.Escape(parts[1]) + "</value>");
        })) + "</values>");
    }

    private bool KeyExists(string hive, string path) => Directory.Exists(KeyFolder(hive, path));

    /// <summary>
    /// Mono keeps CurrentUser under HOME/.mono/registry and LocalMachine directly under
    /// MONO_REGISTRY_PATH. Keys are lowercase folders, e.g. "Software\Microsoft" becomes
    /// "software/microsoft".
    /// </summary>
    private string KeyFolder(string hive, string path) => Path.Combine(
        hive == "user" ? Path.Combine(home, ".mono", "registry", "CurrentUser") : Path.Combine(home, "LocalMachine"),
        path.ToLowerInvariant().Replace('\\', '/'));

    private static string FindStubs()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return Path.Combine(dir, "stubs");
    }
}
