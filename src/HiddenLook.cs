/*
 * A single scene object that, every LateUpdate, turns off the body sprite of each player
 * PlayerLocks reports as hidden. It remembers that renderer by player id and turns it back on once
 * the lock no longer says hidden. Ensure must run before anything happens, because the component
 * only exists after that call.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>
    /// Gizli tutulan oyuncuların gövde sprite'ını kapatır; kilit kalkınca
    /// yeniden açar.
    /// </summary>
    internal sealed class HiddenLook : MonoBehaviour
    {
        private static HiddenLook instance;
        private readonly Dictionary<int, SpriteRenderer> hidden =
            new Dictionary<int, SpriteRenderer>();
        private readonly List<int> drop = new List<int>();
        /// <summary>
        /// Reads SlimeController's private "spriteRen" field through a Harmony field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, SpriteRenderer> renRef =
            AccessTools.FieldRefAccess<SlimeController, SpriteRenderer>("spriteRen");

        public static void Ensure()
        {
            if (instance != null) return;
            instance = new GameObject("MitarelMod_HiddenPlayers").AddComponent<HiddenLook>();
        }

        private void LateUpdate()
        {
            // Skips the frame only when there are no locks and nothing waits to be restored. This
            // way the last restore still runs after the final lock is released.
            if (!PlayerLocks.Any && hidden.Count == 0) return;

            var handler = PlayerHandler.Get();
            if (handler == null) return;
            foreach (var p in handler.PlayerList())
            {
                if (p == null) continue;
                if (PlayerLocks.Hidden(p.Id))
                {
                    var sc = MiraVia.Shared.PlayerKill.SlimeOf(p);
                    var ren = sc != null ? renRef(sc) : null;
                    if (ren == null) continue;
                    // This is reapplied on every frame while the player stays hidden, not only
                    // once.
                    ren.enabled = false;
                    hidden[p.Id] = ren;
                }
            }
            // Ids are gathered first because the dictionary cannot be changed while it is being
            // enumerated.
            drop.Clear();
            foreach (var kv in hidden)
                if (!PlayerLocks.Hidden(kv.Key)) drop.Add(kv.Key);
            foreach (int id in drop)
            {
                // Unity's null check skips renderers that were destroyed in the meantime, but
                // their entry is still dropped.
                if (hidden[id] != null) hidden[id].enabled = true;
                hidden.Remove(id);
            }
        }
    }
}
