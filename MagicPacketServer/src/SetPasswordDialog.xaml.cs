/*
 * Asks for a new password twice and exposes it through Password once OK passes validation. Its
 * texts come from localized resources, and its window chrome follows the system theme.
 */
using System.Runtime.Versioning;
using System.Windows;
using MagicPacketServer.Resources;
using MagicPacketServer.Services;

namespace MagicPacketServer;

[SupportedOSPlatform("windows")]
public partial class SetPasswordDialog : Window
{
    public SetPasswordDialog()
    {
        InitializeComponent();
        Title = Strings.MainDlg_PasswordTitle;
        PasswordLabel.Text = Strings.PasswordDlg_Password;
        ConfirmLabel.Text = Strings.PasswordDlg_Confirm;
        OkButton.Content = Strings.PasswordDlg_Ok;
        CancelButton.Content = Strings.PasswordDlg_Cancel;

        // SourceInitialized fires once the native window exists, before the window is first shown.
        SourceInitialized += (_, _) =>
            DwmWindowHelper.ApplyWin11Chrome(this, SystemThemeHelper.IsLightTheme());
        Loaded += (_, _) => PasswordInput.Focus();
    }

    /// <summary>The new password, set when the dialog closes with OK.</summary>
    public string? Password { get; private set; }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Emptiness is checked first, so two empty fields report PasswordDlg_Empty rather than a
        // mismatch.
        var error = PasswordInput.Password.Length == 0 ? Strings.PasswordDlg_Empty
            : PasswordInput.Password != ConfirmInput.Password ? Strings.PasswordDlg_Mismatch
            : null;

        if (error is not null)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // Password is set before DialogResult, which closes the dialog, so the caller can read it
        // once ShowDialog returns true.
        Password = PasswordInput.Password;
        DialogResult = true;
    }
}
