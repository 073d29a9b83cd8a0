/*
 * These tests run the built DisplayProfile program as a separate process, pointing it at a
 * temporary profile file through an environment variable, then check its exit code, its output and
 * the files it leaves behind. Each test instance gets its own temporary directory, which Dispose
 * deletes. Write seeds the profile rows, and Run starts the program and collects its results.
 * Together the tests cover inspect, check, preview, apply and restore, refused runs, and the rule
 * that only one run may hold the profile at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Each test starts the built program, as a user would, on a profile file of the driver's
// stand-in, and reads its exit code, what it prints and the profile afterwards.
public class DisplayProfileTests : IDisposable
{
    /// <summary>
    /// This row names the GPU device in the profile. The OpenGL tests below expect its text after
    /// "gpu " to appear as the value of 20D0F3E6.
    /// </summary>
    private const string Gpu = "gpu id,2.0:1C8210DE,00000100 - (GeForce)";
    private readonly string dir = Directory.CreateTempSubdirectory("display-profile").FullName;

    private string Profile => Path.Combine(dir, "profile.txt");
    private string Backup => Path.Combine(dir, "backup.txt");

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    private void Write(params string[] rows)
    {
        File.WriteAllLines(Profile, rows);
    }

    private (int Code, string Output, string Error) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DisplayProfile.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        // The program finds its profile file through this variable, so every run reads and writes
        // only this test's temporary file.
        start.Environment["NVAPI_PROFILE"] = Profile;
        using (var process = Process.Start(start))
        {
            // Standard error is drained asynchronously while standard output is read to the end.
            // If the two pipes were read one after the other, a child that filled the unread pipe
            // could block, and the test would hang.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }
    }

    [Fact]
    public void InspectIsTheDefaultAndListsEveryPresetSetting()
    {
        Write(Gpu, "10835005 0 1");
        var run = Run("inspect");
        Assert.Equal(0, run.Code);
        // Every preset setting prints exactly one line with " -> ", showing its current value and
        // then its target value. So 33 such lines means the preset has 33 settings.
        Assert.Equal(33, run.Output.Split('\n').Count(line => line.Contains(" -> ")));
        Assert.Contains("10835005 1 -> 0", run.Output);
        Assert.Contains("00AC8497 unset -> 2800", run.Output);
        // Running with no arguments must print the same output as "inspect", because inspect is
        // the default mode.
        Assert.Equal(run.Output, Run().Output);
    }

    [Fact]
    public void CheckExitsZeroOnlyWhenEverySettingMatches()
    {
        Write(Gpu);
        // Check returns 2 while any setting differs from the preset, and 0 once apply has written
        // all of them.
        Assert.Equal(2, Run("check").Code);
        Assert.Equal(0, Run("apply", Backup).Code);
        Assert.Equal(0, Run("check").Code);
    }

    [Fact]
    public void PreviewReadsBackEveryWriteAndSavesNothing()
    {
        Write(Gpu, "10835005 0 1");
        var run = Run("preview");
        Assert.Equal(0, run.Code);
        Assert.Contains("Validated without saving 33, unsupported 0", run.Output);
        // Preview leaves the profile exactly as it was, row for row, and writes no backup.
        Assert.Equal(new[] { Gpu, "10835005 0 1" }, File.ReadAllLines(Profile));
        Assert.False(File.Exists(Backup));
    }

    [Fact]
    public void ApplySavesThePresetAndBacksUpTheUserRows()
    {
        Write(Gpu, "10835005 0 1");
        var run = Run("apply", Backup);
        Assert.Equal(0, run.Code);
        Assert.Contains("Changed 33, unsupported 0", run.Output);
        var rows = File.ReadAllLines(Profile);
        Assert.Contains("10835005 0 0", rows);
        Assert.Contains("00AC8497 0 2800", rows);
        Assert.Contains("20D0F3E6 3 id,2.0:1C8210DE,00000100 - (GeForce)", rows);
        var backup = File.ReadAllLines(Backup);
        Assert.Equal(33, backup.Length);
        // A setting that had a value before apply is backed up with its own encoded row. A setting
        // that was unset is backed up as "default".
        Assert.StartsWith("10835005 IDAB", backup.Single(line => line.StartsWith("10835005")));
        Assert.Contains("00AC8497 default", backup);
    }

    [Fact]
    public void RestorePutsBackTheOldRowsAndDeletesTheBackup()
    {
        var original = new[] { Gpu, "10835005 0 1", "10354FF8 3 user text" };
        Write(original);
        Assert.Equal(0, Run("apply", Backup).Code);
        // A row that was unset before apply and is gone again by now is still restored as unset.
        Write(File.ReadAllLines(Profile).Where(row => !row.StartsWith("00AC8497")).ToArray());
        Assert.Equal(0, Run("restore", Backup).Code);
        // Both lists are sorted before comparing, so restore may write the rows in any order.
        Assert.Equal(original.OrderBy(row => row), File.ReadAllLines(Profile).OrderBy(row => row));
        Assert.False(File.Exists(Backup));
    }

    [Theory]
    [InlineData("20D0F3E6 3 id,kept|gpu id,other", "20D0F3E6 3 id,kept")]
    [InlineData("gpu id,one", "20D0F3E6 3 id,one")]
    [InlineData("", null)]
    [InlineData("gpu id,one|gpu id,two", null)]
    public void OpenGlTargetIsTheKeptValueOrTheOneListedDevice(string rows, string expected)
    {
        // Rows are separated by '|', and an empty string gives a profile with no rows at all.
        Write(rows.Split('|', StringSplitOptions.RemoveEmptyEntries));
        var run = Run("apply", Backup);
        Assert.Equal(0, run.Code);
        // A 20D0F3E6 row that already exists is kept as it is. With exactly one listed device, the
        // value is copied from it. With none, or with two, no row is written and the skip message
        // is printed.
        Assert.Equal(expected, File.ReadAllLines(Profile).SingleOrDefault(row => row.StartsWith("20D0F3E6")));
        Assert.Equal(expected == null, run.Output.Contains("Driver skipped OpenGL GPU: choose the device in Control Panel."));
    }

    [Fact]
    public void SettingsTheDriverDoesNotTakeAreCountedAndNotBackedUp()
    {
        Write(Gpu, "deny 10835005", "10354FF8 0 5");
        var run = Run("apply", Backup);
        Assert.Equal(0, run.Code);
        Assert.Contains("Driver skipped Background frame limit (-104)", run.Output);
        Assert.Contains("Unsupported type 10354FF8", run.Output);
        // Two settings are skipped, so 33 - 2 = 31 are changed. The one with an unsupported type
        // keeps its old row untouched.
        Assert.Contains("Changed 31, unsupported 2", run.Output);
        Assert.Contains("10354FF8 0 5", File.ReadAllLines(Profile));
        Assert.DoesNotContain(File.ReadAllLines(Backup), line => line.StartsWith("10835005") || line.StartsWith("10354FF8"));
    }

    [Theory]
    [InlineData("Unexpected backup setting", "restore", true)]
    [InlineData("Missing backup path", "apply", false)]
    [InlineData("Unknown operation", "update", true)]
    public void RefusedRunsExitOneAndSaveNothing(string message, string mode, bool withBackup)
    {
        Write(Gpu, "10835005 0 1");
        // 12345678 is not in the preset, so restore refuses this backup. The other two cases fail
        // earlier, on arguments alone.
        File.WriteAllLines(Backup, new[] { "10835005 default", "12345678 default" });
        var run = withBackup ? Run(mode, Backup) : Run(mode);
        Assert.Equal(1, run.Code);
        Assert.Equal(message, run.Error.Trim());
        Assert.Equal(new[] { Gpu, "10835005 0 1" }, File.ReadAllLines(Profile));
        Assert.True(File.Exists(Backup));
    }

    [Fact]
    public void OneRunAtATime()
    {
        Write(Gpu);
        // The test process takes the named mutex first, so the program finds it held and refuses
        // to run. Once the mutex is released, the next run succeeds.
        using (var other = new Mutex(true, "Local\\AlmeToProfile"))
        {
            var run = Run("inspect");
            Assert.Equal(1, run.Code);
            Assert.Equal("A profile change is already running", run.Error.Trim());
            other.ReleaseMutex();
        }
        Assert.Equal(0, Run("inspect").Code);
    }
}
