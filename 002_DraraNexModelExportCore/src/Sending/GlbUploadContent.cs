using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace DraraNex.ModelExport.Core.Sending;

/// <summary>
/// The GLB handed to HttpClient itself, with its length taken from the array. Handing
/// HttpClient a Stream instead switches it to chunked transfer coding, which some PUT targets
/// refuse; this way Content-Length is exact.
/// </summary>
internal sealed class GlbUploadContent : HttpContent
{
  /// <summary>
  /// The body is written in 256 KiB pieces so the progress callback fires during the send, not only
  /// once at the end.
  /// </summary>
  private const int PieceBytes = 256 * 1024;

  private readonly byte[] _glb;
  private readonly Action<long> _sent;

  public GlbUploadContent(byte[] glb, Action<long> sent)
  {
    _glb = glb;
    _sent = sent;
    Headers.ContentType = new("model/gltf-binary");
  }

  protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
    SerializeToStreamAsync(stream, context, CancellationToken.None);

  protected override async Task SerializeToStreamAsync(
    Stream stream, TransportContext? context, CancellationToken cancellationToken)
  {
    // An empty array writes nothing and never reports progress.
    for (var offset = 0; offset < _glb.Length; offset += PieceBytes)
    {
      var count = Math.Min(PieceBytes, _glb.Length - offset);
      await stream.WriteAsync(_glb.AsMemory(offset, count), cancellationToken).ConfigureAwait(false);
      // Reports the running total of bytes written, not the size of this piece.
      _sent(offset + count);
    }
  }

  /// <summary>
  /// A known length is what keeps the request off chunked transfer coding.
  /// </summary>
  protected override bool TryComputeLength(out long length)
  {
    length = _glb.Length;
    return true;
  }
}
