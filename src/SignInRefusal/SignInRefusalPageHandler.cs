/*
 * Renders the refusal page for the GET endpoint at options.Path. The kind query value selects the
 * message set, and configured texts are merged with the defaults. Antiforgery tokens are issued
 * for the sign-out form, and the resulting PageContent is written as uncached HTML. An audience
 * refusal is replaced by a redirect to the app root once the user passes AudienceRule.
 */
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.Identity.Client.SignInRefusal;

internal static class SignInRefusalPageHandler
{
    public static async Task HandleAsync(HttpContext context)
    {
        SignInRefusalOptions options = context.RequestServices.GetRequiredService<SignInRefusalOptions>();
        SignInRefusalKind kind = SignInRefusalLocations.ParseKind(context.Request.Query["kind"].ToString());

        // A user who now passes the audience rule, for example after gaining the role, is sent to
        // the app root instead of seeing a stale refusal.
        if (kind == SignInRefusalKind.Audience && AudienceRule.Admits(context.User, options))
        {
            context.Response.Redirect(SignInRefusalLocations.Local(context.Request, "/"));
            return;
        }

        IAntiforgery antiforgery = context.RequestServices.GetRequiredService<IAntiforgery>();
        // GetAndStoreTokens also sets the antiforgery cookie on the response, so it must run
        // before the body is written.
        AntiforgeryTokenSet tokens = antiforgery.GetAndStoreTokens(context);
        PageContent content = ContentFor(context, options, kind, tokens);

        context.Response.StatusCode = StatusCodes.Status200OK;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Headers.CacheControl = "no-store";

        await context.Response.WriteAsync(SignInRefusalPageWriter.Write(content));
    }

    private static PageContent ContentFor(HttpContext context, SignInRefusalOptions options,
        SignInRefusalKind kind, AntiforgeryTokenSet tokens)
    {
        // Starts from the FailedSignIn texts, which therefore also serve the Failed kind and
        // anything ParseKind did not recognise.
        var (heading, body, nextStep) = Resolve(options.FailedSignIn, SignInRefusalDefaults.FailedSignIn);
        SignInRefusalAudienceLink? portal = null;
        string? audienceName = null;

        if (kind == SignInRefusalKind.Removed)
        {
            (heading, body, nextStep) = Resolve(options.RemovedPerson, SignInRefusalDefaults.RemovedPerson);
        }
        else if (kind == SignInRefusalKind.Unavailable)
        {
            (heading, body, nextStep) = Resolve(options.Unavailable, SignInRefusalDefaults.Unavailable);
        }
        else if (kind == SignInRefusalKind.Audience)
        {
            var wrongAudience = Resolve(options.WrongAudience, SignInRefusalDefaults.WrongAudience);

            // Takes the first entry in list order with a non-blank role that the user holds; for
            // example, a user in role staff matches an entry for staff and gets that portal and
            // its AudienceName.
            portal = options.OtherAudiences
                .FirstOrDefault(link => !string.IsNullOrWhiteSpace(link.Role) && context.User.IsInRole(link.Role));

            if (portal is null)
            {
                // With no matching portal, the page keeps the wrong-audience heading but uses the
                // removed-person body and next step, since there is no other site to point to.
                var removed = Resolve(options.RemovedPerson, SignInRefusalDefaults.RemovedPerson);
                (heading, body, nextStep) = (wrongAudience.Heading, removed.Body, removed.NextStep);
            }
            else
            {
                (heading, body, nextStep) = wrongAudience;
                audienceName = portal.AudienceName;
            }
        }

        return new PageContent
        {
            Options = options,
            Heading = heading,
            Body = body,
            NextStep = nextStep,
            AudienceName = audienceName,
            Portal = portal,
            RetryAddress = kind == SignInRefusalKind.Unavailable
                ? SignInRefusalLocations.Local(context.Request, "/")
                : null,
            SignOutAction = SignInRefusalLocations.Local(context.Request, options.SignOutPath),
            AntiforgeryFieldName = tokens.FormFieldName,
            AntiforgeryToken = tokens.RequestToken ?? string.Empty
        };
    }

    /// <summary>
    /// Merges field by field: a supplied Heading of Oops with a whitespace Body yields the heading
    /// Oops and the fallback body.
    /// </summary>
    private static (string Heading, string Body, string NextStep) Resolve(SignInRefusalMessage supplied,
        SignInRefusalMessage fallback)
    {
        return (
            FirstText(supplied.Heading, fallback.Heading),
            FirstText(supplied.Body, fallback.Body),
            FirstText(supplied.NextStep, fallback.NextStep)
        );
    }

    private static string FirstText(string? supplied, string? fallback)
    {
        return string.IsNullOrWhiteSpace(supplied) ? fallback ?? string.Empty : supplied;
    }
}
