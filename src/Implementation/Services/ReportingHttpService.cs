/*
 * Shared HTTP layer of the reporting services. Every URL is prefixed with api/reporting/, and
 * bodies travel as UTF-8 JSON with the ReportingJson settings. A non-success status gives (false,
 * default) or a null stream instead of throwing.
 */
using System.Text;
using Velranex.Core.Models.General;
using Velranex.Reporting.Implementation.Helpers;

namespace Velranex.Reporting.Implementation.Services;

/// <summary>
/// Base of the services: calls the reporting server with the shared JSON settings.
/// </summary>
public abstract class ReportingHttpService(HttpClient http)
{
    protected const string Api = "api/reporting/";

    protected HttpClient Http { get; } = http;

    /// <summary>
    /// An empty success body gives (true, default), so callers must check Ok to tell a failed call
    /// from an empty answer.
    /// </summary>
    protected async Task<(bool Ok, T? Value)> Send<TBody, T>(HttpMethod method, string url, TBody body)
    {
        using HttpRequestMessage request = new(method, Api + url);
        // A null body, as sent by Get and Delete, leaves the request without content.
        if (body != null)
        {
            request.Content = JsonContent(body);
        }
        using HttpResponseMessage response = await Http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            return (false, default);
        }
        string json = await response.Content.ReadAsStringAsync();
        return (true, json.Length == 0 ? default : ReportingJson.Deserialize<T>(json));
    }

    protected Task<(bool Ok, T? Value)> Get<T>(string url) => Send<object?, T>(HttpMethod.Get, url, null);

    protected Task<(bool Ok, T? Value)> Post<TBody, T>(string url, TBody body) => Send<TBody, T>(HttpMethod.Post, url, body);

    /// <summary>
    /// Posts the body and returns the file of the answer, or a null stream on failure.
    /// </summary>
    protected async Task<(Stream? stream, string contentType, string? fileName)> PostForFile<TBody>(string url, TBody body)
    {
        // Unlike Send, the response is not disposed here, because the returned stream reads from
        // its content.
        HttpResponseMessage response = await Http.PostAsync(Api + url, JsonContent(body));
        if (!response.IsSuccessStatusCode)
        {
            return (null, string.Empty, null);
        }
        var headers = response.Content.Headers;
        // The file name prefers the encoded filename* value and strips the quotes of a plain
        // filename.
        return (await response.Content.ReadAsStreamAsync(), headers.ContentType?.MediaType ?? "application/octet-stream",
            headers.ContentDisposition?.FileNameStar ?? headers.ContentDisposition?.FileName?.Trim('"'));
    }

    private static StringContent JsonContent<TBody>(TBody body) => new(ReportingJson.Serialize(body), Encoding.UTF8, "application/json");

    protected static Task Notify(Func<BackendResult, Task>? callback, bool ok) =>
        callback?.Invoke(new BackendResult { IsSuccessful = ok }) ?? Task.CompletedTask;
}
