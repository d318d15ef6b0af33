/*
 * Signs in through LoginWindow's own controls: it fills the first two text boxes, raises a click
 * on the Entrar button and waits for the attempt to end. AccountSessionTests.Fresh gives each test
 * an empty account folder, so HasSession reflects only that test's attempt.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using LorvoLin.App.Services;
using LorvoLin.App.Views;
using Xunit;

namespace LorvoLin.Tests;

public class LoginWindowTests
{
    // Escribe usuario y contraseña, pulsa Entrar y espera a que termine el intento (sin mostrar la
    // ventana: no hace falta dibujarla).
    private static async Task<(bool SignedIn, string?[] Texts)> SignIn(string user, string pass)
    {
        var window = new LoginWindow(null);
        var signedIn = false;
        // Success is read from the SignedIn event. A refusal shows up instead among the visible
        // text blocks returned below.
        window.SignedIn += () => signedIn = true;
        var all = window.GetLogicalDescendants().ToList();
        var fields = all.OfType<TextBox>().ToList();
        fields[0].Text = user;
        fields[1].Text = pass;
        var enter = all.OfType<Button>().First(b => (string?)b.Content == "Entrar");
        enter.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The button text changes while the attempt runs. Waiting up to 10 s (200 × 50 ms) for it
        // to read Entrar again marks the end of the attempt.
        for (int i = 0; i < 200 && (string?)enter.Content != "Entrar"; i++) await Task.Delay(50);
        return (signedIn, all.OfType<TextBlock>().Where(t => t.IsVisible).Select(t => t.Text).ToArray());
    }

    [AvaloniaFact]
    public async Task GoodAccountSignsInAndSessionSurvivesInit()
    {
        var dir = AccountSessionTests.Fresh();

        // A user name in a different case and a password with surrounding spaces still sign in,
        // and the stored Username is lowercase.
        Assert.True((await SignIn("Demo", " demo1234 ")).SignedIn);

        Assert.Contains("\"Username\":\"demo\"", File.ReadAllText(Path.Combine(dir, "account.json")));
        // Initialising again from the same folder checks that the saved account.json restores the
        // session.
        AccountSession.Init(dir);
        Assert.True(AccountSession.HasSession);
        Assert.Equal(1, AccountSession.Current!.MaxConnections);
    }

    [AvaloniaTheory]
    [InlineData("", "demo1234", "Escribe el usuario y la contraseña.")]
    [InlineData("demo", "mala", "Usuario o contraseña incorrectos.")]
    [InlineData("vencido", "vencido1", "Tu cuenta venció. Pide que la renueven.")]
    [InlineData("pausado", "pausado1", "Tu cuenta está pausada.")]
    public async Task RefusedSignInShowsItsMessage(string user, string pass, string message)
    {
        AccountSessionTests.Fresh();

        var (signedIn, texts) = await SignIn(user, pass);

        Assert.False(signedIn);
        Assert.Contains(message, texts);
        Assert.False(AccountSession.HasSession);
    }
}
