/*
 * Moves a sign-in from an old WebView2 profile folder in the data directory into the separate
 * browser. RunAsync opens that profile with WebView2, reads its cookies for the server's origin
 * and sends them to the browser as a set-cookies request. It then marks the migration as done in
 * settings whether or not anything was copied. TidyUp deletes the old folder later in the
 * background.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace HubDesktop;

/// <summary>
/// Carries the sign-in over from the old WebView2 profile to the browser.
/// </summary>
internal static class BrowserMigration
{
    static string OldProfile(HubApp app) => Path.Combine(app.Options.DataDir, "WebView2");

    /// <summary>Copy what's readable from the WebView2 profile. Best effort: on any failure the
    /// user just signs in again in the browser.</summary>
    public static async Task RunAsync(HubApp app, BrowserHost browser)
    {
        var oldProfile = OldProfile(app);
        if (Directory.Exists(oldProfile))
        {
            try
            {
                var server = app.Settings.ServerUri;
                var cookies = await ReadWebView2CookiesAsync(oldProfile, server);
                // Nothing is sent when the profile holds no cookies for the server.
                if (cookies.Count > 0)
                {
                    // Waits up to 20 seconds for the browser to connect and again for its reply;
                    // any failure is logged below.
                    await browser.RequestAsync(new()
                    {
                        ["cmd"] = "set-cookies",
                        ["url"] = server.ToString(),
                        ["cookies"] = cookies,
                    }, TimeSpan.FromSeconds(20));
                    Log.Info($"sign-in moved over from WebView2 ({cookies.Count} cookie{(cookies.Count == 1 ? "" : "s")})");
                }
            }
            catch (Exception ex)
            {
                Log.Error("moving the sign-in over from WebView2", ex);
            }
        }

        // Saved after success and failure alike, and also when there was no old profile.
        app.Settings.BrowserMigrated = true;
        app.Settings.Save();
    }

    /// <summary>The old profile's cookies for the server, in the browser's cookie format.</summary>
    static async Task<List<object?>> ReadWebView2CookiesAsync(string folder, Uri server)
    {
        // The hidden form only supplies a window handle for the WebView2 controller and is
        // disposed when this method returns.
        using var host = new System.Windows.Forms.Form { ShowInTaskbar = false };
        // The old profile folder is used as WebView2's user data folder.
        var environment = await CoreWebView2Environment.CreateAsync(null, folder);
        var controller = await environment.CreateCoreWebView2ControllerAsync(host.Handle);
        try
        {
            var result = new List<object?>();
            foreach (var cookie in await controller.CoreWebView2.CookieManager.GetCookiesAsync(server.GetLeftPart(UriPartial.Authority)))
            {
                // Session cookies get a null expiry; others get seconds since the Unix epoch in
                // UTC, one day after the epoch giving 86400. SameSite None or any unlisted value
                // maps to "no_restriction".
                result.Add(new
                {
                    name = cookie.Name,
                    value = cookie.Value,
                    domain = cookie.Domain,
                    path = cookie.Path,
                    secure = cookie.IsSecure,
                    httpOnly = cookie.IsHttpOnly,
                    expires = cookie.IsSession ? null : (double?)(cookie.Expires.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds,
                    sameSite = cookie.SameSite switch
                    {
                        CoreWebView2CookieSameSiteKind.Lax => "lax",
                        CoreWebView2CookieSameSiteKind.Strict => "strict",
                        _ => "no_restriction",
                    },
                });
            }
            return result;
        }
        finally
        {
            // The controller is closed even if reading the cookies fails.
            controller.Close();
        }
    }

    /// <summary>Removes the old profile some time after it's no longer used.</summary>
    public static void TidyUp(HubApp app)
    {
        var folder = OldProfile(app);
        if (!Directory.Exists(folder))
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            // Deletion waits 30 seconds; if it fails the folder stays and a later TidyUp call can
            // try again.
            await Task.Delay(TimeSpan.FromSeconds(30));
            try
            {
                Directory.Delete(folder, recursive: true);
                Log.Info("removed the old WebView2 profile");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Tried again on the next start.
            }
        });
    }
}
