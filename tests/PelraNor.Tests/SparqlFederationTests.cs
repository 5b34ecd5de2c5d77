/*
 * Runs a SPARQL query that joins a local knows triple with a SERVICE call to a loopback endpoint.
 * It checks the joined row from a live endpoint, and the error or the unbound row when the service
 * is unreachable or no client is configured.
 */
using System.Net;
using System.Net.Sockets;
using PelraNor.Rdf;
using SparqlEndpoint;
using static PelraNor.Tests.TestData;

namespace PelraNor.Tests;

public sealed class SparqlFederationTests
{
    /// <summary>
    /// silent is either empty or "SILENT " with its trailing space; the doubled braces are literal
    /// braces in the interpolated string.
    /// </summary>
    private static string Query(string silent, int port) =>
        $"SELECT ?e WHERE {{ <http://ex/alice> <http://ex/knows> ?p . SERVICE {silent}<http://127.0.0.1:{port}/sparql> {{ ?p <http://ex/email> ?e }} }}";

    private static int FreeLoopbackPort()
    {
        // Port 0 lets the operating system pick a free loopback port; stopping the listener
        // releases it for the endpoint, or leaves it unused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static PelraNorLiveDatabase CreateFederated(ISparqlServiceClient? client)
    {
        var db = PelraNorLiveDatabase.CreateInMemory(new PelraNorLiveOptions { SparqlServiceClient = client });
        Assert.True(db.TryAddQuad(new RdfQuad(Iri("alice"), Iri("knows"), Iri("bob"))).IsSuccess());
        return db;
    }

    [Fact]
    public void ExecuteSparql_JoinsRowsFromARemoteService()
    {
        string turtle = Path.GetTempFileName();
        File.WriteAllText(turtle, "<http://ex/bob> <http://ex/email> \"bob@example.org\" .\n");
        int port = FreeLoopbackPort();
        using var endpoint = new SparqlEndpointServer(turtle, port);
        using var client = new HttpSparqlServiceClient();
        using var db = CreateFederated(client);

        var result = Value(db.TryExecuteSparql(Query("", port)));

        // Alice knows Bob locally and the remote file gives Bob's email, so the join yields one
        // row.
        Assert.Equal("bob@example.org", Assert.IsType<RdfLiteral>(Assert.Single(result.Rows)[0]).Lexical);
        File.Delete(turtle);
    }

    [Fact]
    public void ExecuteSparql_ReportsAnUnreachableOrUnconfiguredServiceUnlessSilent()
    {
        // Nothing listens on this port, so the service call fails; the five-second timeout bounds
        // how long it waits.
        int port = FreeLoopbackPort();
        using var client = new HttpSparqlServiceClient(TimeSpan.FromSeconds(5));
        using var db = CreateFederated(client);
        using var unconfigured = CreateFederated(null);

        Assert.Equal("MGR_SPARQL_FED", Error(db.TryExecuteSparql(Query("", port))).Code);
        // SILENT turns the failed service into one row with ?e unbound, and does so even when no
        // client is configured.
        Assert.Null(Assert.Single(Value(db.TryExecuteSparql(Query("SILENT ", port))).Rows)[0]);
        Assert.Null(Assert.Single(Value(unconfigured.TryExecuteSparql(Query("SILENT ", port))).Rows)[0]);
        Assert.Contains("is not configured", Error(unconfigured.TryExecuteSparql(Query("", port))).Message);
    }
}
