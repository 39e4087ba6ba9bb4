using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace DraraNex.ModelExport.Core.Sending;

/// <summary>
/// The whole 3D model send. The export runs on the caller's context; the upload (UploadAsync)
/// runs on a background task. A begin POST, the PUT of the GLB and a confirm POST, progress
/// cards for the Pane, the error message, and the 401 that fetches one fresh token from the Pane.
/// </summary>
public sealed class ModelSender
{
  private const string UploadFunction = "models-uploadFromPlugin";
  /// <summary>
  /// 200 MiB, that is 209,715,200 bytes.
  /// </summary>
  private const long MaxModelBytes = 200L << 20;

  private static readonly TimeSpan PostTimeout = TimeSpan.FromMinutes(2);

  private readonly IUploadHttp _http;
  private readonly IAuthToken _token;
  private readonly IPane _pane;
  private readonly IOutcomeDialog _dialog;
  private readonly TimeProvider _clock;
  private readonly ISendLog _log;

  // One send at a time.
  private int _sending;

  public ModelSender(
    IUploadHttp http, IAuthToken token, IPane pane, IOutcomeDialog dialog,
    TimeProvider clock, ISendLog log)
  {
    _http = http;
    _token = token;
    _pane = pane;
    _dialog = dialog;
    _clock = clock;
    _log = log;
  }

  /// <summary>
  /// PUT deadline: 30 s plus one second per 64 KiB, capped at 1800, plus a constant 60. The
  /// transport has no timeout of its own, so "did not answer" also fires while a long body is
  /// still being sent.
  /// </summary>
  private static TimeSpan PutTimeout(long bytes) =>
    TimeSpan.FromSeconds(Math.Min(30 + bytes / 65_536.0, 1800) + 60);

  /// <summary>
  /// Entry point: exports, then goes off the UI context for the upload. When another send is
  /// running it only says so; every other refusal is reported by ExportAndStartUpload.
  /// </summary>
  public Task Start(ModelSendRequest request)
  {
    // One send at a time: a second click while a send runs would otherwise export too.
    // The flag clears when the upload ends or when Start refuses.
    if (Interlocked.CompareExchange(ref _sending, 1, 0) != 0)
    {
      _dialog.Show("A 3D model is already being sent.");
      return Task.CompletedTask;
    }
    // upload stays null on every refusal and whenever ExportAndStartUpload throws, so finally
    // frees the flag. Once a task exists, UploadAsync frees it instead.
    Task? upload = null;
    try
    {
      upload = ExportAndStartUpload(request);
      return upload ?? Task.CompletedTask;
    }
    finally
    {
      if (upload is null)
      {
        Volatile.Write(ref _sending, 0);
      }
    }
  }

  private Task? ExportAndStartUpload(ModelSendRequest request)
  {
    // The cheap checks come first, so no export runs when the send cannot go ahead.
    if (!request.ActiveViewIs3D)
    {
      Fail("Open a 3D view, then try again.");
      return null;
    }
    if (!_pane.IsLoaded)
    {
      Fail(PaneStillLoading);
      return null;
    }
    // The token is read once here. After that it only changes through the 401 refresh in
    // PostAsync.
    var bearer = _token.Read();
    if (string.IsNullOrEmpty(bearer))
    {
      Fail("Please sign in via the Contoso panel before sending a 3D model.");
      return null;
    }

    Progress(5, "Exporting");
    ModelToSend? model;
    try
    {
      model = request.Export();
    }
    catch (Exception exception)
    {
      _log.Error($"Extract 3D Model: export failed: {exception}");
      Fail(SendTexts.CouldNotRead(exception.Message));
      return null;
    }
    if (model is null)
    {
      Fail("Nothing to send. There is no visible 3D geometry in this view. Show the elements you want to place, then try again.");
      return null;
    }
    // The size check runs before any network call, so an oversized model never registers an
    // upload.
    if (model.Glb.Glb.Length > MaxModelBytes)
    {
      Fail(SendTexts.TooLarge(model.Glb.Glb.Length));
      return null;
    }

    // Assumes ApiBaseUrl has no trailing slash, so the joined path gets no double slash.
    var endpoint = request.ApiBaseUrl + "/" + UploadFunction;
    _log.Info($"Extract 3D Model: uploading {model.Glb.Glb.Length} bytes to {endpoint}");
    // Export stays on the caller's context; only the network steps move to the thread pool.
    return Task.Run(() => UploadAsync(endpoint, model, bearer));
  }

  /// <summary>The progress card: a percentage and a short status word.</summary>
  private void Progress(int percent, string status)
  {
    _pane.Post("extractionProgress", Card(new JsonObject { ["progress"] = percent, ["status"] = status }));
  }

  /// <summary>The error goes to the Pane as a card and to the user as a message.</summary>
  private void Fail(string reason)
  {
    _pane.Post("extractionError", Card(new JsonObject { ["error"] = reason }));
    _dialog.Show(reason);
  }

  /// <summary>The refusal when the Pane is not ready; Extract 3D View gives it too.</summary>
  public const string PaneStillLoading = "The Contoso panel is still loading. Wait until it shows, then try again.";

  /// <summary>A card for the Pane: the fields, what was extracted (model or view) and from where.</summary>
  public static JsonObject Card(JsonObject fields, string kind = "model")
  {
    fields["kind"] = kind;
    fields["source"] = "Revit";
    return fields;
  }

