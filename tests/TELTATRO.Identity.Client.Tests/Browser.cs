/*
 * Plays a browser for sign-in flows. Send loops one request per hop: it adds the cookies kept for
 * the URL's host and port, stores any Set-Cookie answers, and follows each 3xx Location as a GET
 * without a body. When the final page carries the self-submitting onload script, Send hands it to
 * Submit, which posts the page's first form with its hidden inputs plus the caller's fields and
 * goes back through Send. Every requested URL is appended to Visited.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Net.Http.Headers;

namespace TELTATRO.Identity.Client.Tests;

public sealed record Page(Uri URL, HttpStatusCode Status, string Html);

/// <summary>
/// A person's browser, as far as the sign-in needs one: keeps cookies per host, follows redirects,
/// posts forms, and submits the provider's self-posting form_post page.
/// </summary>
public sealed partial class Browser : IDisposable
{
    /// <summary>
    /// Automatic redirects and the handler's own cookie store are off, so Send sees every hop and
    /// manages cookies itself.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
    /// <summary>
    /// Maps a host authority (host plus port) to that host's cookies, name to value.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _cookies = [];

    public List<Uri> Visited { get; } = [];

    public string Accept { get; set; } = "text/html";

    public Task<Page> Get(string url) => Send(HttpMethod.Get, new Uri(url), null);

    /// <summary>Posts the page's first form with its hidden fields and the given ones.</summary>
    public Task<Page> Submit(Page page, Dictionary<string, string>? fields = null)
    {
        var form = FormPattern().Match(page.Html);
        Assert.True(form.Success, "no form on " + page.URL);
        // The hidden inputs are read only from the matched form's text. Fields passed by the
        // caller then overwrite values with the same name.
        var values = HiddenInputPattern().Matches(form.Value)
            .ToDictionary(m => WebUtility.HtmlDecode(m.Groups["name"].Value), m => WebUtility.HtmlDecode(m.Groups["value"].Value));
        foreach (var (name, value) in fields ?? [])
            values[name] = value;
        // The action is HTML-decoded (for example "&amp;" in its query) and resolved against the
        // page URL, so relative actions work.
        return Send(HttpMethod.Post, new Uri(page.URL, WebUtility.HtmlDecode(form.Groups["action"].Value)), new FormUrlEncodedContent(values));
    }

    private async Task<Page> Send(HttpMethod method, Uri url, HttpContent? content)
    {
        while (true)
        {
            Visited.Add(url);
            using var request = new HttpRequestMessage(method, url) { Content = content };
            request.Headers.Accept.ParseAdd(Accept);
            if (_cookies.TryGetValue(url.Authority, out var jar) && jar.Count > 0)
                request.Headers.Add("Cookie", string.Join("; ", jar.Select(c => $"{c.Key}={c.Value}")));
            using var response = await _http.SendAsync(request);
            Keep(url, response);
            var page = new Page(url, response.StatusCode, await response.Content.ReadAsStringAsync());
            // Every redirect is followed as a GET with no body, whatever the method was before.
            if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } location)
            {
                (method, url, content) = (HttpMethod.Get, new Uri(url, location), null);
                continue;
            }
            // Submit calls back into Send, so a chain of self-posting pages keeps being followed.
            return page.Html.Contains("onload=\"document.forms[0].submit()\"") ? await Submit(page) : page;
        }
    }

    private void Keep(Uri url, HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("Set-Cookie", out var headers))
            return;
        if (!_cookies.TryGetValue(url.Authority, out var jar))
            _cookies[url.Authority] = jar = [];
        foreach (var cookie in SetCookieHeaderValue.ParseList(headers.ToList()))
        {
            // An empty value or an expiry in the past removes the cookie. A cookie without Expires
            // compares as not earlier, so session cookies are kept.
            if (cookie.Value.Length == 0 || cookie.Expires < DateTimeOffset.UtcNow)
                jar.Remove(cookie.Name.Value!);
            else
                jar[cookie.Name.Value!] = cookie.Value.Value!;
        }
    }

    public void Dispose() => _http.Dispose();

    [GeneratedRegex("<form[^>]*action=\"(?<action>[^\"]*)\"[^>]*>.*?</form>", RegexOptions.Singleline)]
    private static partial Regex FormPattern();

    /// <summary>
    /// The pattern matches only inputs written with type, name and value in exactly this order and
    /// quoting.
    /// </summary>
    [GeneratedRegex("<input type=\"hidden\" name=\"(?<name>[^\"]*)\" value=\"(?<value>[^\"]*)\">")]
    private static partial Regex HiddenInputPattern();
}
