using System.Net.Http;

namespace DraraNex.ModelExport.Core.Sending;

/// <summary>
/// The real HTTP client behind the uploads.
/// </summary>
/// <remarks>
/// Its own pool and its own infinite transport timeout, so one timeout per request (begin's
/// ceiling, later the PUT's size-derived one) is what limits each step.
/// </remarks>
public sealed class HttpClientUploadHttp : IUploadHttp, IDisposable
{
  /// <summary>
  /// With an infinite client timeout, the per-request CancellationTokenSource is the only deadline.
  /// </summary>
  private readonly HttpClient _client = new() { Timeout = Timeout.InfiniteTimeSpan };

  public async Task<HttpReply> SendAsync(HttpRequestMessage request, TimeSpan timeout)
  {
    // The request is disposed here, so callers hand over a new message for every send and must not
    // reuse it.
    using (request)
    {
      // The deadline covers both the send and reading the body.
      using var deadline = new CancellationTokenSource(timeout);
      try
      {
        using var response = await _client.SendAsync(request, deadline.Token).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(deadline.Token).ConfigureAwait(false);
        return new HttpReply((int)response.StatusCode, body);
      }
      catch (OperationCanceledException) when (deadline.IsCancellationRequested)
      {
        return HttpReply.NoAnswer($"no answer within {timeout.TotalSeconds:0} s");
      }
      catch (HttpRequestException exception)
      {
        // The inner exception usually carries the socket or TLS cause, so both messages are kept.
        var cause = exception.InnerException;
        return HttpReply.NoAnswer(cause is null
          ? exception.Message
          : $"{exception.Message} ({cause.Message})");
      }
    }
  }

  public void Dispose() => _client.Dispose();
}
