/*
 * Edits the application settings in a window. The constructor fills the controls from
 * SettingsStore.Current, and OnSave validates the server address, builds a modified copy of the
 * current settings, saves it, applies the startup choice, raises Saved and closes. Signing out
 * goes through SignOutAsync, whether from the button or because the server address changed while
 * signed in. It tries to cancel the sign-in on the server, then clears the local token and the
 * stored email. The clear buttons act on the history stores at once and don't wait for Save.
 */
using System.IO;
using System.Threading;
using System.Windows;
using BravaNo.Sharing;
using BravaNo.Storage;
using BravaNo.UI;

namespace BravaNo.Settings;

public partial class SettingsWindow : Window
{
    /// <summary>How long signing out waits for the web server to acknowledge the logout.</summary>
    private const int SignOutTimeoutSeconds = 8;

    /// <summary>
    /// OnSave raises this with the settings it just saved, after SettingsStore.Save and
    /// StartupManager.Apply have run.
    /// </summary>
    public event Action<AppSettings>? Saved;

    public SettingsWindow()
    {
        InitializeComponent();
        Icon = IconFactory.CreateAppIcon(64);
        LoadFromSettings(SettingsStore.Current);
    }

    private void LoadFromSettings(AppSettings s)
    {
        SaveFolderBox.Text = s.SaveFolder;
        // The enum values are used directly as item indices, so they must match the XAML item
        // order: PNG then JPEG, and monitor under cursor then all monitors.
        FormatCombo.SelectedIndex = (int)s.DefaultFormat;
        FullScreenCombo.SelectedIndex = (int)s.FullScreenMode;
        ScreenshotHistoryChk.IsChecked = s.ScreenshotHistoryEnabled;
        ClipboardHistoryChk.IsChecked = s.ClipboardHistoryEnabled;
        ClipboardMaxBox.Text = s.ClipboardHistoryMaxItems.ToString();
        // When the machine-wide entry exists, the checkbox is shown checked and locked, because
        // the per-user choice has no effect then.
        if (StartupManager.IsMachineWide())
        {
            LaunchStartupChk.IsChecked = true;
            LaunchStartupChk.IsEnabled = false;
            LaunchStartupChk.Content = "Launch BravaNo when Windows starts (enabled for all users by your administrator)";
        }
        else
        {
            LaunchStartupChk.IsChecked = s.LaunchOnStartup;
        }
        CheckUpdatesChk.IsChecked = s.CheckForUpdates;
        CloudSharingChk.IsChecked = s.CloudSharingEnabled;
        ShareServerBox.Text = s.ShareServerUrl;
        RefreshAccountStatus();

        HotkeysText.Text =
            $"Region capture:  {s.HotkeyRegion}\n" +
            $"Full screen capture:  {s.HotkeyFullScreen}\n" +
            $"Active window capture:  {s.HotkeyActiveWindow}";
    }

