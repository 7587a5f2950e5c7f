/*
 * Lists the manager's items, filtered by the search box, and rebuilds the list whenever the
 * manager raises Changed or the search text changes. Copy and Delete act on the row's item, while
 * the checkbox writes the enabled setting.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BravaNo.Settings;
using BravaNo.UI;

namespace BravaNo.Clipboard;

public partial class ClipboardHistoryWindow : Window
{
    public ClipboardHistoryWindow()
    {
        InitializeComponent();
        Icon = IconFactory.CreateAppIcon(64);
        EnabledChk.IsChecked = SettingsStore.Current.ClipboardHistoryEnabled;
        ClipboardHistoryManager.Changed += Refresh;
        // Changed is static, so without this the manager would keep the window alive and refresh
        // it after closing.
        Closed += (_, _) => ClipboardHistoryManager.Changed -= Refresh;
        Refresh();
    }

    private void Refresh()
    {
        // Changed may be raised off the UI thread; Invoke re-runs Refresh on the dispatcher.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(Refresh); return; }

        var query = SearchBox.Text?.Trim() ?? "";
        var all = ClipboardHistoryManager.Items;
        // Matching uses Preview, so only the first 120 characters of text are searched, and image
        // rows match only queries found in "[Image]", such as "image".
        var filtered = string.IsNullOrEmpty(query)
            ? all
            : all.Where(i => i.Preview.Contains(query, System.StringComparison.OrdinalIgnoreCase));

        // ToList takes a snapshot, so the ListBox never holds the manager's live list.
        var list = filtered.ToList();
        ItemsList.ItemsSource = list;
        EmptyText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Buttons inside the item template inherit the row's DataContext, which is the ClipboardItem.
    /// </summary>
    private static ClipboardItem? ItemOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as ClipboardItem;

    private void OnCopyItem(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) ClipboardHistoryManager.Activate(item);
    }

    private void OnDeleteItem(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) ClipboardHistoryManager.Delete(item);
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => Refresh();

    private void OnToggleEnabled(object sender, RoutedEventArgs e)
    {
        var s = SettingsStore.Current.Clone();
        s.ClipboardHistoryEnabled = EnabledChk.IsChecked == true;
        SettingsStore.Save(s);
    }

    private void OnClearAll(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Clear all clipboard history items?", "Clear clipboard history",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            ClipboardHistoryManager.Clear();
    }
}
