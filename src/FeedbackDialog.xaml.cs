/*
 * Sends free-form text from the input box through the API client, together with a diagnostics
 * string of OS version, architecture and UI locale. Blank input is rejected before any call. Only
 * a successful submission closes the window; a false result or an exception re-enables sending and
 * shows a status message.
 */
using System.Windows;
using System.Windows.Controls;
using ElsaNix.Windows.Resources;
using ElsaNix.Windows.Services;

namespace ElsaNix.Windows;

/// Free-form feedback dialog. Sends the text together with a short
/// diagnostics line (OS version, architecture, UI locale).
public partial class FeedbackDialog : Window
{
    private readonly ApiClient _api;

    public FeedbackDialog(ApiClient api)
    {
        _api = api;
        InitializeComponent();
        Loaded += (_, _) => FeedbackInput.Focus();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        var text = (FeedbackInput.Text ?? "").Trim();
        if (text.Length == 0)
        {
            StatusText.Text = Strings.Feedback_Err_Empty;
            FeedbackInput.Focus();
            return;
        }

        // Disabling the button stops a second click from sending duplicate feedback while the
        // await is pending.
        SendBtn.IsEnabled = false;
        StatusText.Text = Strings.Feedback_Status_Sending;

        try
        {
            var diagnostics = BuildDiagnostics();
            var ok = await _api.SubmitFeedbackAsync(text, diagnostics);
            if (ok) Close();
            else
            {
                StatusText.Text = Strings.Feedback_Err_NetworkFail;
                SendBtn.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            // Catching here keeps exceptions from escaping the async void handler, where they
            // would be unhandled.
            Serilog.Log.Warning(ex, "FeedbackDialog: send failed");
            StatusText.Text = Strings.Feedback_Err_SeeLog;
            SendBtn.IsEnabled = true;
        }
    }

    private static string BuildDiagnostics()
    {
        try
        {
            var version = Environment.OSVersion.Version;
            // Reports the OS bitness rather than the process's, so a 32-bit process on 64-bit
            // Windows still reports x64.
            var arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            var locale = System.Globalization.CultureInfo.CurrentUICulture.Name;
            return $"windows {version} · {arch} · {locale}";
        }
        catch
        {
            return "windows (introspect failed)";
        }
    }
}
