using System.Net;
using System.Text;

namespace TELTATRO.Identity.Client.SignInRefusal;

/// <summary>
/// Renders the branded refusal page to a finished document. The page is composed of pre-encoded
/// fragments and written as one string, so the document is the whole of a deterministic step - no
/// Razor rendering step, no manual compilation output, and no behaviour that only exists after
/// regeneration. Every value taken from configuration or from the request is HTML-encoded
/// as it is composed in.
/// </summary>
internal static class SignInRefusalPageWriter
{
    /// <summary>
    /// A padlock - the refusal reads as the application shutting the door on one person, not as the
    /// system breaking, so the icon is a lock rather than a warning triangle. Sized with a viewBox so
    /// it scales with font-size (em), matching the <c>fs-2</c> heading it sits on.
    /// </summary>
    private const string LockIcon =
        """<svg xmlns="http://www.w3.org/2000/svg" width="48" height="48" viewBox="0 0 16 16" fill="currentColor" class="text-primary mb-3" aria-hidden="true"><path d="M8 1a2 2 0 0 1 2 2v4H6V3a2 2 0 0 1 2-2m3 6V3a3 3 0 0 0-6 0v4a2 2 0 0 0-2 2v5a2 2 0 0 0 2 2h6a2 2 0 0 0 2-2V9a2 2 0 0 0-2-2"/></svg>""";

    /// <summary>Writes the complete refusal document.</summary>
    public static string Write(PageContent content)
    {
        // Options are read once; the title, the logo's alt text and the Portal button all draw on
        // this same instance.
        SignInRefusalOptions options = content.Options;
        string heading = Encode(content.Heading);
        string applicationName = options.ApplicationName;
        // The heading is already encoded, so only the application name is encoded here. With a
        // blank application name the title is the heading alone, with no trailing dash.
        string title = string.IsNullOrWhiteSpace(applicationName) ? heading : $"{heading} – {Encode(applicationName)}";

        StringBuilder html = new StringBuilder();
        html.Append(
            """
            <!DOCTYPE html>
            <html lang="en">
            <head>
            <meta charset="utf-8">

            """);
        html.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        // The title is inserted as is because both of its parts were encoded when it was composed.
        html.Append($"<title>{title}</title>\n");
        // Stylesheets are linked in configured order, so later ones override earlier ones. An
        // empty list gives a page with no styling at all.
        foreach (string stylesheet in options.StylesheetURLs)
        {
            html.Append($"<link rel=\"stylesheet\" href=\"{Encode(stylesheet)}\">\n");
        }
        html.Append(
            """
            </head>
            <body>
            <main class="container mx-auto px-3 py-5 text-center">

            """);

        // The colours, the type and the Bootstrap button classes all come from the configured
        // stylesheets. With a Portal to go to, the Portal link is the filled button and the sign-out
        // button steps down to an outline.
        if (!string.IsNullOrWhiteSpace(options.LogoURL))
        {
            // The logo is emitted only for a non-blank URL. Its alt text reuses the application
            // name, which may be empty.
            html.Append($"<div class=\"mb-4\"><img src=\"{Encode(options.LogoURL)}\" alt=\"{Encode(applicationName)}\" height=\"40\"></div>\n");
        }

        // A padlock, anchoring the refusal in the body so the page prompts attention even in the
        // viewport test — not just the heading.
        html.Append(LockIcon);
        html.Append('\n');
        html.Append($"<h1>{heading}</h1>\n");

        // The refusal copy keeps its structure and styling but names the person being turned away
        // ({AudienceName}); reading from an app without an audience naming its audience is a client
        // misconfiguration, so the sentence is left untouched then rather than half-substituted.
        html.Append($"<p class=\"text-muted\">{Encode(content.Body, content.AudienceName)}</p>\n");
        html.Append($"<p>{Encode(content.NextStep)}</p>\n");
        html.Append("<div class=\"d-grid gap-2 d-sm-flex justify-content-sm-center\">\n");
        // The sign-out button is filled by default. It drops to an outline only when a Portal
        // button takes the filled style.
        string actionStyle = "btn btn-primary";
        if (content.Portal is not null)
        {
            html.Append($"<a class=\"btn btn-primary\" href=\"{Encode(content.Portal.PortalURL)}\">{SignInRefusalDefaults.PortalLinkPrefix}{Encode(content.Portal.PortalName)}</a>\n");
            actionStyle = "btn btn-outline-primary";
        }
        // A retry address replaces the sign-out form entirely, so the page offers either "Try
        // again" or "Sign out", never both.
        if (content.RetryAddress is not null)
        {
            html.Append($"<a class=\"btn btn-primary\" href=\"{Encode(content.RetryAddress)}\">{SignInRefusalDefaults.TryAgainLabel}</a>\n");
        }
        else
        {
            // Full-width outside the sm breakpoint - a back-link at ~14px was too small to tap and not
            // visually a button; d-grid sizes it as one, toned down behind a
            // Portal option.
            html.Append($"<form method=\"post\" action=\"{Encode(content.SignOutAction)}\" class=\"d-grid\">");
            // The sign-out handler validates this antiforgery token before it signs anyone out.
            // Without the field, the post is sent back to the refusal page.
            html.Append($"<input type=\"hidden\" name=\"{Encode(content.AntiforgeryFieldName)}\" value=\"{Encode(content.AntiforgeryToken)}\">");
            html.Append($"<button type=\"submit\" class=\"{actionStyle}\">{SignInRefusalDefaults.SignOutLabel}</button></form>\n");
        }
        html.Append(
            """
            </div>
            </main>
            </body>
            </html>
            """);
        html.Append('\n');
        return html.ToString();
    }

    private static string Encode(string? value)
    {
        // Null renders as empty text or an empty attribute rather than throwing.
        return WebUtility.HtmlEncode(value ?? string.Empty);
    }

    /// <summary>
    /// Encodes the value, then substitutes the encoded audience name into any
    /// <c>{AudienceName}</c> placeholder, so the name is escaped exactly like the rest of the
    /// rendered markup; substituting first and encoding after would encode away the substitution.
    /// </summary>
    private static string Encode(string? value, string? audienceName)
    {
        // HTML encoding leaves braces alone, so the "{AudienceName}" placeholder survives encoding
        // and can still be matched here.
        string encoded = Encode(value);
        // With no audience name, the placeholder stays literally in the sentence.
        return audienceName is null
            ? encoded
            : encoded.Replace(SignInRefusalDefaults.AudienceNamePlaceholder, Encode(audienceName), StringComparison.Ordinal);
    }
}
