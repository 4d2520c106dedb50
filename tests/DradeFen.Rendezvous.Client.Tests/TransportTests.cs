/*
 * Tests the HTTP transport's retries, error envelope and response size bound through
 * RendezvousSessionBrowserClient. ScriptedHandler replaces the network with a queue of canned
 * responses and counts requests, so each test can check how many attempts were made. A request
 * beyond the scripted answers throws from Dequeue, so the script also caps the attempt count.
 * NoDelay makes every retry wait finish at once, so the tests do not sleep.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DradeFen.Rendezvous.Client;
using DradeFen.Rendezvous.Contracts;
using Xunit;

namespace DradeFen.Rendezvous.Client.Tests;

/// <summary>RendezvousHttpTransport's retries, error envelope and response bound, which every HTTP job goes through.</summary>
public class TransportTests
{
    private sealed class ScriptedHandler(params Func<HttpResponseMessage>[] answers) : HttpMessageHandler
    {
        /// <summary>
        /// Each answer is a factory, so every request gets its own new HttpResponseMessage.
        /// </summary>
        private readonly Queue<Func<HttpResponseMessage>> _answers = new(answers);
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            return Task.FromResult(_answers.Dequeue()());
        }
    }

    private sealed class NoDelay : IRendezvousDelay
    {
        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private static RendezvousSessionBrowserClient Browser(ScriptedHandler handler) =>
        new(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:9/") }, delay: new NoDelay());

    [Fact]
    public async Task A_transient_failure_is_retried_then_succeeds()
    {
        var handler = new ScriptedHandler(
            () => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable),
            () => Json(HttpStatusCode.OK, "{\"items\":[],\"nextCursor\":null}"));
        var result = await Browser(handler).BrowseAsync(StandInHarness.Filter());
        Assert.True(result.IsSuccess);
        Assert.Equal(2, handler.Requests);
    }

    [Fact]
    public async Task An_error_envelope_reaches_the_result_without_retry()
    {
        var handler = new ScriptedHandler(() =>
        {
            var response = Json(HttpStatusCode.Conflict, "{\"code\":\"SessionFull\",\"message\":\"full\"}");
            // The 1.2-second delta reaches the result as 2, so a fractional delay is rounded up to
            // whole seconds. The Conflict envelope is returned after a single request, with no
            // retry.
            response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(1.2));
            return response;
        });
        var result = await Browser(handler).BrowseAsync(StandInHarness.Filter());
        Assert.Equal((RendezvousErrorCode.SessionFull, "full", 2), (result.Error, result.Message, result.RetryAfterSeconds!.Value));
        Assert.Equal(1, handler.Requests);
    }

    [Fact]
    public async Task Retries_stop_at_the_configured_count_and_an_oversized_body_is_invalid()
    {
        var unavailable = new ScriptedHandler(
            () => new HttpResponseMessage(HttpStatusCode.BadGateway),
            () => new HttpResponseMessage(HttpStatusCode.BadGateway),
            () => new HttpResponseMessage(HttpStatusCode.BadGateway));
        Assert.Equal(RendezvousErrorCode.ServiceUnavailable, (await Browser(unavailable).BrowseAsync(StandInHarness.Filter())).Error);
        Assert.Equal(3, unavailable.Requests);

        // The cursor alone is 262144 characters, so the body is larger than that. Even with status
        // 200, the client must report InvalidResponse rather than return a page.
        var oversized = new ScriptedHandler(() => Json(HttpStatusCode.OK, "{\"items\":[],\"nextCursor\":\"" + new string('a', 262144) + "\"}"));
        Assert.Equal(RendezvousErrorCode.InvalidResponse, (await Browser(oversized).BrowseAsync(StandInHarness.Filter())).Error);
    }
}
