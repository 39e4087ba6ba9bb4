/*
 * Three zoom settings: sheet size, 100 percent, or fit to page.
 */
namespace DraraNex.Bridge.V2;

public enum DocumentZoom
{
    SheetSize,
    Zoom100,
    FitToPage,
}
