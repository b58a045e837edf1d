using UnityEngine;

namespace MiraVia.Core
{
    /// <summary>
    /// Prefabs of the game's own objects, found once through the stock abilities' objects and cached.
    /// </summary>
    internal static class GamePrefabs
    {
        private static Boulder boulder;
        private static BoplBody rockClone;

        /// <summary>The boulder that a macho throw hurls.</summary>
        public static Boulder Boulder => boulder != null ? boulder : boulder = Find(go => go.GetComponent<MachoThrow2>()?.boulderPrefab);

        /// <summary>The rock that the rock form leaves behind as its copy.</summary>
        public static BoplBody RockClone => rockClone != null ? rockClone : rockClone = Find(go => go.GetComponent<BounceBall>()?.rockClonePrefab);

        private static T Find<T>(System.Func<GameObject, T> prefabOf) where T : Object
        {
            NamedSpriteList icons = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
            if (icons == null) return null;
            foreach (NamedSprite s in icons.sprites)
            {
                T prefab = s.associatedGameObject != null ? prefabOf(s.associatedGameObject) : null;
                if (prefab != null) return prefab;
            }
            return null;
        }
    }
}
