/*
 * Builds a standalone HTML page for when the server is down. It is coloured from AppTheme and
 * reloads the server address on its own after 8000 ms, or at once when the button is clicked.
 * location.replace swaps the page out without adding a history entry. The host name is
 * HTML-encoded into the text, and the full address is JSON-serialized into a JavaScript string
 * literal.
 */
using System.Net;
using System.Text.Json;

namespace HubDesktop;

/// <summary>The page shown while the server can't be reached. It retries on its own every few seconds
/// and can be retried by hand.</summary>
internal static class OfflinePage
{
    /// <summary>
    /// In this $$ raw string, only {{…}} are interpolation holes; single braces stay as literal CSS
    /// and JavaScript.
    /// </summary>
    public static string Html(Uri server) => $$"""
        <!DOCTYPE html>
        <html lang="en"><head><meta charset="UTF-8"><title>AC-Server Hub</title>
        <style>
          html, body { height: 100%; margin: 0; background: {{AppTheme.Colors.Bg}}; color: {{AppTheme.Colors.Text}}; font-family: "Segoe UI", system-ui, sans-serif; }
          body { display: flex; align-items: center; justify-content: center; padding: 16px; box-sizing: border-box; }
          .card { max-width: 380px; text-align: center; background: {{AppTheme.Colors.BgElev}}; border: 1px solid {{AppTheme.Colors.Border}}; border-radius: 14px; padding: 28px 24px; }
          h1 { font-size: 17px; margin: 0 0 8px; }
          p { font-size: 13px; color: {{AppTheme.Colors.TextDim}}; line-height: 1.5; margin: 0 0 18px; }
          button { border: 0; border-radius: 8px; padding: 9px 20px; font: inherit; font-weight: 600; color: {{AppTheme.Colors.OnAccent}}; background: linear-gradient(135deg, {{AppTheme.Colors.Accent}}, {{AppTheme.Colors.Accent2}}); cursor: pointer; }
        </style></head>
        <body><div class="card">
          <h1>Can't reach AC-Server Hub</h1>
          <p>Either this computer is offline or {{WebUtility.HtmlEncode(server.Host)}} is restarting. This page tries again every few seconds.</p>
          <button id="retry">Try again now</button>
        </div>
        <script>
          const retry = () => location.replace({{JsonSerializer.Serialize(server.ToString())}});
          document.getElementById('retry').addEventListener('click', retry);
          setTimeout(retry, 8000);
        </script>
        </body></html>
        """;
}
