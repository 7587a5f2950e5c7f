/*
 * Lists the screenshot history from HistoryStore and rebuilds the list whenever the store raises
 * Changed, so deletions and clears show up however they were made. Each row's buttons find their
 * item through the data context and check that the file still exists where needed. They then hand
 * the path to the App or to Explorer.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BravaNo.Settings;
using BravaNo.UI;

namespace BravaNo.History;

/// <summary>Full screenshot history inside the app: newest first, with Open / Copy / Locate / Delete.</summary>
public partial class HistoryWindow : Window
{
    public HistoryWindow()
    {
        InitializeComponent();
        Icon = IconFactory.CreateAppIcon(64);
        HistoryStore.Changed += Refresh;
        // The store's event is static, so the handler is removed on close; otherwise the closed
        // window would stay referenced and keep refreshing.
        Closed += (_, _) => HistoryStore.Changed -= Refresh;
        Refresh();
    }

    private void Refresh()
    {
        // A fresh list is assigned each time so the ListBox rebinds to what the store currently
        // holds.
        var items = HistoryStore.Items.ToList();
        ItemsList.ItemsSource = items;
        CountText.Text = items.Count == 0 ? "No screenshots" : $"{items.Count} screenshot(s)";
        EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Buttons inside the item template inherit the row's HistoryItem as their DataContext; any
    /// other sender gives null and the handler returns.
    /// </summary>
    private static HistoryItem? ItemOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as HistoryItem;

    private void OnOpenItem(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        if (!item.FileExists) { MissingFile(); return; }
        ((App)Application.Current).OpenImageInEditor(item.FilePath);
    }

    private void OnCopyItem(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        if (!item.FileExists) { MissingFile(); return; }
        ((App)Application.Current).CopyImageFileToClipboard(item.FilePath);
    }

    private void OnLocateItem(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        if (!item.FileExists) { MissingFile(); return; }
        try
        {
            // The /select switch opens the containing folder with the file highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{item.FilePath}\"") { UseShellExecute = true });
        }
        catch { }
    }

    private void OnDeleteItem(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        // Yes removes the entry and deletes the image file, No removes only the entry and its
        // thumbnail, and Cancel does nothing.
        var answer = MessageBox.Show(this,
            $"Remove '{item.FileName}' from history?\n\nYes = also delete the file from disk\nNo = remove from history only",
            "Delete screenshot", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return;
        HistoryStore.Delete(item, deleteFile: answer == MessageBoxResult.Yes);
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = SettingsStore.Current.SaveFolder;
            if (Directory.Exists(folder))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
            }
        }
        catch { }
    }

    private void OnClearHistory(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Clear the screenshot history list? Saved image files are kept on disk.",
            "Clear history", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            HistoryStore.Clear(deleteFiles: false);
        }
    }

    private void MissingFile() =>
        MessageBox.Show(this, "That file no longer exists on disk.", "BravaNo",
            MessageBoxButton.OK, MessageBoxImage.Warning);
}
