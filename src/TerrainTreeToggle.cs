/*
 * Hides trees and foliage on terrains while this component is enabled and shows them again when it
 * is disabled.
 */
using UnityEngine;

public class TerrainTreeToggle : MonoBehaviour
{
    void OnEnable()
    {
        // Only terrains active at this moment are changed; terrains activated later keep drawing
        // trees.
        var terrains = FindObjectsByType<Terrain>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach (var terrain in terrains)
        {
            terrain.drawTreesAndFoliage = false;
        }
    }

    void OnDisable()
    {
        var terrains = FindObjectsByType<Terrain>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach (var terrain in terrains)
        {
            terrain.drawTreesAndFoliage = true;
        }
    }
}