    private void OnBrowseFolder(object sender, RoutedEventArgs e)
    {
        // An empty SelectedPath is passed when the box doesn't hold an existing folder.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose the default folder for saved screenshots",
            SelectedPath = Directory.Exists(SaveFolderBox.Text) ? SaveFolderBox.Text : ""
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            SaveFolderBox.Text = dialog.SelectedPath;
        }
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = SaveFolderBox.Text;
            if (Directory.Exists(folder))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{folder}\"")
                {
                    UseShellExecute = true
                });
            }
        }
        catch
        {
            // Ignore folder-open errors from settings.
        }
    }

    private void OnClearScreenshotHistory(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Clear the screenshot history? This removes the list and thumbnails. Saved image files are kept.",
                "Clear screenshot history", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            BravaNo.History.HistoryStore.Clear(false);
            MessageBox.Show(this, "Screenshot history cleared.", "BravaNo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OnClearClipboardHistory(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Clear all clipboard history items?",
                "Clear clipboard history", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            BravaNo.Clipboard.ClipboardHistoryManager.Clear();
            MessageBox.Show(this, "Clipboard history cleared.", "BravaNo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void RefreshAccountStatus()
    {
        var signedIn = AccountStore.IsLoggedIn;
        var who = SettingsStore.Current.ShareAccountEmail;
        // The email is optional, so a signed-in account with no stored email shows plain "Signed
        // in".
        AccountStatusText.Text = signedIn
            ? (string.IsNullOrEmpty(who) ? "Signed in" : $"Signed in as {who}")
            : "Not signed in";
        SignOutBtn.IsEnabled = signedIn;
    }

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        // The button stays disabled during the await so a second click can't start another
        // sign-out; RefreshAccountStatus re-enables it only if still signed in.
        SignOutBtn.IsEnabled = false;
        AccountStatusText.Text = "Signing out…";

        var cancelledOnServer = await SignOutAsync(SettingsStore.Current.ShareServerUrl);

        RefreshAccountStatus();
        // A false result from the server call only adds this notice; SignOutAsync has already
        // cleared the local token and email.
        if (!cancelledOnServer)
        {
            MessageBox.Show(this,
                "Signed out on this PC, but the server couldn't be reached to cancel the sign-in. It will stop working on its own when it expires.",
                "BravaNo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Cancels the sign-in with the web server and clears this PC's copy of it. The network call is
    /// bounded by <see cref="SignOutTimeoutSeconds"/> so an unreachable server can't leave the button
    /// spinning; the local sign-out always happens.
    /// </summary>
    private static async Task<bool> SignOutAsync(string server)
    {
        // This starts as true, so having no stored token counts as nothing to cancel on the server
        // and shows no notice.
        var cancelledOnServer = true;
        var token = AccountStore.LoadToken();
        if (token is not null)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(SignOutTimeoutSeconds));
            cancelledOnServer = await new ShareClient(server).LogoutAsync(token, cts.Token);
        }

        AccountStore.Clear();
        // The email is blanked on a copy of the current settings, and that copy is then saved.
        var cleared = SettingsStore.Current.Clone();
        cleared.ShareAccountEmail = "";
        SettingsStore.Save(cleared);
        return cancelledOnServer;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        // A blank box keeps the currently stored server address rather than saving an empty one.
        var server = string.IsNullOrWhiteSpace(ShareServerBox.Text)
            ? SettingsStore.Current.ShareServerUrl
            : ShareServerBox.Text.Trim();

        if (!ServerUrlPolicy.IsAllowedServerUrl(server))
        {
            MessageBox.Show(this, "The server address must start with https:// (plain http is only allowed for localhost).",
                "BravaNo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var saveFolder = string.IsNullOrWhiteSpace(SaveFolderBox.Text)
            ? AppPaths.DefaultScreenshotsFolder
            : SaveFolderBox.Text.Trim();
        try
        {
            // Creating the folder here checks that it is usable; on failure the method returns
            // before anything is saved or signed out, so none of the window's other edits are kept
            // either.
            Directory.CreateDirectory(saveFolder);
        }
        catch
        {
            // Keep the previous folder if the new one can't be created.
            MessageBox.Show(this, "That save folder could not be created. Please choose another.",
                "BravaNo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Changing servers invalidates the sign-in for the old one, so cancel that sign-in with its
        // server instead of leaving it dangling until it expires.
        if (AccountStore.IsLoggedIn && ServerUrlPolicy.IsDifferentServer(server, SettingsStore.Current.ShareServerUrl))
        {
            // The old address is used because that server holds the current sign-in; this runs
            // before the new address is saved.
            await SignOutAsync(SettingsStore.Current.ShareServerUrl);
        }

        var updated = SettingsStore.Current.Clone();
        updated.SaveFolder = saveFolder;
        // Math.Max turns the index of an unselected combo, -1, into 0, the first enum value.
        updated.DefaultFormat = (ImageFormat)Math.Max(0, FormatCombo.SelectedIndex);
        updated.FullScreenMode = (FullScreenMode)Math.Max(0, FullScreenCombo.SelectedIndex);
        updated.ScreenshotHistoryEnabled = ScreenshotHistoryChk.IsChecked == true;
        updated.ClipboardHistoryEnabled = ClipboardHistoryChk.IsChecked == true;
        // A machine-wide policy owns startup when present; only store the per-user choice otherwise.
        if (!StartupManager.IsMachineWide())
        {
            updated.LaunchOnStartup = LaunchStartupChk.IsChecked == true;
        }
        updated.CheckForUpdates = CheckUpdatesChk.IsChecked == true;
        updated.CloudSharingEnabled = CloudSharingChk.IsChecked == true;
        updated.ShareServerUrl = server;
        // Non-numeric text keeps the previous maximum; numbers are clamped, so 0 becomes 1 and
        // 1000 becomes 500.
        if (int.TryParse(ClipboardMaxBox.Text, out var maxItems))
        {
            updated.ClipboardHistoryMaxItems = Math.Clamp(maxItems, 1, 500);
        }

        SettingsStore.Save(updated);
        // Under a machine-wide entry, Apply removes any per-user entry whatever LaunchOnStartup
        // holds.
        StartupManager.Apply(updated.LaunchOnStartup);
        Saved?.Invoke(updated);
        Close();
    }
}