  /// <summary>
  /// The upload, start to finish, no export. A background task: the PUT can take its full
  /// size-derived timeout, and running it on the UI thread would hang Revit for that long.
  /// Every end, right or wrong, releases the single-flight flag.
  /// </summary>
  private async Task UploadAsync(string endpoint, ModelToSend model, string bearer)
  {
    // Every exception ends as a message to the user; nothing escapes the background task
    // unobserved.
    try { await UploadStepsAsync(endpoint, model, bearer).ConfigureAwait(false); }
    catch (Exception exception)
    {
      _log.Error($"Extract 3D Model: upload failed: {exception}");
      Fail(SendTexts.Unexpected(exception.Message));
    }
    finally { Volatile.Write(ref _sending, 0); }
  }

  private async Task UploadStepsAsync(string endpoint, ModelToSend model, string bearer)
  {
    Progress(30, "Uploading");
    var begin = UploadPayload.BeginJson(model);
    _log.Info($"Extract 3D Model: begin {begin}");
    // A refreshed token from begin is carried forward, so confirm does not repeat the 401.
    var (reply, now) = await PostAsync(endpoint, begin, bearer).ConfigureAwait(false);
    bearer = now;
    if (!reply.Succeeded)
    {
      FailStep(UploadStep.Begin, reply);
      return;
    }
    if (!UploadPayload.TryReadBeginAnswer(reply.Body, out var modelId, out var putUrl))
    {
      _log.Error($"Extract 3D Model: begin answered without model_id or upload_url: {reply.Body}");
      Fail("Could not start the upload. The server did not return an upload address.");
      return;
    }
    _log.Info($"Extract 3D Model: begin OK, model_id {modelId}");

    var glb = model.Glb.Glb;
    // Progress is reported against the whole GLB length, as bytes leave through GlbUploadContent.
    var bar = new SendProgress(_clock, percent => Progress(percent, "Uploading"));
    var put = new HttpRequestMessage(HttpMethod.Put, putUrl)
    {
      Content = new GlbUploadContent(glb, sent => bar.OnSent(sent, glb.Length)),
    };
    // The PUT sends no bearer token and has no 401 retry; only the POSTs use them.
    var uploaded = await _http.SendAsync(put, PutTimeout(glb.Length)).ConfigureAwait(false);
    if (!uploaded.Succeeded)
    {
      FailStep(UploadStep.Put, uploaded);
      return;
    }
    _log.Info("Extract 3D Model: PUT OK");

    Progress(95, "Checking");
    // The token confirm ends with is not needed after the last step.
    var (confirmed, _) = await PostAsync(endpoint, UploadPayload.ConfirmJson(modelId), bearer).ConfigureAwait(false);
    if (!confirmed.Succeeded)
    {
      FailStep(UploadStep.Confirm, confirmed);
      return;
    }
    _log.Info($"Extract 3D Model: confirm OK, model_id {modelId}");
    _pane.Post("extractionComplete", Card(new JsonObject()));
    _dialog.Show(SendTexts.Uploaded(model.Glb.Stats.TriangleCount));
  }

  private void FailStep(UploadStep step, HttpReply reply)
  {
    // The log keeps at most 400 characters of the body, so large error pages stay out of the log.
    var excerpt = reply.Body.Length > 400 ? reply.Body[..400] : reply.Body;
    _log.Error($"Extract 3D Model: {step} failed (status {reply.Status}): {excerpt}");
    Fail(SendTexts.StepFailed(step, reply));
  }

  /// <summary>
  /// One POST with one budget and a single 401 recovery. Returns the token the request finally
  /// ended with.
  /// </summary>
  private async Task<(HttpReply Reply, string Bearer)> PostAsync(string endpoint, string json, string bearer)
  {
    var reply = await _http.SendAsync(Post(endpoint, json, bearer), PostTimeout).ConfigureAwait(false);
    // Any status other than 401, including a no-answer reply, is returned as it stands.
    if (reply.Status != 401)
    {
      return (reply, bearer);
    }

    // The Pane may have refreshed the token while this POST was on the wire, so it is asked
    // for once before giving up.
    string? fresh;
    // A refresh that throws counts the same as no new token.
    try { fresh = await _token.RefreshAsync(bearer).ConfigureAwait(false); }
    catch (Exception exception)
    {
      _log.Error($"Extract 3D Model: could not refresh the token: {exception.Message}");
      fresh = null;
    }
    // Sending again with the same token would only repeat the 401.
    if (string.IsNullOrEmpty(fresh) || fresh == bearer)
    {
      _log.Info("Extract 3D Model: 401, and the Pane has no new token");
      return (reply, bearer);
    }
    _log.Info("Extract 3D Model: 401, sending once more with a refreshed token");
    // The retry happens once; a second 401 is returned to the caller.
    reply = await _http.SendAsync(Post(endpoint, json, fresh), PostTimeout).ConfigureAwait(false);
    return (reply, fresh);
  }

  /// <summary>
  /// A new message every time, because SendAsync disposes the one it is given.
  /// </summary>
  private static HttpRequestMessage Post(string endpoint, string json, string bearer)
  {
    var content = new ByteArrayContent(Encoding.UTF8.GetBytes(json));
    content.Headers.ContentType = new("application/json");
    return new HttpRequestMessage(HttpMethod.Post, endpoint)
    {
      Content = content,
      Headers = { Authorization = new("Bearer", bearer) },
    };
  }
}

/// <summary>Everything a send needs from the host.</summary>
public sealed class ModelSendRequest
{
  /// <summary>API base, trailing slash already trimmed off.</summary>
  public required string ApiBaseUrl { get; init; }

  public required bool ActiveViewIs3D { get; init; }

  /// <summary>
  /// Owns the Revit calls and returns the finished GLB (with its texture notes), or null when
  /// there is nothing to send. Runs on Revit's UI context; the upload goes off it.
  /// </summary>
  public required Func<ModelToSend?> Export { get; init; }
}
