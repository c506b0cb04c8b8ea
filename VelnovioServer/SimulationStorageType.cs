/*
 * Lists two storage types, Quadtree and Octtree, with explicit values 0 and 1.
 */
namespace Velnovio.Server
{
    public enum SimulationStorageType
    {
        Quadtree = 0,
        Octtree = 1
    }
}
