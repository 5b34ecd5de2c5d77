// Stand-in for a remote SPARQL endpoint. No endpoint served here answers a POST of application/sparql-query,
// so this small server speaks the SPARQL 1.1 protocol on loopback and hands the SPARQL work to dotNetRDF.
using System.Net;
using System.Text;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Query;
using VDS.RDF.Query.Datasets;
using VDS.RDF.Writing;

namespace SparqlEndpoint;

/// <summary>
/// Serves one Turtle file's triples at http://127.0.0.1:PORT/sparql: a POST of application/sparql-query,
/// or a GET with ?query=, answered as application/sparql-results+json.
/// </summary>
public sealed class SparqlEndpointServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly LeviathanQueryProcessor _processor;
    private readonly Task _serving;

    /// <summary>Loads <paramref name="turtlePath"/> and starts listening on 127.0.0.1:<paramref name="port"/>.</summary>
    public SparqlEndpointServer(string turtlePath, int port)
    {
        var graph = new Graph();
        new TurtleParser().Load(graph, turtlePath);
        _processor = new LeviathanQueryProcessor(new InMemoryDataset(graph));
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _serving = Task.Run(ServeAsync);
    }

    /// <summary>Stops listening.</summary>
    public void Dispose()
    {
        _listener.Close();
        _serving.Wait();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            using HttpListenerResponse response = context.Response;
            var (status, body) = Answer(context.Request);
            response.StatusCode = status;
            response.ContentType = status == 200 ? "application/sparql-results+json" : "text/plain";
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.OutputStream.Write(bytes);
        }
    }

    private (int Status, string Body) Answer(HttpListenerRequest request)
    {
        if (request.Url?.AbsolutePath != "/sparql")
        {
            return (404, "Not found: the endpoint is /sparql.");
        }

        string? text = request.HttpMethod switch
        {
            "POST" when request.ContentType?.StartsWith("application/sparql-query", StringComparison.OrdinalIgnoreCase) == true
                => new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd(),
            "GET" => request.QueryString["query"],
            _ => null,
        };
        if (string.IsNullOrWhiteSpace(text))
        {
            return (400, "Send a POST of application/sparql-query, or a GET with ?query=.");
        }

        try
        {
            if (_processor.ProcessQuery(new SparqlQueryParser().ParseFromString(text)) is not SparqlResultSet results)
            {
                return (400, "Only SELECT and ASK are answered.");
            }

            var json = new System.IO.StringWriter();
            new SparqlJsonWriter().Save(results, json);
            return (200, json.ToString());
        }
        catch (RdfException ex)
        {
            return (400, ex.Message);
        }
    }
}
