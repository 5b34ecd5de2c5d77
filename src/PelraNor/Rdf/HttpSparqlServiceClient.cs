/*
 * Sends the inner SELECT of a SPARQL SERVICE clause to a remote endpoint over HTTP and turns the
 * JSON reply into binding rows through SparqlResultsJsonParser. The client either creates its own
 * HttpClient, with a timeout that defaults to 30 seconds, or wraps one the caller supplies.
 * _ownsClient records which case applies, so Dispose releases only a client this class created.
 * TryEvaluateSelect checks the endpoint, POSTs the query synchronously, and turns non-success
 * statuses and the three caught exception types into SparqlFed errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor;

namespace PelraNor.Rdf;

/// <summary>
/// HTTP <see cref="ISparqlServiceClient"/> that POSTs the inner <c>SELECT</c> to a remote
/// SPARQL endpoint and reads W3C SPARQL Results JSON.
/// </summary>
public sealed class HttpSparqlServiceClient : ISparqlServiceClient, IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _ownsClient;
    /// <summary>
    /// Set once by Dispose; TryEvaluateSelect checks it first and throws ObjectDisposedException
    /// after disposal.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Creates an embedded client with the supplied timeout (default 30s).
    /// </summary>
    public HttpSparqlServiceClient(TimeSpan? timeout = null)
    {
        _http = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(30) };
        _ownsClient = true;
    }

    /// <summary>
    /// Wraps a caller-owned <see cref="HttpClient"/>. <see cref="Dispose"/> does NOT
    /// dispose the wrapped client.
    /// </summary>
    public HttpSparqlServiceClient(HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        _http = httpClient;
        _ownsClient = false;
    }

    /// <inheritdoc />
    public Result<IReadOnlyList<IReadOnlyDictionary<string, RdfTerm>>> TryEvaluateSelect(
        string endpointIri,
        string selectQuery)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIri);
        ArgumentException.ThrowIfNullOrWhiteSpace(selectQuery);

        // Only absolute http or https URIs pass this check. A relative IRI such as 'sparql', or a
        // scheme such as 'ftp', returns an error before any request is made.
        if (!Uri.TryCreate(endpointIri, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return Result.Error<IReadOnlyList<IReadOnlyDictionary<string, RdfTerm>>>(
                GraphErrors.SparqlFed(
                    $"SPARQL SERVICE endpoint must be an absolute http(s) IRI: '{endpointIri}'."));
        }

        try
        {
            // The query travels in the body as application/sparql-query.
            using var request = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new StringContent(selectQuery, Encoding.UTF8, "application/sparql-query"),
            };
            // Accept is cleared first, so SPARQL Results JSON is the only format requested, and it
            // is the only format the parser reads.
            request.Headers.Accept.Clear();
            request.Headers.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/sparql-results+json"));

            // Send blocks the calling thread, and the wrapped HttpClient's own Timeout limits how
            // long it waits.
            using var response = _http.Send(request);
            using var stream = response.Content.ReadAsStream();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // The whole body is read before the status check. On a non-success status the body is
            // discarded and only the numeric code is reported, for example 'returned HTTP 500'.
            var json = reader.ReadToEnd();

            if (!response.IsSuccessStatusCode)
            {
                return Result.Error<IReadOnlyList<IReadOnlyDictionary<string, RdfTerm>>>(
                    GraphErrors.SparqlFed(
                        $"SPARQL SERVICE '{endpointIri}' returned HTTP {(int)response.StatusCode}."));
            }

            // Parser errors are returned as they are, so JSON problems surface as the parser's own
            // SparqlFed messages.
            return SparqlResultsJsonParser.TryParseSelect(json);
        }
        catch (HttpRequestException ex)
        {
            return Result.Error<IReadOnlyList<IReadOnlyDictionary<string, RdfTerm>>>(
                GraphErrors.SparqlFed($"SPARQL SERVICE '{endpointIri}' request failed: {ex.Message}"));
        }
        catch (TaskCanceledException ex)
        {
            // HttpClient reports an expired timeout as TaskCanceledException, so this arm covers
            // timeouts as well as cancellations.
            return Result.Error<IReadOnlyList<IReadOnlyDictionary<string, RdfTerm>>>(
                GraphErrors.SparqlFed($"SPARQL SERVICE '{endpointIri}' request failed: {ex.Message}"));
        }
        catch (InvalidOperationException ex)
        {
            return Result.Error<IReadOnlyList<IReadOnlyDictionary<string, RdfTerm>>>(
                GraphErrors.SparqlFed($"SPARQL SERVICE '{endpointIri}' request failed: {ex.Message}"));
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated calls return early.
        if (_disposed) return;
        _disposed = true;
        if (_ownsClient) _http.Dispose();
    }
}
