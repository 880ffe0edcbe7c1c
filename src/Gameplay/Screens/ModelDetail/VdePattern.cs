/*
 * Internal base patterns, a subset of the VdeEffectId names.
 */
namespace MisaDex.Gameplay.Screens.ModelDetail;

internal enum VdePattern
{
    Clusters,
    Noise,
    FourDClusters,
    FourDNebula,
    HierarchicalClusters,
}
