/*
 * Throttles and times out repeated attempts to run a caller's show action from idle events. OnIdle
 * stamps the first call's time and skips calls closer than the minimum gap to the previous
 * attempt. Otherwise it runs show and counts the attempt. A failure before the limit returns false
 * so the caller stays subscribed. Success, or a failure at or past the limit, sets Finished, logs
 * once and makes every later call return true.
 */
using System;
using System.Windows;

namespace DraraNex.Bridge.V2;

// Opens the dev pane from Revit's idle events. The first idle event tries it, and a failed try is
// retried on a later event, at most once per minimum gap. This goes on until the window is shown or the
// limit, counted from the first try, has passed. The log and the show are the caller's. Not thread-safe:
// it is meant to be called from Revit's idle events only.
public sealed class DevPaneRetry
{
	public static readonly TimeSpan DefaultLimit = TimeSpan.FromMinutes(30);

	public static readonly TimeSpan DefaultMinGap = TimeSpan.FromSeconds(1);

	private readonly Action<string> _log;

	private readonly string _why;

	/// <summary>
	/// Defaults to UTC time; a caller can pass its own clock.
	/// </summary>
	private readonly Func<DateTime> _now;

	private readonly TimeSpan _limit;

	private readonly TimeSpan _minGap;

	private DateTime? _first;

	private DateTime? _last;

	/// <summary>
	/// Only the first failure's message is kept and logged, so repeated failures within the limit
	/// stay quiet.
	/// </summary>
	private string? _firstError;

	/// How many times show ran.
	public int Tries { get; private set; }

	/// Whether the window was shown, or the show stopped being tried.
	public bool Finished { get; private set; }

	public DevPaneRetry(Action<string> log, string why, Func<DateTime>? now = null, TimeSpan? limit = null, TimeSpan? minGap = null)
	{
		_log = log ?? throw new ArgumentNullException(nameof(log));
		_why = why;
		_now = now ?? (() => DateTime.UtcNow);
		_limit = limit ?? DefaultLimit;
		_minGap = minGap ?? DefaultMinGap;
	}

	/// <summary>
	/// Called on an idle event. Runs 'show' when it is due. Returns true when the window is shown
	/// or the tries stop for good; the caller takes the handler off the event then.
	/// An event that comes before the minimum gap after the last try is not a try and returns false.
	/// </summary>
	public bool OnIdle(Action show)
	{
		if (show == null)
		{
			throw new ArgumentNullException(nameof(show));
		}
		if (Finished)
		{
			return true;
		}
		var now = _now();
		// Fixed at the first call, which always tries because _last is still null then.
		var first = _first ??= now;
		if (_last is { } last && now - last < _minGap)
		{
			return false;
		}
		_last = now;
		Tries++;
		try
		{
			show();
		}
		catch (Exception ex)
		{
			var arrived = now - first;
			// Checked only after a failure: with the 30-minute default, a failure 29 min in
			// returns false, and the next failure at 30 min or later ends the tries.
			if (arrived >= _limit)
			{
				Finished = true;
				_log(FormattableString.Invariant($"pane show at startup failed after {Tries} tries over {arrived.TotalSeconds:0} s ({_why}): {ex.Message}; open it from the ribbon: Interstitial AI Dev > Open Dev Web App"));
				return true;
			}
			if (_firstError == null)
			{
				_firstError = ex.Message;
				_log(FormattableString.Invariant($"pane not shown at startup yet ({_why}): {ex.Message}; trying again when Revit is idle, for up to {_limit.TotalMinutes:0} min"));
			}
			return false;
		}
		Finished = true;
		_log(_firstError == null
			? "pane shown at startup (" + _why + ")"
			: FormattableString.Invariant($"pane shown at startup ({_why}) after {Tries} tries over {(now - first).TotalSeconds:0.0} s; the first said: {_firstError}"));
		return true;
	}
}
