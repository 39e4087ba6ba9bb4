namespace DraraNex.ModelExport.Core.Sending;

/// <summary>
/// Turns bytes sent into the upload's share of the progress bar (30 to 90), reported when the
/// percentage changes and at most every half second.
/// </summary>
internal sealed class SendProgress(TimeProvider clock, Action<int> report)
{
  private static readonly TimeSpan Every = TimeSpan.FromMilliseconds(500);
  private int _last = -1;
  private DateTimeOffset _at = DateTimeOffset.MinValue;

  public void OnSent(long sent, long total)
  {
    var percent = 30 + (int)(60 * sent / Math.Max(1, total));
    var now = clock.GetUtcNow();
    if (percent == _last || (now - _at < Every && sent < total)) return;
    _last = percent;
    _at = now;
    report(percent);
  }
}
