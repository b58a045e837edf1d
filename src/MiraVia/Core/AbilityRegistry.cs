using UnityEngine;

namespace MiraVia.Core
{
    internal static class AbilityRegistry
    {
        /// <summary>
        /// Clones the stock ability that the template test picks, sets the clone up once and adds it
        /// to the game's ability list under its own name and icon.
        /// </summary>
        public static void Add(CustomAbility ability)
        {
            NamedSpriteList icons = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
            NamedSprite entry = icons?.sprites.Find(s => s.associatedGameObject != null && ability.IsTemplate(s));
            if (entry == null)
            {
                Plugin.Log.LogError(ability.Name + ": sablon yetenek bulunamadi");
                return;
            }
            GameObject clone = Object.Instantiate(entry.associatedGameObject);
            clone.name = ability.Name;
            ability.Setup(clone, entry);
            Sprite icon = IconLoader.LoadOrPlaceholder(ability.IconFile, ability.PlaceholderColor, entry.sprite);
            icons.sprites.Add(new NamedSprite(ability.Name, icon, clone));
        }
    }
}
