using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalleZa.Views;

namespace RalleZa;

/// <summary>
/// Main window: a NavigationView whose items navigate its Frame to the page named in their Tag,
/// so the pages' NavigationCacheMode keeps them alive between visits.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Title = "RalleZa";
        ContentFrame.Navigate(typeof(PingMonitorView));
        NavView.SelectedItem = NavView.MenuItems[0];
    }

    private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        var page = Type.GetType((string)((NavigationViewItem)args.SelectedItem).Tag);
        if (ContentFrame.CurrentSourcePageType != page)
            ContentFrame.Navigate(page);
    }
}
