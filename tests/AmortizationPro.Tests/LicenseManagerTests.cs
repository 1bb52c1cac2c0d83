/*
 * Checks LicenseManager through the licence file it keeps: a five-use trial that then restricts,
 * refusal of wrong passcodes without any change, and recovery from a damaged or hand-edited file.
 * xUnit builds a new instance of the class for each test, so each test starts with no licence
 * file. Where a test builds a second LicenseManager, it does so to prove what reached disk and not
 * only what one object holds in memory.
 */
using System.Text.RegularExpressions;
using AmortizationPro.Desktop;
using Xunit;

// Every test points XDG_DATA_HOME, which the whole process shares, at a folder of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AmortizationPro.Tests;

public sealed class LicenseManagerTests
{
    private readonly string _licensePath;

    public LicenseManagerTests()
    {
        var dataHome = Path.Combine(Path.GetTempPath(), "amortization-tests", Guid.NewGuid().ToString("N"));
        // Mono reads XDG_DATA_HOME on every GetFolderPath call, so this moves the licence file.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        // The damaged-file test writes straight to this path, so it has to be the file
        // LicenseManager itself reads and writes under the data home.
        _licensePath = Path.Combine(dataHome, "LANRERIA Incorporated", "Amortization Pro", "license.json");
    }

    [Fact]
    public void TrialAllowsFiveSchedulesThenRestrictsAndKeepsTheCount()
    {
        var manager = new LicenseManager();
        var fresh = manager.GetStatus();
        Assert.Matches(new Regex("^POI-[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{4}$"), fresh.installationId);
        Assert.Equal((false, 0, 5, false), (fresh.registered, fresh.useCount, fresh.useLimit, fresh.restricted));

        for (var use = 1; use <= 5; use++)
        {
            var result = manager.BeginScheduleUse();
            Assert.False(result.RestrictedBefore);
            Assert.Equal(use, result.Status.useCount);
            Assert.Equal(use == 5, result.Status.restricted);
        }

        // The fifth use already reports restricted while RestrictedBefore is still false, so the
        // sixth is the first one refused, and it leaves the count at 5 instead of 6.
        var sixth = manager.BeginScheduleUse();
        Assert.True(sixth.RestrictedBefore);
        Assert.Equal(5, sixth.Status.useCount);

        var reread = new LicenseManager().GetStatus();
        Assert.Equal((fresh.installationId, 5, true), (reread.installationId, reread.useCount, reread.restricted));
    }

    [Theory]
    [InlineData("")]
    [InlineData("1234-5678-9012")]
    public void WrongOrEmptyPasscodeIsRefusedAndChangesNothing(string passcode)
    {
        var manager = new LicenseManager();
        manager.BeginScheduleUse();
        var before = manager.GetStatus();

        Assert.False(manager.TryRegister(passcode));
        // The status is compared as a whole value, both in memory and after a fresh load from
        // disk, so no field may change on a refused passcode.
        Assert.Equal(before, manager.GetStatus());
        Assert.Equal(before, new LicenseManager().GetStatus());
    }

    [Fact]
    public void DamagedFileIsReplacedAndAForgedRegistrationIsDropped()
    {
        var first = new LicenseManager().GetStatus();
        // Unparseable JSON gives a new installation ID and a zero count instead of an exception.
        File.WriteAllText(_licensePath, "{ not json");
        var replaced = new LicenseManager().GetStatus();
        Assert.NotEqual(first.installationId, replaced.installationId);
        Assert.Equal(0, replaced.useCount);

        var manager = new LicenseManager();
        manager.BeginScheduleUse();
        manager.BeginScheduleUse();
        var json = File.ReadAllText(_licensePath)
            .Replace("\"Registered\": false", "\"Registered\": true")
            .Replace("\"RegistrationCode\": \"\"", "\"RegistrationCode\": \"0000-0000-0000\"");
        File.WriteAllText(_licensePath, json);

        var status = new LicenseManager().GetStatus();
        Assert.False(status.registered);
        Assert.Equal(2, status.useCount);
        // This proves the Replace calls matched the file's indented formatting, so the forged flag
        // really was on disk when the refusal above was seen; the use count of 2 survives the
        // refusal.
        Assert.Contains("\"Registered\": true", json);
    }
}
