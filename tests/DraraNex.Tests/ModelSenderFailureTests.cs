using System.Net.Http;
using Autodesk.Revit.DB;
using DraraNex.ExampleHost;
using DraraNex.ModelExport.Core.Sending;
using DraraNex.Stubs;
using Xunit;

namespace DraraNex.Tests;

/// <summary>How a send that the server does not carry through ends: each step's failure reaches the pane.</summary>
public class ModelSenderFailureTests
{
    /// <summary>Answers each request from the list in turn and records what was asked.</summary>
    private sealed class Answers(params HttpReply[] replies) : IUploadHttp
    {
        private int _next;
        public List<string> Asked { get; } = new();
        public Task<HttpReply> SendAsync(HttpRequestMessage request, TimeSpan timeout)
        {
            Asked.Add(request.Method + " " + request.RequestUri);
            request.Dispose();
            return Task.FromResult(replies[_next++]);
        }
    }

    private static async Task<(HostPane Pane, Answers Http)> Send(params HttpReply[] replies)
    {
        var pane = new HostPane();
        var http = new Answers(replies);
        using var signIn = new SignInServer(TimeSpan.FromHours(1), ("ann@example.com", "ann-pass"));
        var sender = new ModelSender(http, await ModelSendJobTests.SignedIn(signIn), pane, new HostDialog(), TimeProvider.System, new HostLog());
        await sender.Start(new ModelSendRequest
        {
            ApiBaseUrl = "http://localhost:1",
            ActiveViewIs3D = true,
            Export = ExampleHost.Send.Request((View3D)StandInModel.Open().ActiveView).Export,
        });
        return (pane, http);
    }

    [Fact]
    public async Task A_begin_without_an_upload_address_or_a_refused_put_or_confirm_ends_in_an_error()
    {
        var begun = new HttpReply(200, "{\"model_id\":\"m1\",\"upload_url\":\"http://localhost:1/put\"}");

        var (noAddress, askedOnce) = await Send(new HttpReply(200, "{\"model_id\":\"m1\"}"));
        var (putRefused, _) = await Send(begun, new HttpReply(403, "expired"));
        var (confirmRefused, askedThrice) = await Send(begun, new HttpReply(200, ""), new HttpReply(409, "incomplete"));
        var (noAnswer, _) = await Send(HttpReply.NoAnswer("connection refused"));

        Assert.Single(askedOnce.Asked);
        Assert.Equal(3, askedThrice.Asked.Count);
        foreach (var pane in new[] { noAddress, putRefused, confirmRefused, noAnswer })
        {
            Assert.Equal("extractionError", pane.Posts[^1].Action);
        }
    }
}
