using System.Diagnostics;
using System.Text;
using Avalonia;
using LorvoLin.App.Services;

namespace LorvoLin.App;

/// <summary>Arranque de escritorio: la consola se copia al envío de logs y al fichero de esta
/// ejecución, libVLC se prepara en segundo plano y se abre la app.</summary>
public static class Program
{
    /// <summary>Ajustes del usuario (AppConfig), dentro de <see cref="DataDir"/>.</summary>
    public const string SettingsFile = "settings.json";

    /// <summary>Milisegundos desde que arrancó el proceso.</summary>
    public static long BootMs => (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;

    [STAThread]
    public static void Main(string[] args)
    {
        TeeConsole();
        VlcPlayer.StartWarm();
        AccountSession.Init(DataDir());
        LogShipper.Start(AccountSession.DeviceId, AppConfig.Load(Path.Combine(DataDir(), SettingsFile)).RemoteLogs);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();

    /// <summary>Carpeta de datos del usuario (cuenta, ajustes, cachés, seeds); se crea si falta.</summary>
    public static string DataDir()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.Create), "LorvoLin");
        Directory.CreateDirectory(dir);
        return dir;
    }

    // El log de la ejecución anterior pasa a LogShipper.PreviousLogPath; el de esta se escribe aparte.
    private static void TeeConsole()
    {
        var current = Path.Combine(Path.GetTempPath(), "lorvolin.log");
        TextWriter file = TextWriter.Null;
        try
        {
            if (File.Exists(current)) File.Move(current, LogShipper.PreviousLogPath, overwrite: true);
            file = new StreamWriter(current) { AutoFlush = true };
        }
        catch (Exception ex) { Console.WriteLine("[arranque] sin fichero de log: " + ex.Message); }
        Console.SetOut(TextWriter.Synchronized(new Tee(Console.Out, file)));
    }

    /// <summary>Escribe en la consola y entrega cada línea completa al envío de logs y al fichero.</summary>
    private sealed class Tee(TextWriter console, TextWriter file) : TextWriter
    {
        private readonly StringBuilder _line = new();

        public override Encoding Encoding => console.Encoding;

        public override void Write(char value)
        {
            console.Write(value);
            if (value != '\n') { _line.Append(value); return; }
            var line = _line.ToString().TrimEnd('\r');
            _line.Clear();
            LogShipper.Add(line);
            file.WriteLine(line);
        }
    }
}
