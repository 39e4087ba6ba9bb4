using System.Globalization;

namespace DraraNex.ModelExport.Core.Sending;

/// <summary>What the user is told when a send ends.</summary>
internal static class SendTexts
{
  public static string CouldNotRead(string why) => $"Could not read the 3D model from this view: {why}";

  public static string TooLarge(long bytes) => string.Format(CultureInfo.InvariantCulture,
    "The 3D model is {0:0.0} MB, over the 200 MB limit. Hide some elements, then try again.", bytes / 1_048_576.0);

  public static string Unexpected(string why) => $"The 3D model could not be sent: {why}";

  public static string Uploaded(int triangles) => $"The 3D model was sent ({triangles} triangles).";

  public static string StepFailed(UploadStep step, HttpReply reply) => reply.Status switch
  {
    0 => $"The upload ({step}) got no answer from the server: {reply.Body}",
    401 => "Your sign-in has expired. Sign in again via the Contoso panel, then try again.",
    _ => $"The upload ({step}) failed with status {reply.Status}.",
  };
}
