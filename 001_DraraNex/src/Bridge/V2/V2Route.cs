/*
 * Seven routes a request can take; Unrouted is the default value.
 */
namespace DraraNex.Bridge.V2;

public enum V2Route
{
    Unrouted,
    Compile,
    Undo,
    Restore,
    Capture,
    ExportModel,
    ExportDocument,
}
