/*
 * Collects email, password and, for a new account, a name, then signs in or registers through
 * ShareClient. On success it stores the token and turns sharing on. The single _registerMode flag
 * decides both which fields UpdateMode shows and which request OnSubmit sends. The server URL is
 * read from settings once, in the constructor, so the window keeps that address even if settings
 * change while it is open.
 */
using System.Windows;
using System.Windows.Input;
using BravaNo.Settings;
using BravaNo.UI;

namespace BravaNo.Sharing;

/// <summary>
/// Sign-in / create-account window shown when the user tries to share a screenshot
/// without being logged in. Signs in or registers against the configured server,
/// stores the device token, then closes returning OK so the share retries.
/// </summary>
public partial class ShareLoginWindow : Window
{
    private bool _registerMode;
    private readonly ShareClient _client;

    public ShareLoginWindow()
    {
        InitializeComponent();
        Icon = IconFactory.CreateAppIcon(64);
        _client = new ShareClient(SettingsStore.Current.ShareServerUrl);
        ServerText.Text = "Server: " + SettingsStore.Current.ShareServerUrl;
        UpdateMode();
    }

    private void OnToggleMode(object sender, MouseButtonEventArgs e)
    {
        _registerMode = !_registerMode;
        UpdateMode();
    }

    private void UpdateMode()
    {
        NameLabel.Visibility = NameBox.Visibility = _registerMode ? Visibility.Visible : Visibility.Collapsed;
        HeadingText.Text = _registerMode ? "Create an account" : "Sign in to share";
        SubmitBtn.Content = _registerMode ? "Create account" : "Sign in";
        ToggleHint.Text = _registerMode ? "Already have an account? " : "Need an account? ";
        ToggleLink.Text = _registerMode ? "Sign in" : "Create one";
        // Clearing the status keeps an error from one mode from lingering after switching to the
        // other.
        StatusText.Text = "";
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        var name = NameBox.Text.Trim();
        // The name is required only when registering, and sign-in never sends it. Email and name
        // are trimmed, but the password is sent exactly as typed.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password) ||
            (_registerMode && string.IsNullOrWhiteSpace(name)))
        {
            StatusText.Text = "Please fill in all fields.";
            return;
        }

        // Disabling the button stops Enter or a second click from sending another request. It is
        // re-enabled only on failure, because success closes the window.
        SubmitBtn.IsEnabled = false;
        StatusText.Foreground = System.Windows.Media.Brushes.Gray;
        StatusText.Text = _registerMode ? "Creating account…" : "Signing in…";

        AuthResult result = _registerMode
            ? await _client.RegisterAsync(name, email, password)
            : await _client.LoginAsync(email, password);

        // A success without a token counts as failure. With no Error set, that case shows "Sign-in
        // failed.".
        if (result.Success && !string.IsNullOrEmpty(result.Token))
        {
            AccountStore.SaveToken(result.Token);
            // The change is made on a copy that is handed to Save. Save replaces Current and
            // raises Changed, so listeners get the finished settings in one step.
            var s = SettingsStore.Current.Clone();
            s.ShareAccountEmail = result.Email ?? email;
            s.CloudSharingEnabled = true; // signing in enables sharing in Settings too
            SettingsStore.Save(s);
            DialogResult = true;
            Close();
        }
        else
        {
            SubmitBtn.IsEnabled = true;
            StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            StatusText.Text = result.Error ?? "Sign-in failed.";
        }
    }
}
