/*
 * Starts the desktop app by choosing the first window from the saved account session. With a
 * session it opens the main window and refreshes the session in the background. Otherwise it shows
 * a login window that is swapped for the main window once sign-in succeeds. A sign-out at any time
 * calls RestartToLogin, which launches a new copy of the process and shuts this one down.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using LorvoLin.App.Services;
using LorvoLin.App.Views;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LorvoLin.App;

public class App : Avalonia.Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Non-desktop lifetimes skip the account session entirely.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }

        // Init has to run before HasSession and TakeMessage are read.
        AccountSession.Init(Program.DataDir());
        AccountSession.SignedOut += _ => RestartToLogin();
        if (AccountSession.HasSession)
        {
            desktop.MainWindow = new MainWindow();
            _ = AccountSession.RefreshAsync();
        }
        else
        {
            var login = new LoginWindow(AccountSession.TakeMessage());
            login.SignedIn += () =>
            {
                // The main window is shown before the login closes, so at no moment are all
                // windows closed.
                var main = new MainWindow();
                desktop.MainWindow = main;
                main.Show();
                login.Close();
            };
            desktop.MainWindow = login;
        }
        base.OnFrameworkInitializationCompleted();
    }

    public static void RestartToLogin()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            int i = exe?.IndexOf(".app/Contents/", StringComparison.Ordinal) ?? -1;
            if (OperatingSystem.IsMacOS() && exe != null && i >= 0)
            {
                // For "/Applications/X.app/Contents/MacOS/X", i points at ".app/Contents/" and i +
                // 4 keeps "/Applications/X.app".
                string app = exe[..(i + 4)];
                // The shell polls with kill -0 until this process ID exits, then opens the bundle
                // as a new instance; "sh" fills $0, so the ID and bundle are $1 and $2.
                Process.Start("/bin/sh", new[]
                {
                    "-c",
                    "while kill -0 \"$1\" 2>/dev/null; do sleep 0.2; done; " +
                    "/usr/bin/open -n \"$2\"",
                    "sh",
                    Environment.ProcessId.ToString(),
                    app,
                });
            }
            else if (exe != null)
            {
                var args = Environment.GetCommandLineArgs().Skip(1);
                var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
                // Under the dotnet host the whole argument list is passed, so the program path
                // stays first for dotnet.
                string[] runArgs = Path.GetFileNameWithoutExtension(exe)
                    .Equals("dotnet", StringComparison.OrdinalIgnoreCase)
                    ? Environment.GetCommandLineArgs()
                    : args.ToArray();
                foreach (string a in runArgs) psi.ArgumentList.Add(a);
                Process.Start(psi);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[cuenta] no se pudo reabrir: " + ex.Message);
        }

        // Shutdown happens even when the relaunch failed.
        if (Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime d)
            d.Shutdown();
        else
            Environment.Exit(0);
    }
}
