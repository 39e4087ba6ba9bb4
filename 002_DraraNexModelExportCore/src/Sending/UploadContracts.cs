using System.Net.Http;
using System.Text.Json.Nodes;

namespace DraraNex.ModelExport.Core.Sending;

/// <summary>The HTTP transport the upload goes through; it disposes the request it is given.</summary>
public interface IUploadHttp
{
  Task<HttpReply> SendAsync(HttpRequestMessage request, TimeSpan timeout);
}

/// <summary>
/// What came back from one request. Status 0 means no answer arrived; Body then says why.
/// </summary>
public sealed record HttpReply(int Status, string Body)
{
  public bool Succeeded => Status is >= 200 and < 300;

  public static HttpReply NoAnswer(string why) => new(0, why);
}

/// <summary>The three requests of an upload, named in the log and in the error text.</summary>
public enum UploadStep { Begin, Put, Confirm }

/// <summary>The signed-in user's bearer token.</summary>
public interface IAuthToken
{
  /// <summary>The token as it stands, or null when nobody is signed in.</summary>
  string? Read();

  /// <summary>A token other than <paramref name="rejected"/>, or null when none comes.</summary>
  Task<string?> RefreshAsync(string rejected);
}

/// <summary>The web app pane the progress cards go to.</summary>
public interface IPane
{
  bool IsLoaded { get; }

  void Post(string action, JsonObject data);
}

/// <summary>The message the user sees at the end of a send.</summary>
public interface IOutcomeDialog
{
  void Show(string text);
}

/// <summary>The add-in log.</summary>
public interface ISendLog
{
  void Info(string message);

  void Error(string message);
}
