/*
 * Checks Updater against the stub server. Announce makes the stub advertise a version offset from
 * the installed one, and CheckAsync must then return a release only when that version is newer and
 * the check interval allows it. The advertised version is server state shared by these tests, so
 * they depend on test parallelization being disabled for the assembly.
 */
using System.Security.Cryptography;
using LorvoLin.App.Services;
using Xunit;

namespace LorvoLin.Tests;

public class UpdaterTests
{
    private static readonly HttpClient Http = new();

    // El sustituto anuncia la versión instalada desplazada en «step» versiones mayores.
    private static async Task Announce(int step)
    {
        var v = Updater.Installed;
        // Derives the stub's version endpoint from the manifest URL. With an installed 1.2.3 and
        // step 1, it posts v=2.2.3.
        var url = Updater.ManifestUrl.Replace("latest.json", "version?v=") + new Version(v.Major + step, v.Minor, v.Build);
        (await Http.PostAsync(url, null)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task NewerManifestGivesReleaseWithItsPackage()
    {
        await Announce(1);

        var release = await new Updater().CheckAsync(force: true);

        Assert.NotNull(release);
        Assert.Equal(Updater.Installed.Major + 1, release.Version.Major);
        Assert.StartsWith("Versión de prueba", release.Notes);
        Assert.False(release.Mandatory);
        // The advertised size and SHA-256 must match the package actually served at release.Url.
        // The hex hash is compared without regard to case.
        var package = await Http.GetByteArrayAsync(release.Url);
        Assert.Equal(package.Length, release.Size);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(package)), release.Sha256, ignoreCase: true);
    }

    [Fact]
    public async Task SameVersionManifestGivesNothing()
    {
        await Announce(0);
        Assert.Null(await new Updater().CheckAsync(force: true));
    }

    [Fact]
    public async Task UnforcedCheckInsideIntervalIsSkipped()
    {
        await Announce(1);
        var updater = new Updater();

        // The first unforced check runs and the second falls inside the check interval, so it
        // returns null. Passing force skips the interval.
        Assert.NotNull(await updater.CheckAsync());
        Assert.Null(await updater.CheckAsync());
        Assert.NotNull(await updater.CheckAsync(force: true));
    }

    [Fact]
    public async Task InstallRefusesOutsideAnInstallation()
    {
        var release = new Updater.Release(new Version(9, 0, 0), "9.0.0", "", false, "http://127.0.0.1:9/x.zip", "00", 0);

        // When run from this test build, InstallAsync throws InvalidOperationException with the
        // development-mode message.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new Updater().InstallAsync(release, new Progress<double>()));
        Assert.Equal("Esta copia no es una instalación (modo desarrollo).", ex.Message);
    }
}
