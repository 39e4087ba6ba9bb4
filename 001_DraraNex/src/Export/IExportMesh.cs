/*
 * Mesh data is read by index: vertex coordinates and three ints per triangle, through out
 * parameters.
 */
namespace DraraNex.Export;

// The tessellated surface of one element.
public interface IExportMesh
{
    int VertexCount { get; }
    int TriangleCount { get; }
    void Vertex(int i, out double x, out double y, out double z);
    void Triangle(int t, out int a, out int b, out int c);
}
