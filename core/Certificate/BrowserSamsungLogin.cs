using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

namespace Apps2Samsung.Certificate;

/// <summary>What a Samsung sign-in hands back: the token the certificate server takes, and who signed in.</summary>
public sealed record SamsungAccount(string AccessToken, string UserId, string Email);

/// <summary>
/// The Samsung account sign-in in the browser: the sign-in page sends the browser on to a
/// callback on this machine, which carries the account's token, user id and e-mail.
/// </summary>
public sealed class BrowserSamsungLogin
{
    /// <summary>Where the sign-in sends the browser back to (Samsung accepts this one for the Tizen client).</summary>
    public const string CallbackUrl = "http://localhost:4794/signin/callback";

    private const string ClientId = "v285zxnl3h";

    private readonly bool _openBrowser;
    private readonly TimeSpan _timeout;
    private readonly Action<string> _progress;

    public BrowserSamsungLogin(bool openBrowser, TimeSpan timeout, Action<string> progress)
    {
        _openBrowser = openBrowser;
        _timeout = timeout;
        _progress = progress;
    }

    /// <summary>
    /// Opens (or prints) the sign-in address and waits for the callback. No sign-in within the
    /// timeout throws <see cref="TimeoutException"/> with a message for the user.
    /// </summary>
    public async Task<SamsungAccount> SignInAsync(string signInAddress, CancellationToken ct)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(CallbackUrl + "/");
        try
        {
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            // Samsung sends the browser back to this one port, so there is no other to take.
            throw new InvalidOperationException($"The Samsung sign-in needs port 4794 on this machine, which is not free ({ex.Message}); " +
                "close the program holding it (another sign-in in progress?) and try again.", ex);
        }
        var address = $"{signInAddress}?clientId={ClientId}&tokenType=TOKEN&redirect_uri={Uri.EscapeDataString(CallbackUrl)}";
        // The address is printed either way: a browser that does not come up leaves the user a way on.
        _progress(_openBrowser && TryOpen(address)
            ? "Opened the Samsung sign-in in the browser; if none came up, open " + address
            : "Sign in to Samsung in a browser on this machine: " + address);
        _progress($"Waiting for the Samsung sign-in (up to {_timeout.TotalSeconds:0} s)…");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(_timeout);
        try
        {
            while (true)
            {
                var context = await listener.GetContextAsync().WaitAsync(timeout.Token);
                var account = await ReadAccountAsync(context.Request);
                var page = Encoding.UTF8.GetBytes(account is null
                    ? "<p>The sign-in did not carry an account. Try again.</p>"
                    : "<p>Signed in to Samsung. You can close this tab and go back to apps2samsung-cli.</p>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.StatusCode = account is null ? 400 : 200;
                await context.Response.OutputStream.WriteAsync(page, ct);
                context.Response.Close();
                if (account is null) continue;
                _progress("Signed in to Samsung as " + account.Email + ".");
                return account;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"No Samsung sign-in within {_timeout.TotalSeconds:0} seconds, so no certificate was made. " +
                "Run the command again and finish the sign-in in the browser (--login-timeout sets how long to wait).");
        }
    }

    /// <summary>
    /// The account from the callback's query or form fields (access_token, user_id, email); Samsung's
    /// own gate posts them as a JSON text in the form field "code" (access_token, userId, inputEmailID).
    /// </summary>
    private static async Task<SamsungAccount?> ReadAccountAsync(HttpListenerRequest request)
    {
        var fields = HttpUtility.ParseQueryString(request.Url?.Query ?? string.Empty);
        if (request.HasEntityBody)
        {
            using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
            fields.Add(HttpUtility.ParseQueryString(await reader.ReadToEndAsync()));
        }
        string? token = fields["access_token"], user = fields["user_id"], email = fields["email"];
        if (token is null && fields["code"] is { } code)
        {
            try
            {
                using var json = JsonDocument.Parse(code);
                string? Text(string name) => json.RootElement.TryGetProperty(name, out var value) ? value.ToString() : null;
                (token, user, email) = (Text("access_token"), Text("userId"), Text("inputEmailID"));
            }
            catch (JsonException)
            {
                return null;
            }
        }
        return string.IsNullOrEmpty(token) || string.IsNullOrEmpty(user) ? null : new SamsungAccount(token, user, email ?? string.Empty);
    }

    /// <summary>The platform's way to open an address in the default browser; false when there is none.</summary>
    private static bool TryOpen(string address)
    {
        try
        {
            var start = OperatingSystem.IsWindows() ? new ProcessStartInfo(address) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [address]);
            using var process = Process.Start(start);
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
