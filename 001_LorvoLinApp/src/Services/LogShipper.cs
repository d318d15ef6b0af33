using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using LorvoLin.Core;

namespace LorvoLin.App.Services;

/// <summary>
/// Envía periódicamente las últimas líneas del log de la app al servidor de diagnóstico,
/// junto con el log de la sesión anterior y unos datos básicos del equipo.
/// </summary>
public static class LogShipper
{
    private static readonly string Endpoint = Hosts.Url("https://logs.example/logs");
    private const int MaxLines = 400;
    private const int MaxLineChars = 600;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly LinkedList<string> Lines = new();
    private static readonly object Gate = new();
    private static string _deviceId = "sin-identidad";
    private static int _added;
    private static DateTime _lastShip = DateTime.MinValue;
    private static bool _loopStarted;

    public static bool Enabled { get; private set; }

    /// <summary>Llamado con cada línea nueva del log.</summary>
    public static void Add(string line)
    {
        lock (Gate)
        {
            Lines.AddLast(line.Length > MaxLineChars ? line[..MaxLineChars] : line);
            _added++;
            while (Lines.Count > MaxLines) Lines.RemoveFirst();
        }
    }

    /// <summary>Fichero con lo que escribió la ejecución anterior.</summary>
    public static string PreviousLogPath =>
        Path.Combine(Path.GetTempPath(), "lorvolin.prev.log");

    /// <summary>Fija la identidad 'desk-…' del equipo y activa o no el envío.</summary>
    public static void Start(string deviceId, bool enabled)
    {
        if (deviceId.Length > 0) _deviceId = "desk-" + deviceId;
        SetEnabled(enabled);
    }

    /// <summary>Enciende/apaga el envío en caliente; el bucle de envío se arranca una sola vez.</summary>
    public static void SetEnabled(bool enabled)
    {
        Enabled = enabled;
        if (!enabled || _loopStarted) return;
        _loopStarted = true;
        _ = Task.Run(async () =>
        {
            await ShipPreviousSessionAsync();  // lo que quedó de la sesión anterior (si lo hubo)
            // primer envío pronto y luego cada 2 min solo si hay logs nuevos
            await Task.Delay(TimeSpan.FromSeconds(20));
            await ShipAsync("arranque");

            var lastShipped = 0;
            for (;;)
            {
                await Task.Delay(TimeSpan.FromMinutes(2));
                if (!Enabled || _added == lastShipped) continue;
                lastShipped = _added;
                await ShipAsync("periódico");
            }
        });
    }

    /// <summary>Envío bloqueante breve (como mucho 3 s) del estado actual.</summary>
    public static void ShipNow(string reason)
    {
        if (!Enabled) return;
        try { Task.Run(() => ShipAsync(reason)).Wait(TimeSpan.FromSeconds(3)); }
        catch { }
    }

    /// <summary>Envío diferido (por defecto a los 8 s); se omite si hubo un envío en los
    /// últimos 30 s.</summary>
    public static void ShipSoon(string reason, TimeSpan? after = null)
    {
        if (DateTime.UtcNow - _lastShip < TimeSpan.FromSeconds(30)) return;
        // Cuenta desde ahora: las peticiones que lleguen durante la espera ya caen en los 30 s.
        _lastShip = DateTime.UtcNow;
        _ = Task.Run(async () =>
        {
            await Task.Delay(after ?? TimeSpan.FromSeconds(8));
            await ShipAsync(reason);
        });
    }

    public static string AppVersion =>
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "?";

    private static async Task ShipPreviousSessionAsync()
    {
        try
        {
            if (!File.Exists(PreviousLogPath)) return;
            var all = (await File.ReadAllLinesAsync(PreviousLogPath))
                .Select(l => l.Length > MaxLineChars ? l[..MaxLineChars] : l).ToArray();

            // como mucho las últimas 2400 líneas, en envíos de MaxLines
            var chunks = all.TakeLast(2400).Chunk(MaxLines).ToList();
            var allOk = true;
            for (int i = 0; i < chunks.Count; i++)
            {
                var ok = await ShipAsync($"sesión anterior {i + 1}/{chunks.Count}", chunks[i]);
                allOk &= ok;
            }

            if (allOk) File.Delete(PreviousLogPath);
        }
        catch (Exception e)
        {
            Console.WriteLine("[logship] sesión anterior falló: " + e.GetType().Name);
        }
    }

    private static async Task<bool> ShipAsync(string reason, string[]? fixedLines = null)
    {
        if (!Enabled) return false;
        _lastShip = DateTime.UtcNow;
        try
        {
            string[] lines;
            lock (Gate) lines = fixedLines ?? Lines.ToArray();
            var os = RuntimeInformation.OSDescription;
            var payload = new JsonObject
            {
                ["deviceSn"] = _deviceId,
                ["model"] = (OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "PC")
                            + " " + Environment.MachineName,
                ["abis"] = RuntimeInformation.OSArchitecture.ToString(),
                ["app"] = "escritorio " + AppVersion,
                ["sdk"] = 0,
                ["reason"] = reason,
                ["diag"] = $"{os} · {RuntimeInformation.FrameworkDescription} · {Environment.ProcessorCount} CPU · {Hardware.Value}",
                ["lines"] = new JsonArray(lines.Select(l => (JsonNode?)JsonValue.Create(l)).ToArray()),
            };
            using var content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(Endpoint, content);
            Console.WriteLine($"[logship] '{reason}' → HTTP {(int)resp.StatusCode} ({lines.Length} líneas)");
            return resp.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            // cuando el log no llega al servidor, al menos la consola guarda el porqué
            Console.WriteLine($"[logship] '{reason}' falló: {e.GetType().Name}");
            return false;
        }
    }

    // RAM disponible y, en Windows, GPU/driver/VRAM preguntados a powershell.exe.
    private static readonly Lazy<string> Hardware = new(() =>
    {
        var sb = new StringBuilder();
        try
        {
            var ram = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            sb.Append($"RAM {ram / 1073741824.0:0.#} GB");
            if (OperatingSystem.IsWindows())
            {
                var psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -Command \"Get-CimInstance Win32_VideoController | " +
                    "ForEach-Object { $_.Name + ' | driver ' + $_.DriverVersion + ' | ' + " +
                    "[math]::Round($_.AdapterRAM/1MB) + ' MB' }\"")
                { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                using var p = Process.Start(psi);
                var gpu = p!.StandardOutput.ReadToEnd().Trim().Replace("\r\n", " ; ");
                p.WaitForExit(10_000);
                if (gpu.Length > 0) sb.Append(" · GPU ").Append(gpu);
            }
        }
        catch (Exception e)
        {
            sb.Append($" · hw? {e.GetType().Name}");  // sin GPU, pero se sabe por qué
        }
        return sb.ToString();
    });
}
