using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Core
{
    internal enum Language { Turkish }

    /// <summary>A new ability built from a stock one: AbilityRegistry.Add puts it into the game.</summary>
    internal sealed class CustomAbility
    {
        public string Name;
        /// <summary>The icon's PNG beside the plug-in; a placeholder in PlaceholderColor stands in when it is missing.</summary>
        public string IconFile;
        public Color PlaceholderColor;
        /// <summary>Picks the stock ability whose object is cloned as the template.</summary>
        public Func<NamedSprite, bool> IsTemplate;
        /// <summary>Runs once on the cloned object, with the stock entry it came from.</summary>
        public Action<GameObject, NamedSprite> Setup;
        public Dictionary<Language, string> Translations { get; } = new Dictionary<Language, string>();
    }
}
