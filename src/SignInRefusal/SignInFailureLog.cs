/*
 * Writes one error-log line for an OpenID Connect failure at a named stage, with the request path,
 * scheme, host, X-Forwarded-Proto header and IsHttps beside the failure's message and type. Any
 * exception while logging is swallowed.
 */
using TELTATRO.Common.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.Identity.Client.SignInRefusal;

internal static class SignInFailureLog
{
    public static void Write(HttpContext context, string stage, Exception failure)
    {
        try
        {
            IErrorLogger? logger = context.RequestServices.GetService<IErrorLogger>();

            // With no IErrorLogger registered the failure is dropped silently; a null failure
            // prints empty message and type fields.
            if (logger is null)
            {
                return;
            }

            HttpRequest request = context.Request;

            logger.AddToErrorLog(
                $"OIDC {stage}: path='{request.Path}'. " +
                $"Scheme='{request.Scheme}'. Host='{request.Host}'. " +
                $"X-Forwarded-Proto='{request.Headers["X-Forwarded-Proto"]}'. " +
                $"IsHttps={request.IsHttps}. " +
                $"Failure message='{failure?.Message}'. " +
                $"Exception type={failure?.GetType().FullName}.",
                LogMetaData.None);
        }
        catch
        {
            // Logging must never turn one failure into another.
        }
    }
}
