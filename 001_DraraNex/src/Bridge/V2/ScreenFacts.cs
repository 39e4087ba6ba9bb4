/*
 * A record pairing a strict flag with its reasons, with two shared preset values.
 */
using System;
using System.Collections.Generic;

namespace DraraNex.Bridge.V2;

// Whether the screen facts are strict, and the reasons that go with them.
public sealed record ScreenFacts(bool Strict, IReadOnlyList<string> Reasons)
{
	public static readonly ScreenFacts None = new(false, Array.Empty<string>());

	/// <summary>
	/// Unknown counts as strict.
	/// </summary>
	public static readonly ScreenFacts Unknown = new(true, new[] { "no screen facts" });
}
