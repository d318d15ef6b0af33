using System.Net.Http;
using System.Text.Json;
using LorvoLin.Core;

namespace LorvoLin.App.Services;

/// <summary>
/// Auto-update from the published manifest. The desktop version in the
/// manifest is the single source of truth: a newer one downloads the platform
/// package, verifies its SHA-256 and swaps it in once this process exits.
/// </summary>
public sealed class Updater
{
    public static readonly string ManifestUrl = Hosts.Url("https://downloads.example/desktop/latest.json");

    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = false)]
    private static extern int sysctlbyname(string name, ref int oldp, ref nint oldlenp, nint newp, nint newlen);

    /// <summary>Entry assembly version as major.minor.build (build 0 when
    /// absent); 0.0 when there is no entry assembly version.</summary>
    public static Version Installed =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version is { } v
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0))
            : new Version(0, 0);

    public static string Platform
    {
        get
        {
            if (OperatingSystem.IsWindows()) return "win-x64";
            if (OperatingSystem.IsMacOS()) return IsAppleSilicon ? "osx-arm64" : "osx-x64";
            return "linux-x64";
        }
    }

    /// <summary>True when the machine is Apple Silicon — even under Rosetta,
    /// so a translated Intel build gets offered the native arm64 one.</summary>
    public static bool IsAppleSilicon
    {
        get
        {
            if (!OperatingSystem.IsMacOS()) return false;
            return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture ==
                   System.Runtime.InteropServices.Architecture.Arm64 || RunningUnderRosetta;
        }
    }

    private static bool RunningUnderRosetta
    {
        get
        {
            try
            {
                int translated = 0;
                nint size = sizeof(int);
                return sysctlbyname("sysctl.proc_translated", ref translated, ref size, 0, 0) == 0 && translated == 1;
            }
            catch { return false; }
        }
    }

    /// <summary>The install folder to replace: the .app bundle root on macOS,
    /// the exe on Windows. Null when running from a raw build output.</summary>
    public static string? InstallRoot
    {
        get
        {
            string baseDir = AppContext.BaseDirectory;
            if (OperatingSystem.IsMacOS())
            {
                // raw `dotnet run` output keeps the binary directly in the folder
                int at = baseDir.IndexOf(".app/Contents/", StringComparison.Ordinal);
                return at >= 0 ? baseDir[..(at + 4)] : null;
            }
            if (OperatingSystem.IsWindows())
            {
                string? exe = Environment.ProcessPath;
                return exe != null && Path.GetFileName(exe).StartsWith("LorvoLin", StringComparison.OrdinalIgnoreCase)
                       && exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                       && !exe.Contains("\\bin\\", StringComparison.OrdinalIgnoreCase)
                    ? exe
                    : null;
            }
            return null;
        }
    }

    /// <summary>Minimum interval between unforced checks.</summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(12);
    private DateTime _lastCheck = DateTime.MinValue;

    public async Task<Release?> CheckAsync(bool force = false)
    {
        if (!force && DateTime.UtcNow - _lastCheck < CheckEvery) return null;
        _lastCheck = DateTime.UtcNow;
        try
        {
            string manifest = await Http.GetStringAsync(ManifestUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            using var doc = JsonDocument.Parse(manifest);
            var root = doc.RootElement;
            if (!Version.TryParse(root.GetProperty("version").GetString(), out Version? latest)) return null;
            if (!root.TryGetProperty("platforms", out var platforms)) return null;

            // An arm64 machine running a translated build counts the same
            // version as an update, so the native build replaces it. Without
            // an arm64 asset, fall back to the Intel one (then only newer
            // versions count).
            bool asFamily = Platform == "osx-arm64"
                            && System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture != System.Runtime.InteropServices.Architecture.Arm64;
            if (!platforms.TryGetProperty(Platform, out var asset))
            {
                asFamily = false;
                if (Platform != "osx-arm64" || !platforms.TryGetProperty("osx-x64", out asset)) return null;
            }
            if (latest < Installed || (latest == Installed && !asFamily)) return null;
            return new Release(
                latest,
                root.GetProperty("version").GetString()!,
                root.TryGetProperty("notes", out var notes) ? notes.GetString() ?? "" : "",
                root.TryGetProperty("mandatory", out var mandatory) && mandatory.ValueKind == JsonValueKind.True,
                asset.GetProperty("url").GetString()!,
                asset.GetProperty("sha256").GetString()!,
                asset.TryGetProperty("size", out var size) ? size.GetInt64() : 0);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[update] no se pudo revisar: " + ex.Message);
            return null;
        }
    }

    /// <summary>Downloads, verifies and installs the release. progress(0..1) is
    /// reported through <paramref name="progress"/>. Returns once the new copy is
    /// scheduled — the caller should then exit so it can be swapped in.</summary>
    public async Task InstallAsync(Release release, IProgress<double> progress)
    {
        string root = InstallRoot ?? throw new InvalidOperationException("Esta copia no es una instalación (modo desarrollo).");
        string work = Path.Combine(Path.GetTempPath(), "lorvolin-update-" + release.VersionName);
        if (Directory.Exists(work)) Directory.Delete(work, true);
        Directory.CreateDirectory(work);
        string zip = Path.Combine(work, OperatingSystem.IsWindows() ? "LorvoLin.exe" : "update.zip");

        using (var resp = await Http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? release.Size;
            await using var input = await resp.Content.ReadAsStreamAsync();
            await using var output = File.Create(zip);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (total > 0) progress.Report((double)done / total);
            }
        }

        await using (var verify = File.OpenRead(zip))
        {
            string sha = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(verify));
            if (!sha.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("La descarga está dañada (SHA-256 no coincide).");
        }

        if (OperatingSystem.IsMacOS())
        {
            string extracted = Path.Combine(work, "new");
            await RunAsync("/usr/bin/ditto", "-x", "-k", zip, extracted);
            string app = Directory.EnumerateDirectories(extracted, "*.app").FirstOrDefault()
                         ?? throw new InvalidDataException("El zip no trae LorvoLin.app");

            string target = MacInstallTarget(root);
            // After this process exits, clear quarantine, swap and relaunch.
            // Failures land in install.log in the work dir.
            string script = Path.Combine(work, "install.sh");
            File.WriteAllText(script, $@"#!/bin/sh
exec >""{work}/install.log"" 2>&1
while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 0.3; done
/usr/bin/xattr -dr com.apple.quarantine ""{app}""
rm -rf ""{target}"" && /usr/bin/ditto ""{app}"" ""{target}"" && /usr/bin/open ""{target}"" && exit 0
echo ""no se pudo instalar en {target}""
/usr/bin/open ""{app}""");
            System.Diagnostics.Process.Start("/bin/sh", new[] { script });
        }
        else
        {
            string script = Path.Combine(work, "install.ps1");
            File.WriteAllText(script, $@"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue
for ($i = 0; $i -lt 40; $i++) {{
  try {{ Copy-Item -LiteralPath ""{zip}"" -Destination ""{root}"" -Force -ErrorAction Stop; break }}
  catch {{ Start-Sleep -Milliseconds 500 }}
}}
Start-Process -FilePath ""{root}"" -WorkingDirectory ""{Path.GetDirectoryName(root)}""");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"")
                { UseShellExecute = false, CreateNoWindow = true });
        }
    }

    /// <summary>Where the update lands on macOS. The app is updated in place
    /// when its parent folder is writable and it is not a translocated copy
    /// (running un-moved from Downloads); otherwise it goes to /Applications,
    /// or to ~/Applications when that isn't writable.</summary>
    private static string MacInstallTarget(string root)
    {
        string? parent = Path.GetDirectoryName(root.TrimEnd('/'));
        if (!root.Contains("/AppTranslocation/", StringComparison.Ordinal) && parent != null && CanWrite(parent))
            return root;
        if (CanWrite("/Applications")) return "/Applications/LorvoLin.app";
        string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications");
        Directory.CreateDirectory(user);
        return Path.Combine(user, "LorvoLin.app");
    }

    private static bool CanWrite(string dir)
    {
        try
        {
            string probe = Path.Combine(dir, $".lorvolin-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    private static async Task RunAsync(string file, params string[] args)
    {
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args) { UseShellExecute = false })!;
        await p.WaitForExitAsync();
        if (p.ExitCode != 0) throw new IOException($"{Path.GetFileName(file)} terminó con código {p.ExitCode}");
    }

    public sealed record Release(Version Version, string VersionName, string Notes, bool Mandatory, string Url, string Sha256, long Size);
}
