// Stand-in for a remote SPARQL endpoint: serves a Turtle file on http://127.0.0.1:PORT/sparql.
// Usage: dotnet run --project stubs/SparqlEndpoint -- <data.ttl> <port>
using SparqlEndpoint;

if (args.Length != 2 || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("usage: SparqlEndpoint <data.ttl> <port>");
    return 2;
}

using var server = new SparqlEndpointServer(args[0], port);
Console.WriteLine($"Serving {args[0]} at http://127.0.0.1:{port}/sparql (Ctrl+C stops).");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
return 0;
