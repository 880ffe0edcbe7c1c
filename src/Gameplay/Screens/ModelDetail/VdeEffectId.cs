/*
 * Every effect: the five VdePattern names plus the five ChaosPattern names.
 */
namespace MisaDex.Gameplay.Screens.ModelDetail;

public enum VdeEffectId
{
    Clusters,
    Noise,
    FourDClusters,
    FourDNebula,
    Mirror,
    Scan,
    Echo,
    Neighborhood,
    Twist,
    HierarchicalClusters,
}
