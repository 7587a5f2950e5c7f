/*
 * Shows the outcome of a successful upload and copies its link to the clipboard as soon as the
 * window opens. Copy, Open and Delete all act on the ShareResult passed in. Delete reads the saved
 * token and server URL at click time and closes the window only if the server accepts.
 */
using System.Diagnostics;
using System.Windows;
using BravaNo.Clipboard;
using BravaNo.Settings;
using BravaNo.UI;

namespace BravaNo.Sharing;

/// <summary>
/// Shown once a screenshot has been shared. Offers the link (copied to the clipboard
/// automatically), an Open button, Copy again, and Delete — so the user can take the
/// image back down before it expires.
/// </summary>
public partial class ShareResultWindow : Window
{
    private readonly ShareResult _result;

    public ShareResultWindow(ShareResult result)
    {
        InitializeComponent();
        Icon = IconFactory.CreateAppIcon(64);
        _result = result;

        LinkBox.Text = result.PublicUrl ?? "";
        // TryParse fails on a null or unparseable ExpiresAt and leaves the expiry line blank. "f"
        // shows the long date and short time in the local zone and culture.
        if (DateTimeOffset.TryParse(result.ExpiresAt, out var exp))
            ExpiryText.Text = "Expires " + exp.LocalDateTime.ToString("f");

        TryCopy();
    }

    /// <summary>Copies the link; false when the clipboard stayed locked.</summary>
    private bool TryCopy()
    {
        try { ClipboardSafe.SetText(_result.PublicUrl ?? ""); return true; }
        catch { /* clipboard locked — the link is still readable in the box */ return false; }
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        StatusText.Text = TryCopy()
            ? "Link copied to clipboard."
            : "Could not copy the link: the clipboard is in use. Copy it from the box instead.";
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell hand the link to the default browser, instead of trying
        // to run the URL as a program.
        try { Process.Start(new ProcessStartInfo(_result.PublicUrl ?? "") { UseShellExecute = true }); }
        catch { StatusText.Text = "Could not open the browser."; }
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Delete this shared image from the server? The link will stop working immediately.",
                "Delete shared image", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // If the user signed out after the upload, no token is stored, so no request is sent.
        var token = AccountStore.LoadToken();
        if (token == null)
        {
            StatusText.Text = "You are signed out.";
            return;
        }

        StatusText.Text = "Deleting…";
        var client = new ShareClient(SettingsStore.Current.ShareServerUrl);
        // False covers a server rejection, a network failure and a disallowed URL alike, which is
        // why the message only hedges.
        if (await client.DeleteAsync(token, _result.Id))
        {
            MessageBox.Show(this, "The shared image was deleted.", "BravaNo",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        else
        {
            StatusText.Text = "Could not delete (it may have already expired).";
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
