using System.Windows;
using ElsaNix.Windows.Services;

namespace ElsaNix.Windows;

/// Help window; the content pane routes wheel input through SmoothScroll.
public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Wheel input is handed off to SmoothScroll before the ScrollViewer's own handling runs.
    /// </summary>
    private void OnScrollWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) =>
        SmoothScroll.HandleWheel(sender, e);
}
