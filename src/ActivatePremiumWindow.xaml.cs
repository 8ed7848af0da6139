/*
 * A modal dialog that activates premium for the username taken from the owning MainWindow. It can
 * post a lifetime key or an email to the activation endpoint. It can also read the local Discord
 * user through DiscordRpcHelper and post that user's id to the Discord endpoint. Both paths
 * disable their button while working and report the outcome in StatusText. On a JSON reply with
 * "ok": true they set Activated, ask the owner to recheck premium status, pause briefly and close.
 * Request bodies are built by hand with EscapeJson and sent through one shared HttpClient.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using WWMTool.Services;

namespace WWMTool;

public partial class ActivatePremiumWindow : Window
{
    private const string ActivateUrl = "https://premium-server.example/premium/activate";
    private const string ActivateDiscordUrl = "https://premium-server.example/premium/activate-discord";
    /// <summary>
    /// One client is shared by every dialog instance and click, and the 15-second timeout bounds
    /// each POST.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Becomes true only after the server answers ok, so code holding the dialog can tell an
    /// activation from a cancel once it has closed.
    /// </summary>
    public bool Activated { get; private set; }

    public ActivatePremiumWindow()
    {
        InitializeComponent();
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        var key   = KeyTextBox.Text.Trim();
        var email = EmailTextBox.Text.Trim();
        // Only one of the two fields is required, and whitespace-only input counts as empty
        // because of the Trim above.
        if (string.IsNullOrWhiteSpace(key) && string.IsNullOrWhiteSpace(email))
        {
            StatusText.Text = "Enter a lifetime key or email.";
            StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
            return;
        }

        var username = "";
        // Without a MainWindow owner the username stays empty and the check below rejects the
        // attempt.
        if (Owner is MainWindow main)
            username = main.GetCurrentUsername();
        if (string.IsNullOrWhiteSpace(username))
        {
            StatusText.Text = "Set your Username in Settings first.";
            StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
            return;
        }

        ActivateButton.IsEnabled = false;
        ActivateButton.Content = "Activating...";
        StatusText.Text = "";

        try
        {
            string body;
            // A non-empty key takes priority, so if both fields are filled the email is not sent.
            if (!string.IsNullOrWhiteSpace(key))
                body = $"{{\"username\":\"{EscapeJson(username)}\",\"code\":\"{EscapeJson(key)}\"}}";
            else
                body = $"{{\"username\":\"{EscapeJson(username)}\",\"email\":\"{EscapeJson(email)}\"}}";

            var content = new StringContent(body, Encoding.UTF8, new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"));
            var resp = await Http.PostAsync(ActivateUrl, content);
            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // GetBoolean throws if "ok" is not a JSON boolean, and Parse throws on a reply that is
            // not JSON; both end in the general catch below and show the network message.
            if (root.TryGetProperty("ok", out var okProp) && okProp.GetBoolean())
            {
                Activated = true;
                StatusText.Text = "Premium activated! ✓";
                StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5FD4A0"));

                if (Owner is MainWindow main2)
                    await main2.CheckPremiumStatusAsync();

                // Keeps the success message on screen for 0.8 seconds before the window closes.
                await Task.Delay(800);
                Close();
            }
            else
            {
                // Falls back to the generic text when "error" is missing or is JSON null.
                var err = root.TryGetProperty("error", out var errProp) ? errProp.GetString() ?? "Activation failed." : "Activation failed.";
                StatusText.Text = err;
                StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
            }
        }
        catch
        {
            StatusText.Text = "Network error. Check internet and try again.";
            StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
        }
        finally
        {
            // Runs on every path, including after Close on success, so the button is always
            // restored.
            ActivateButton.IsEnabled = true;
            ActivateButton.Content = "Activate";
        }
    }

    private async void DiscordButton_Click(object sender, RoutedEventArgs e)
    {
        var username = "";
        if (Owner is MainWindow main)
            username = main.GetCurrentUsername();
        if (string.IsNullOrWhiteSpace(username))
        {
            StatusText.Text = "Set your Username in Settings first.";
            StatusText.Foreground = Brush("#F87171");
            return;
        }

        DiscordButton.IsEnabled = false;
        DiscordButton.Content = "🎮  Connecting to Discord...";
        StatusText.Text = "";

        try
        {
            // Limits only the Discord lookup to 6 seconds; the token is not passed to the POST,
            // which relies on the client's own timeout.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6));
            var discordUser = await DiscordRpcHelper.GetLocalUserAsync(cts.Token);

            // A null result means no local Discord user could be read.
            if (discordUser == null)
            {
                StatusText.Text = "Discord not detected. Make sure the Discord app is running.";
                StatusText.Foreground = Brush("#F87171");
                return;
            }

            DiscordButton.Content = $"🎮  Checking {discordUser.Value.DisplayName}...";

            var body = $"{{\"username\":\"{EscapeJson(username)}\",\"discord_id\":\"{EscapeJson(discordUser.Value.DiscordId)}\"}}";
            var content = new StringContent(body, Encoding.UTF8, new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"));
            var resp = await Http.PostAsync(ActivateDiscordUrl, content);
            var json = await resp.Content.ReadAsStringAsync();

            using var doc  = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.TryGetProperty("ok", out var okProp) && okProp.GetBoolean())
            {
                Activated = true;
                StatusText.Text = $"Premium verified via Discord ({discordUser.Value.DisplayName}) ✓";
                StatusText.Foreground = Brush("#5FD4A0");

                if (Owner is MainWindow m)
                    await m.CheckPremiumStatusAsync();

                await Task.Delay(800);
                Close();
            }
            else
            {
                var err = root.TryGetProperty("error", out var ep) ? ep.GetString() ?? "Verification failed." : "Verification failed.";
                StatusText.Text = err;
                StatusText.Foreground = Brush("#F87171");
            }
        }
        catch (OperationCanceledException ex) when (ex.InnerException is not TimeoutException)
        {
            StatusText.Text = "Discord connection timed out. Is Discord running?";
            StatusText.Foreground = Brush("#F87171");
        }
        catch
        {
            StatusText.Text = "Network error. Check internet and try again.";
            StatusText.Foreground = Brush("#F87171");
        }
        finally
        {
            DiscordButton.IsEnabled = true;
            DiscordButton.Content = "🎮  Verify via Discord";
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

    private static SolidColorBrush Brush(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Backslashes are escaped first so the backslashes added before quotes are not doubled.
    /// </summary>
    internal static string EscapeJson(string s) =>
        s.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
