/*
 * Starts a LocalHttpServer on a free port with a handler that records the request and the thread
 * it ran on, sends one POST carrying a query, a body and a header, and checks both the response as
 * sent and the request as the handler saw it.
 */
using System.Net;
using ALIVE.Core.Web;
using Xunit;

namespace ALIVE.Tests.Core;

public class LocalHttpServerTests
{
    [Fact]
    public async Task Answers_a_request_on_loopback_off_the_callers_thread()
    {
        int caller = Environment.CurrentManagedThreadId;
        // Starts as the caller's thread id; only the handler overwrites it.
        int handlerThread = caller;
        LocalRequest? seen = null;
        using var server = new LocalHttpServer(request =>
        {
            handlerThread = Environment.CurrentManagedThreadId;
            seen = request;
            var response = LocalResponse.Json(201, "{\"ok\":true}");
            response.Headers["X-Test"] = "yes";
            return response;
        }, new TestLog());
        // Port 0 asks for any free port; Port then holds the one bound, never 0.
        server.Start(0);
        Assert.NotEqual(0, server.Port);

        using var http = new HttpClient();
        // The id is percent-encoded here; the handler must see it decoded as alive:quest/a.
        var message = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{server.Port}/api/check?id=alive%3Aquest%2Fa")
        {
            Content = new StringContent("{\"x\":1}")
        };
        message.Headers.Add("X-Alive-Key", "k1");
        var answer = await http.SendAsync(message);

        Assert.Equal(HttpStatusCode.Created, answer.StatusCode);
        Assert.Equal("application/json", answer.Content.Headers.ContentType!.MediaType);
        Assert.Equal("yes", answer.Headers.GetValues("X-Test").Single());
        Assert.Equal("{\"ok\":true}", await answer.Content.ReadAsStringAsync());
        Assert.NotEqual(caller, handlerThread);
        Assert.Equal("POST", seen!.Method);
        Assert.Equal("/api/check", seen.Path);
        Assert.Equal("alive:quest/a", seen.Query["id"]);
        Assert.Equal("{\"x\":1}", seen.Body);
        Assert.Equal("k1", seen.Header("X-Alive-Key"));
    }
}
