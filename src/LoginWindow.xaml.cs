using System.Windows;
using ElsaNix.Windows.Resources;
using ElsaNix.Windows.Services;

namespace ElsaNix.Windows;

/// Email + password sign-in / create-account dialog: one window with a
/// sign-in ↔ register toggle. On success Succeeded is true; when the account
/// still needs email verification it returns to sign-in with a notice.
public partial class LoginWindow : Window
{
    private readonly ApiClient _api;
    private bool _busy;
    private string _mode = "login"; // "login" | "register"

    /// True when sign-in completed.
    public bool Succeeded { get; private set; }

    public LoginWindow(ApiClient api)
    {
        _api = api;
        InitializeComponent();
        EmailBox.Focus();
    }

    private void OnToggleMode(object sender, RoutedEventArgs e)
    {
        _mode = _mode == "login" ? "register" : "login";
        var isRegister = _mode == "register";
        Title = isRegister ? Strings.Login_WindowTitle_CreateAccount : Strings.Login_WindowTitle_SignIn;
        Lede.Text = isRegister ? Strings.Login_Lede_CreateAccount : Strings.Login_Lede_SignIn;
        SubmitButton.Content = isRegister ? Strings.Login_Btn_CreateAccount : Strings.Login_Btn_SignIn;
        ToggleRun.Text = isRegister ? Strings.Login_Toggle_ToSignIn : Strings.Login_Toggle_ToRegister;
        ClearError();
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        // Guards against re-entry while a request is in flight; Enter via IsDefault can fire even
        // as the button disables.
        if (_busy) return;
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        // Passwords shorter than 8 characters are rejected locally for both sign-in and
        // registration.
        if (email.Length == 0 || password.Length < 8)
        {
            ShowError(Strings.Login_Err_EmailPasswordRules);
            return;
        }
        SetBusy(true, _mode == "register" ? Strings.Login_Busy_Creating : Strings.Login_Busy_SigningIn);
        try
        {
            var result = _mode == "register"
                ? await _api.RegisterAsync(email, password)
                : await _api.LoginAsync(email, password);
            // Verification is checked before Ok, so a result carrying both is treated as "verify
            // first" and never sets Succeeded.
            if (result.RequiresVerification)
            {
                // Account exists but the email is not yet verified.
                // Return to sign-in with a friendly notice.
                PasswordBox.Clear();
                // Prefers the email echoed back by the server and falls back to what the user
                // typed.
                StatusText.Text = string.Format(Strings.Login_VerifyFormat, result.Email ?? email);
                // Back to sign-in mode, with the title, lede, button and toggle text switched
                // the way OnToggleMode does.
                _mode = "login";
                Title = Strings.Login_WindowTitle_SignIn;
                Lede.Text = Strings.Login_Lede_SignIn;
                SubmitButton.Content = Strings.Login_Btn_SignIn;
                ToggleRun.Text = Strings.Login_Toggle_ToRegister;
                ClearError();
                // Returning still runs the finally block, which keeps this notice because
                // SetBusy(false) leaves StatusText alone when not succeeded.
                return;
            }
            if (result.Ok)
            {
                Succeeded = true;
                Close();
            }
            else
            {
                ShowError(result.Error ?? Strings.Login_Err_SignInFailed);
            }
        }
        finally
        {
            // Exceptions from the API are not caught here; this only restores the inputs so the
            // form is usable again.
            SetBusy(false, StatusText.Text);
        }
    }

    private void SetBusy(bool busy, string status)
    {
        _busy = busy;
        SubmitButton.IsEnabled = !busy;
        EmailBox.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
        // When busy, shows the given status; when done, clears it on success and otherwise keeps
        // whatever the branches above wrote.
        StatusText.Text = busy ? status : (Succeeded ? "" : StatusText.Text);
    }

    private void ShowError(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.Visibility = Visibility.Visible;
        // An error replaces any progress or verification notice so only one message shows at a
        // time.
        StatusText.Text = "";
    }

    private void ClearError()
    {
        ErrorText.Text = "";
        ErrorText.Visibility = Visibility.Collapsed;
    }
}
