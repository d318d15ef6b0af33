/*
 * Builds a scrollable settings screen entirely in code, with cards for the account, an
 * adult-content switch gated by a parental code, an update check, a catalog refresh, a
 * diagnostics-log switch and the player session text. The host supplies the CheckUpdateRequested
 * and RefreshCatalogRequested delegates and listens to AdultChanged. The adult switch is never
 * left on by the user directly: switching it on snaps it back off and opens a code panel, and only
 * an accepted code turns it on through SetToggle. The _syncing flag keeps those programmatic
 * changes from re-entering OnAdultToggled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LorvoLin.App.Services;
using LorvoLin.App.Theme;

namespace LorvoLin.App.Views;

/// <summary>
/// Owns no data of its own beyond widget state; settings are read from and written to the AppConfig
/// passed in.
/// </summary>
public sealed class ConfigView : UserControl
{
    /// <summary>
    /// Raised after adult content is switched off, or after a code is accepted; never when the code
    /// panel is cancelled or a code is rejected.
    /// </summary>
    public event Action? AdultChanged;

    /// <summary>Busca en el servidor si hay una versión nueva. Devuelve si la hubo.</summary>
    public Func<Task<bool>>? CheckUpdateRequested;

    /// <summary>Vuelve a traer el catálogo ya, en vez de esperar a las 3 horas.</summary>
    public Func<Task>? RefreshCatalogRequested;

    /// <summary>
    /// Shared by the adult switch, the code confirmation and the diagnostics switch, which all
    /// write settings through it.
    /// </summary>
    private readonly AppConfig _config;
    private readonly ToggleSwitch _adultToggle;

    /// <summary>
    /// Hidden until the user tries to switch adult content on; its title and hint are rewritten
    /// each time it opens, depending on whether a code already exists.
    /// </summary>
    private readonly StackPanel _codePanel;
    private readonly TextBlock _codeTitle;
    private readonly TextBlock _codeHint;
    private readonly TextBox _codeBox;
    private readonly TextBlock _codeError;

    /// <summary>
    /// True only while SetToggle is assigning the switch, so the change event that assignment
    /// raises is ignored by OnAdultToggled.
    /// </summary>
    private bool _syncing;

    /// <summary>
    /// sessionInfo is shown verbatim in the last card; the initial switch states come from config
    /// at construction and are not refreshed later.
    /// </summary>
    public ConfigView(AppConfig config, string sessionInfo)
    {
        _config = config;
        Background = XtTheme.BackgroundBrush;

        // Adultos: se activa con código parental.
        _adultToggle = new ToggleSwitch
        {
            IsChecked = config.AdultEnabled,
            OnContent = "",
            OffContent = "",
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Fires for user clicks and for programmatic assignments alike; OnAdultToggled tells them
        // apart through _syncing.
        _adultToggle.IsCheckedChanged += (_, _) => OnAdultToggled();

        _codeTitle = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = XtTheme.TextBrush,
        };
        _codeHint = new TextBlock
        {
            FontSize = 12,
            Foreground = XtTheme.TextSecondaryBrush,
        };
        // MaxLength caps the typed code at 12 characters; ConfirmCode trims it before passing it
        // on.
        _codeBox = new TextBox
        {
            PasswordChar = '•',
            Width = 220,
            MaxLength = 12,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Watermark = "Código parental",
        };
        // Enter in the code box submits exactly like the Activar button.
        _codeBox.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                ConfirmCode();
            }
        };

        var confirm = new Button
        {
            Content = "Activar",
            Background = XtTheme.AccentBrush,
            Foreground = Brushes.White,
            CornerRadius = XtTheme.RadiusPill,
            Padding = new Avalonia.Thickness(18, 8),
        };
        confirm.Click += (_, _) => ConfirmCode();

        var cancel = new Button
        {
            Content = "Cancelar",
            Background = XtTheme.Surface3Brush,
            Foreground = XtTheme.TextBrush,
            CornerRadius = XtTheme.RadiusPill,
            Padding = new Avalonia.Thickness(18, 8),
        };
        cancel.Click += (_, _) => CancelCode();

        _codeError = new TextBlock
        {
            Text = "Código incorrecto.",
            FontSize = 12,
            Foreground = XtTheme.AccentBrush,
            IsVisible = false,
        };

        // Sits under the adult row inside the same card, so it appears right below the switch when
        // opened.
        _codePanel = new StackPanel
        {
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 14, 0, 0),
            IsVisible = false,
            Children =
            {
                _codeTitle,
                _codeHint,
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 10,
                    Children = { _codeBox, confirm, cancel },
                },
                _codeError,
            },
        };

        // Two-column row: the texts take the remaining width and the switch, added afterwards,
        // sits in the Auto column on the right; the other rows repeat this layout.
        var adultRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Contenido para adultos (N-18)",
                            FontSize = 17,
                            Foreground = XtTheme.TextBrush,
                        },
                        new TextBlock
                        {
                            Text = "Oculto por defecto. Se muestra solo con el código parental.",
                            FontSize = 13,
                            Foreground = XtTheme.TextSecondaryBrush,
                        },
                    },
                },
            },
        };
        // The column is set on the switch before it joins the grid, so it lands in the right-hand
        // column rather than over the texts.
        Grid.SetColumn(_adultToggle, 1);
        adultRow.Children.Add(_adultToggle);

        // Actualizaciones: la versión instalada y un botón para revisar.
        var updateStatus = new TextBlock
        {
            Text = $"Versión instalada {Updater.Installed.ToString(3)}",
            FontSize = 13,
            Foreground = XtTheme.TextSecondaryBrush,
        };
        var updateButton = new Button
        {
            Content = "Buscar actualizaciones",
            Background = XtTheme.Surface3Brush,
            Foreground = XtTheme.TextBrush,
            CornerRadius = XtTheme.RadiusPill,
            Padding = new Avalonia.Thickness(18, 8),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The button stays disabled while the check is awaited, so repeated clicks cannot start
        // overlapping checks; with no delegate wired the click does nothing.
        updateButton.Click += async (_, _) =>
        {
            if (CheckUpdateRequested is null)
            {
                return;
            }
            updateButton.IsEnabled = false;
            updateStatus.Text = "Buscando…";
            // True means a newer version was found; the notice itself is shown elsewhere, which is
            // why the status text points to the lower right corner.
            var found = await CheckUpdateRequested();
            updateStatus.Text = found
                ? "Hay una versión nueva: mira el aviso abajo a la derecha."
                : $"Versión {Updater.Installed.ToString(3)}: ya tienes la última.";
            updateButton.IsEnabled = true;
        };

        var updateRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock { Text = "Actualizaciones", FontSize = 17, Foreground = XtTheme.TextBrush },
                        updateStatus,
                    },
                },
            },
        };
        Grid.SetColumn(updateButton, 1);
        updateRow.Children.Add(updateButton);

        var catalogStatus = new TextBlock
        {
            Text = "Trae ya lo nuevo de Películas, Series, Kids y Anime (también se hace solo cada 3 h).",
            FontSize = 13,
            Foreground = XtTheme.TextSecondaryBrush,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        var catalogButton = new Button
        {
            Content = "Actualizar catálogo",
            Background = XtTheme.Surface3Brush,
            Foreground = XtTheme.TextBrush,
            CornerRadius = XtTheme.RadiusPill,
            Padding = new Avalonia.Thickness(18, 8),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Same pattern as the update button: disabled while the refresh runs, then re-enabled once
        // it completes.
        catalogButton.Click += async (_, _) =>
        {
            if (RefreshCatalogRequested is null)
            {
                return;
            }
            catalogButton.IsEnabled = false;
            catalogStatus.Text = "Actualizando… (puede tardar un minuto)";
            await RefreshCatalogRequested();
            // The time is local time when the refresh finished, in 24-hour form, for example
            // 14:05.
            catalogStatus.Text = $"Catálogo actualizado a las {DateTime.Now:HH:mm}.";
            catalogButton.IsEnabled = true;
        };

        var catalogRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock { Text = "Catálogo", FontSize = 17, Foreground = XtTheme.TextBrush },
                        catalogStatus,
                    },
                },
            },
        };
        Grid.SetColumn(catalogButton, 1);
        catalogRow.Children.Add(catalogButton);

        // Telemetría de diagnóstico.
        var logsToggle = new ToggleSwitch
        {
            IsChecked = config.RemoteLogs,
            OnContent = "",
            OffContent = "",
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Stores the new value, saves it, then tells LogShipper, so log sending follows the saved
        // setting; a null IsChecked counts as off.
        logsToggle.IsCheckedChanged += (_, _) =>
        {
            _config.RemoteLogs = logsToggle.IsChecked == true;
            _config.Save();
            LogShipper.SetEnabled(_config.RemoteLogs);
        };
        var logsRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock { Text = "Diagnóstico", FontSize = 17, Foreground = XtTheme.TextBrush },
                        new TextBlock
                        {
                            Text = "Envía el registro de la app al servidor para revisar un problema. Apagado por defecto.",
                            FontSize = 13,
                            Foreground = XtTheme.TextSecondaryBrush,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        },
                    },
                },
            },
        };
        Grid.SetColumn(logsToggle, 1);
        logsRow.Children.Add(logsToggle);

        // Card order here is the on-screen order, top to bottom.
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(44, 36),
                Spacing = 18,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Configuración",
                        FontSize = 40,
                        FontWeight = FontWeight.Bold,
                        Foreground = XtTheme.TextBrush,
                    },
                    AccountCard(),
                    Card(new StackPanel { Children = { adultRow, _codePanel } }),
                    Card(updateRow),
                    Card(catalogRow),
                    Card(logsRow),
                    Card(new StackPanel
                    {
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Sesión del reproductor",
                                FontSize = 17,
                                Foreground = XtTheme.TextBrush,
                            },
                            new TextBlock
                            {
                                Text = sessionInfo,
                                FontSize = 13,
                                Foreground = XtTheme.TextSecondaryBrush,
                            },
                        },
                    }),
                },
            },
        };
    }

    /// <summary>
    /// With no active session it returns an invisible empty Panel, so the page simply shows no
    /// account card.
    /// </summary>
    private Control AccountCard()
    {
        var account = AccountSession.Current;
        if (account is null)
        {
            return new Panel { IsVisible = false };
        }

        // ExpDate is Unix seconds, shown in local time with Peruvian Spanish month names as day,
        // short month and four-digit year; a null ExpDate reads as no expiry.
        var expires = account.ExpDate is { } ts
            ? "Vence el " + DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime()
                .ToString("d MMM yyyy", new System.Globalization.CultureInfo("es-PE"))
            : "Sin vencimiento";
        // Singular text only when the count is exactly 1; any other value, including 0, uses the
        // plural form.
        var screens = account.MaxConnections == 1
            ? "1 pantalla a la vez"
            : $"{account.MaxConnections} pantallas a la vez";

        var logout = new Button
        {
            Content = "Cerrar sesión",
            Background = XtTheme.Surface3Brush,
            Foreground = XtTheme.TextBrush,
            CornerRadius = XtTheme.RadiusPill,
            Padding = new Avalonia.Thickness(18, 8),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Logging out is left entirely to AccountSession; this view does not rebuild or hide
        // itself in response.
        logout.Click += (_, _) => AccountSession.Logout();

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock { Text = "Cuenta", FontSize = 17, Foreground = XtTheme.TextBrush },
                        new TextBlock
                        {
                            Text = account.Username,
                            FontSize = 15,
                            FontFamily = new FontFamily("Menlo, Consolas, monospace"),
                            Foreground = XtTheme.TextBrush,
                        },
                        new TextBlock
                        {
                            Text = $"{expires} · {screens}",
                            FontSize = 13,
                            Foreground = XtTheme.TextSecondaryBrush,
                        },
                    },
                },
            },
        };
        Grid.SetColumn(logout, 1);
        row.Children.Add(logout);
        return Card(row);
    }

    /// <summary>
    /// Wraps any control in the shared rounded panel style used by every section.
    /// </summary>
    private static Border Card(Control child)
        => new()
        {
            Background = XtTheme.Surface2Brush,
            CornerRadius = XtTheme.RadiusPanel,
            Padding = new Avalonia.Thickness(20, 18),
            Child = child,
        };

    // -- Adultos --

    private void OnAdultToggled()
    {
        // Ignores the change events that SetToggle itself causes.
        if (_syncing)
        {
            return;
        }

        // Switching off needs no code: hide the panel, disable with an empty code and notify
        // listeners right away.
        if (_adultToggle.IsChecked != true)
        {
            _codePanel.IsVisible = false;
            _config.SetAdultEnabled(false, "");
            AdultChanged?.Invoke();
            return;
        }

        // Lo enciende: primero pide el código.
        SetToggle(false);
        // When no code is stored yet the panel asks the user to create one, otherwise to enter the
        // existing one.
        var creating = !_config.ParentalCodeSet;
        _codeTitle.Text = creating ? "Crea un código parental" : "Introduce el código parental";
        _codeHint.Text = creating
            ? "Mínimo 4 dígitos. Lo necesitarás para activar Adultos."
            : "Para activar el contenido N-18.";
        _codeBox.Text = "";
        _codeError.IsVisible = false;
        _codePanel.IsVisible = true;
        // Focus goes to the box so the user can type and press Enter straight away.
        _codeBox.Focus();
    }

    private void ConfirmCode()
    {
        // A null box text is treated as an empty code.
        var code = _codeBox.Text?.Trim() ?? "";

        // A false result means the code was refused; the message depends on whether a code is
        // stored after the call, wrong code if so, too short otherwise.
        if (!_config.SetAdultEnabled(true, code))
        {
            _codeError.Text = _config.ParentalCodeSet ? "Código incorrecto." : "Mínimo 4 dígitos.";
            _codeError.IsVisible = true;
            return;
        }

        _codePanel.IsVisible = false;
        // Turning the switch on through SetToggle stops OnAdultToggled from snapping it back off
        // and reopening the panel.
        SetToggle(true);
        AdultChanged?.Invoke();
    }

    /// <summary>
    /// Cancelling leaves the config untouched; the switch was already turned back off when the
    /// panel opened.
    /// </summary>
    private void CancelCode()
    {
        _codePanel.IsVisible = false;
        SetToggle(false);
    }

    /// <summary>
    /// The flag is set only around the assignment, so the change event raised by the assignment
    /// sees it, while later user clicks are handled normally.
    /// </summary>
    private void SetToggle(bool value)
    {
        _syncing = true;
        _adultToggle.IsChecked = value;
        _syncing = false;
    }
}
