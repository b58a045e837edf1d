/*
 * Turns objects that a radiated player touches or owns into radioactive variants, then applies
 * their special effects when they go off. Touch handles direct hits and Tick sweeps the physics
 * lists every step. Both feed Irradiate, which picks a variant from the components present and
 * usually tags the object with a RadioactiveMark. The Harmony patches react to that mark:
 * detonations and missile hits go to Blow, arrows leave stains, and tesla pieces expose players
 * instead of killing them. ToxicSmokeOwner is shared state that a marked smoke grenade sets only
 * while its Detonate runs, so smoke given an owner during that call turns toxic.
 */
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    internal static class CancerItems
    {
        internal enum Result { Pass, Bounce }

        /// <summary>
        /// Only frozen objects bounce. Everything else passes, and an unmarked object is irradiated
        /// first. Irradiate's result is ignored here, so an object that matches no variant still
        /// passes.
        /// </summary>
        public static Result Touch(GameObject go, int owner)
        {
            if (go == null) return Result.Pass;
            if (MiraVia.Abilities.SelfStab.FreezeBridge.IsFrozen(go)) return Result.Bounce;
            if (go.GetComponent<RadioactiveMark>() != null) return Result.Pass;

            Irradiate(go, owner);
            return Result.Pass;
        }

        /// <summary>
        /// Layer index of "item". The value -1 means InitLayers has not run yet, and InitLayers
        /// uses it as its guard.
        /// </summary>
        private static int item = -1;
        /// <summary>
        /// These counters are only ever incremented. DebugDirtyBombs also counts smoke grenades,
        /// and DebugTeslas counts one per MarkTesla call that marked anything, not one per piece.
        /// </summary>
        internal static int DebugDirtyBombs, DebugNukes, DebugMines, DebugSmokes, DebugTeslas, DebugBlasts, DebugTeslaSaves, DebugAutoMarked, DebugArrowStains, DebugHoles;

        /// <summary>
        /// Tests the variants in a fixed order and applies the first that matches, returning true
        /// when the object was changed. An object carrying both a grenade and a mine component
        /// therefore becomes a bomb. Black holes, spikes and rockets do not get their mark through
        /// Mark.
        /// </summary>
        private static bool Irradiate(GameObject go, int owner)
        {
            Grenade grenade = go.GetComponent<Grenade>();
            GrenadeExplode ge = go.GetComponent<GrenadeExplode>();
            SmokeGrenadeExplode2 sge = go.GetComponent<SmokeGrenadeExplode2>();
            if (grenade != null || ge != null || sge != null)
            {
                // Any of the three grenade components makes a bomb; the smoke grenade component
                // picks SmokeBomb over DirtyBomb.
                Mark(go, sge != null ? RadioactiveMark.Kind.SmokeBomb : RadioactiveMark.Kind.DirtyBomb, owner);
                DebugDirtyBombs++;
                return true;
            }

            Mine mine = go.GetComponent<Mine>();
            if (mine != null)
            {
                // Generation 0 is a first mine. Only generation 0 splits in Blow.
                MarkMine(go, owner, 0);
                return true;
            }

            if (go.GetComponent<Missile>() != null)
            {
                Mark(go, RadioactiveMark.Kind.Nuke, owner);
                // The mark is read back after Mark has added it, so the reactor module holds the
                // same component that Blow later asks for heat.
                ReactorModules.Add(go.GetComponent<RadioactiveMark>());
                DebugNukes++;
                return true;
            }

            if (go.GetComponent<FlammableSmoke>() != null)
            {
                return MakeToxicSmoke(go, owner);
            }

            // The parent lookup catches hits on child colliders of a spark node.
            if (go.GetComponent<SimpleSparkNode>() != null
                || go.GetComponent<StretchableLightning>() != null
                || go.GetComponentInParent<SimpleSparkNode>() != null)
            {
                // When no id holder is found the id is -1, and MarkTesla then marks every live
                // node and spark in the scene, not just one player's.
                IPlayerIdHolder h = go.GetComponent<IPlayerIdHolder>() ?? go.GetComponentInParent<IPlayerIdHolder>();
                MarkTesla(h != null ? h.GetPlayerId() : -1, owner);
                return true;
            }

            BlackHole hole = go.GetComponent<BlackHole>();
            if (hole != null)
            {
                FixTransform ft = go.GetComponent<FixTransform>();
                // The mark is added directly, so a black hole gets no look from Mark.
                go.AddComponent<RadioactiveMark>().Set(RadioactiveMark.Kind.BlackHole, owner);
                DebugHoles++;
                // A white hole is awakened and the method returns, so it gets neither the
                // following zone nor a supernova.
                if (WhiteHoles.IsWhite(hole))
                {
                    WhiteHoles.Awaken(ft != null ? ft.position : Vec2.zero, owner, ft);
                    return true;
                }
                // IsFollowing keeps a repeated touch from stacking a second zone on the same
                // transform.
                if (ft != null && !RadZones.IsFollowing(ft))
                    RadZones.Follow(RadZones.Kind.BlackHole, ft, Fix.Zero, Fix.Zero, owner,
                        hole.dCircle, CancerTuning.BlackHoleZoneScale);
                Supernovas.Start(hole, owner);
                return true;
            }

            if (go.GetComponent<Arrow>() != null)
            {
                Mark(go, RadioactiveMark.Kind.Arrow, owner);
                BoplBody body = go.GetComponent<BoplBody>();
                if (body != null)
                {
                    // The fixed-point body and the drawn transform grow by the same factor; for
                    // example, with a factor of 2 a body of scale 1 becomes 2.
                    body.Scale = body.Scale * CancerTuning.PierceArrowScale;
                    go.transform.localScale *= (float)CancerTuning.PierceArrowScale;
                }
                PiercingArrows.Add(go.GetComponent<RadioactiveMark>());
                return true;
            }

            // Spikes and rocket engines are also looked up on parents, so hitting a child collider
            // still finds them.
            SpikeAttack spike = go.GetComponent<SpikeAttack>() ?? go.GetComponentInParent<SpikeAttack>();
            if (spike != null) { SpikeTentacles.Make(spike, owner); return true; }

            RocketEngine engine = go.GetComponent<RocketEngine>() ?? go.GetComponentInParent<RocketEngine>();
            if (engine != null) { RocketSpinners.Make(engine, owner); return true; }

            return false;
        }

        /// <summary>
        /// Adds a new mark on every call, so callers check for an existing one first. Each Tesla
        /// mark raises TeslaLive, and RadioactiveMark.OnDestroy lowers it again. Nukes and arrows
        /// get their own looks; every other kind uses the generic look keyed by kind.
        /// </summary>
        private static void Mark(GameObject go, RadioactiveMark.Kind kind, int owner)
        {
            RadioactiveMark m = go.AddComponent<RadioactiveMark>();
            m.Set(kind, owner);
            if (kind == RadioactiveMark.Kind.Tesla) RadioactiveMark.TeslaLive++;

            if (kind == RadioactiveMark.Kind.Nuke) ReactorLook.Attach(go, m);
            else if (kind == RadioactiveMark.Kind.Arrow) RadioactiveArrowLook.Attach(go);
            else RadioactiveLook.Attach(go, kind);
        }

        /// <summary>Cancerli mayın; mayın patlarsa bir kez daha ayrılıp bölünür.</summary>
        internal static void MarkMine(GameObject go, int owner, int generation)
        {
            // Returning early keeps a mine from getting a second mark and a second leak zone.
            if (go.GetComponent<RadioactiveMark>() != null) return;
            Mark(go, RadioactiveMark.Kind.Mine, owner);
            // Mark takes no generation, so it is written onto the mark afterwards.
            go.GetComponent<RadioactiveMark>().Generation = generation;
            // For example, a generation 1 mine leaks over MineLeakRadius times MitosisScale, while
            // a generation 0 mine uses the plain radius.
            RadZones.Follow(RadZones.Kind.Leak, go.GetComponent<FixTransform>(),
                CancerTuning.MineLeakRadius * (generation > 0 ? CancerTuning.MitosisScale : Fix.One), Fix.Zero, owner, null, default);
            DebugMines++;
        }

        /// <summary>
        /// Cancerli dumana zehir: dumanı işaretleyip zehirli bölgeyle takip ettirir.
        /// </summary>
        internal static bool MakeToxicSmoke(GameObject go, int owner)
        {
            FixTransform ft = go.GetComponent<FixTransform>();
            // Smoke with no transform, smoke already followed by a zone, and smoke already marked
            // all return false. This lets both Irradiate and the SetPlayerOwnerId patch call this
            // method without stacking zones.
            if (ft == null || RadZones.IsFollowing(ft)) return false;
            if (go.GetComponent<RadioactiveMark>() != null) return false;

            Mark(go, RadioactiveMark.Kind.Smoke, owner);
            RadZones.Follow(RadZones.Kind.Smoke, ft, Fix.Zero, Fix.Zero, owner, go.GetComponent<DPhysicsCircle>(), CancerTuning.SmokeZoneScale);
            DebugSmokes++;
            return true;
        }

        /// <summary>
        /// Marks every live, unmarked spark node and lightning piece whose player id equals
        /// teslaOwner, or every one of them when teslaOwner is negative. Touching one piece thus
        /// irradiates that player's whole tesla. Each call scans the scene twice with
        /// FindObjectsOfType.
        /// </summary>
        private static void MarkTesla(int teslaOwner, int owner)
        {
            bool any = false;
            var nodes = Object.FindObjectsOfType<SimpleSparkNode>();
            for (int i = 0; i < nodes.Length; i++)
            {
                SimpleSparkNode n = nodes[i];
                // IsDestroyed is checked as well as null, so pieces already being torn down are
                // skipped.
                if (n == null || n.IsDestroyed) continue;
                if (teslaOwner >= 0 && n.GetPlayerId() != teslaOwner) continue;
                if (n.GetComponent<RadioactiveMark>() != null) continue;
                Mark(n.gameObject, RadioactiveMark.Kind.Tesla, owner);
                any = true;
            }
            var sparks = Object.FindObjectsOfType<StretchableLightning>();
            for (int i = 0; i < sparks.Length; i++)
            {
                StretchableLightning s = sparks[i];
                if (s == null || s.IsDestroyed) continue;
                if (teslaOwner >= 0 && s.GetPlayerId() != teslaOwner) continue;
                if (s.GetComponent<RadioactiveMark>() != null) continue;
                Mark(s.gameObject, RadioactiveMark.Kind.Tesla, owner);
                any = true;
            }
            if (any) DebugTeslas++;
        }

        /// <summary>
        /// InitLayers fills these with NameToLayer results; they stay -1 until then.
        /// </summary>
        private static int projectile = -1, smoke = -1, lethal = -1, affector = -1, nonLethal = -1;

        private static void InitLayers()
        {
            // The five other indices are set together with item, so item alone decides whether to
            // run.
            if (item != -1) return;
            item = LayerMask.NameToLayer("item");
            projectile = LayerMask.NameToLayer("Projectile");
            smoke = LayerMask.NameToLayer("Smoke");
            lethal = LayerMask.NameToLayer("LethalTerrain");
            affector = LayerMask.NameToLayer("RigidBodyAffector");
            nonLethal = LayerMask.NameToLayer("NonLethalTerrain");
        }

        /// <summary>
        /// True only for the six layers filled by InitLayers; Tick never examines bodies on any
        /// other layer.
        /// </summary>
        private static bool Candidate(int layer)
            => layer == item || layer == projectile || layer == smoke || layer == lethal || layer == affector || nonLethal == layer;

        // Sahibini bulamayanlara dokunma.
        private static int OwnerOf(GameObject go)
        {
            // Takes the first owner source present, in order: Item, BlackHole, SimpleSparkNode,
            // Projectile, a spike's id holder, then RocketEngine.
            Item item = go.GetComponent<Item>();
            if (item != null) return item.OwnerId;
            BlackHole hole = go.GetComponent<BlackHole>();
            if (hole != null) return hole.OwnerId;
            SimpleSparkNode spark = go.GetComponent<SimpleSparkNode>();
            if (spark != null) return spark.GetPlayerId();
            Projectile projectile = go.GetComponent<Projectile>();
            if (projectile != null) return projectile.PlayerOwnerId;
            // A spike without an id holder on the same object yields -1.
            if (go.GetComponent<SpikeAttack>() != null)
            {
                IPlayerIdHolder h = go.GetComponent<IPlayerIdHolder>();
                return h != null ? h.GetPlayerId() : -1;
            }
            RocketEngine engine = go.GetComponent<RocketEngine>();
            if (engine != null) return engine.ownerId;
            return -1;
        }

        // Irradiate'i pozisyondaki her nesne için tekrar tekrar koşturmamak için.
        private static readonly System.Collections.Generic.HashSet<int> scanned = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// The Radiation.Epoch that the scanned set belongs to. Each object is examined at most
        /// once per epoch, even one rejected because its owner was not radiated at the time.
        /// </summary>
        private static int scannedEpoch = -1;

        // Her adımda aday katmanlardaki (projectile / item / smoke / terrain) Circle/Box
        // gövdeleri taranır; sahibi radyasyonlu olanlar Irradiate'ten geçirilir.
        public static void Tick()
        {
            // While no player is radiated nothing is scanned, and the scanned set is left as it
            // is.
            if (!Radiation.Any) return;
            InitLayers();
            // Her yeni epoch'ta taranmışları sıfırla.
            if (scannedEpoch != Radiation.Epoch) { scanned.Clear(); scannedEpoch = Radiation.Epoch; }
            DetPhysics phys = DetPhysics.Get();

            // Colliders and physicsParents are parallel arrays: index i gives both the layer and
            // the transform of the same body.
            PhysicsBodyList<Circle> circles = phys.circles;
            for (int i = 0; i < circles.Length; i++)
            {
                if (!Candidate(circles.colliders[i].layer)) continue;
                Check(circles.physicsParents[i].fixTrans);
            }
            PhysicsBodyList<Box> boxes = phys.boxes;
            for (int i = 0; i < boxes.Length; i++)
            {
                if (!Candidate(boxes.colliders[i].layer)) continue;
                Check(boxes.physicsParents[i].fixTrans);
            }
        }

        private static void Check(FixTransform ft)
        {
            // Destroyed or inactive transforms are skipped before they reach the set, so they can
            // still be examined later in the same epoch.
            if (ft == null || ft.IsDestroyed || !ft.gameObject.activeInHierarchy) return;
            GameObject go = ft.gameObject;
            // HashSet.Add returns false for an id already seen this epoch.
            if (!scanned.Add(go.GetInstanceID())) return;
            if (go.GetComponent<RadioactiveMark>() != null) return;

            int owner = OwnerOf(go);
            // Only an owner that Radiation.Find currently returns lets the object through; an
            // owner of -1 stops here.
            if (owner < 0 || Radiation.Find(owner) == null) return;

            if (Irradiate(go, owner)) DebugAutoMarked++;
        }

        /// <summary>
        /// The cached explosion prefab and the layer indices are kept.
        /// </summary>
        public static void ResetAll()
        {
            scanned.Clear();
            scannedEpoch = -1;
            ToxicSmokeOwner = -1;
        }

        /// <summary>
        /// Cached on the first successful search and reused for every later blast.
        /// </summary>
        private static Explosion explosionPrefab;

        /// <summary>
        /// Patlama prefab'ından verilen ölçekte, sahipli yapay patlama.
        /// </summary>
        public static void Explode(Vec2 at, Fix scale, int owner)
        {
            Explosion prefab = ExplosionPrefab();
            // Without a prefab no blast happens at all, and nothing else in Explode runs.
            if (prefab == null) return;
            Explosion explosion = FixTransform.InstantiateFixed(prefab, at);
            IPhysicsCollider col = explosion.GetComponent<IPhysicsCollider>();
            // The collider scale sets the blast size; Blow passes its base scale times a tuning
            // factor.
            if (col != null) col.Scale = scale;
            explosion.PlayerOwnerId = owner;
            DebugBlasts++;
            CancerSounds.RadBlast();
        }

        /// <summary>Yetenek ikonlarındaki ThrowItem2'lerden GrenadeExplode'un patlama prefab'ı.</summary>
        private static Explosion ExplosionPrefab()
        {
            if (explosionPrefab != null) return explosionPrefab;
            // Without a SteamManager instance or its icon list the method returns null. Nothing is
            // cached in that case, so the next call searches again.
            NamedSpriteList icons = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
            if (icons == null) return null;
            foreach (NamedSprite s in icons.sprites)
            {
                ThrowItem2 t = s.associatedGameObject != null ? s.associatedGameObject.GetComponent<ThrowItem2>() : null;
                GrenadeExplode ge = t != null && t.ItemPrefab != null ? t.ItemPrefab.GetComponent<GrenadeExplode>() : null;
                // The first icon whose ThrowItem2 item prefab has a GrenadeExplode with an
                // explosion wins and is cached by the assignment.
                if (ge != null && ge.explosion != null) return explosionPrefab = ge.explosion;
            }
            return null;
        }

        /// <summary>
        /// The value -1 means no marked smoke grenade is detonating. It is set by the Detonate
        /// prefix and reset by its finalizer and by ResetAll.
        /// </summary>
        internal static int ToxicSmokeOwner = -1;

        /// <summary>İşaretli nesne patlarken türüne göre radyoaktif patlamayı bir kez uygular.</summary>
        internal static void Blow(GameObject go, Vec2 at, Fix baseScale)
        {
            // Used makes each mark fire once. It is set before the kind is switched on, so kinds
            // with no case here are consumed too.
            RadioactiveMark mark = go != null ? go.GetComponent<RadioactiveMark>() : null;
            if (mark == null || mark.Used) return;
            mark.Used = true;

            switch (mark.What)
            {
                case RadioactiveMark.Kind.DirtyBomb:
                    // A dirty bomb combines an enlarged blast, craters at the base scale, a timed
                    // cloud and a burst as wide as the cloud.
                    Explode(at, baseScale * CancerTuning.DirtyBombScale, mark.Owner);
                    ChernobylCraters.Make(at, baseScale, mark.Owner);
                    RadZones.Cloud(at, CancerTuning.DirtyBombRadius, CancerTuning.DirtyBombLife, mark.Owner);
                    RadioactiveLook.Burst((Vector2)at, (float)CancerTuning.DirtyBombRadius, RadioactiveLook.Style.Dirty);
                    break;

                case RadioactiveMark.Kind.Mine:
                    Explode(at, baseScale * CancerTuning.MineScale, mark.Owner);
                    // Only first-generation mines split. The second owner passed on is the mine
                    // item's own OwnerId when it has one, otherwise the mark's owner.
                    if (mark.Generation == 0)
                    {
                        Item mine = go.GetComponent<Item>();
                        RadSpecials.ScheduleMitosis(at, mark.Owner, mine != null ? mine.OwnerId : mark.Owner, baseScale);
                    }
                    RadioactiveLook.Burst((Vector2)at, 2.6f, mark.Generation == 0 ? RadioactiveLook.Style.Mitosis : RadioactiveLook.Style.Dirty);
                    break;

                case RadioactiveMark.Kind.Nuke:
                {
                    Fix heat = ReactorModules.Heat(mark);
                    // Heat enlarges the nuke: boost is 0.75 plus 0.35 per unit of heat. Heat 0
                    // gives 0.75 and heat 1 gives 1.1, and the boost scales both the blast and the
                    // cloud radius.
                    Fix boost = (Fix)0.75 + (Fix)0.35 * heat;
                    Explode(at, baseScale * CancerTuning.NukeScale * boost, mark.Owner);
                    RadSpecials.Nuke(at, mark.Owner);
                    RadZones.Cloud(at, CancerTuning.NukeRadius * boost, CancerTuning.NukeLife, mark.Owner);
                    RadioactiveLook.Burst((Vector2)at, (float)(CancerTuning.NukeRadius * boost), RadioactiveLook.Style.Nuke);
                    break;
                }

                case RadioactiveMark.Kind.SmokeBomb:
                    // A smoke bomb only gets a visual burst here; its toxicity comes through
                    // ToxicSmokeOwner.
                    RadioactiveLook.Burst((Vector2)at, 3f, RadioactiveLook.Style.Smoke);
                    break;
            }
        }
    }

    /// <summary>
    /// Bomba, mayın ve sis bombası patlamadan önce işaretliyse radyoaktif patlamayı uygular.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_RadioactiveItems_Blow
    {
        /// <summary>
        /// The three parameterless Detonate methods share one prefix and one finalizer. The prefix
        /// takes MonoBehaviour so a single signature fits all three classes.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(GrenadeExplode), "Detonate", System.Type.EmptyTypes);
            yield return AccessTools.Method(typeof(Mine), "Detonate", System.Type.EmptyTypes);
            yield return AccessTools.Method(typeof(SmokeGrenadeExplode2), "Detonate", System.Type.EmptyTypes);
        }

        private static void Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return;
            RadioactiveMark mark = __instance.GetComponent<RadioactiveMark>();
            if (mark == null) return;
            if (__instance is SmokeGrenadeExplode2)
            {
                // A marked smoke grenade is always treated as a smoke bomb, and its owner is
                // published for smoke that gets an owner while Detonate runs.
                if (mark.What == RadioactiveMark.Kind.DirtyBomb) mark.What = RadioactiveMark.Kind.SmokeBomb;
                CancerItems.ToxicSmokeOwner = mark.Owner;
            }

            FixTransform ft = __instance.GetComponent<FixTransform>();
            IPhysicsCollider col = __instance.GetComponent<IPhysicsCollider>();
            // Blow runs before the original Detonate, at the object's position and collider scale,
            // falling back to zero and one.
            CancerItems.Blow(__instance.gameObject, ft != null ? ft.position : Vec2.zero, col != null ? col.Scale : Fix.One);
        }

        /// <summary>
        /// Harmony runs the finalizer after the patched method even when it throws, so the smoke
        /// owner never outlives one Detonate. Returning the exception lets it propagate unchanged.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            CancerItems.ToxicSmokeOwner = -1;
            return __exception;
        }
    }

    /// <summary>
    /// Cancerli sis bombasından ya da radyasyonlu oyuncudan doğan dumanı zehirli yapar.
    /// </summary>
    [HarmonyPatch(typeof(FlammableSmoke), "SetPlayerOwnerId")]
    internal static class Patch_FlammableSmoke_Toxic
    {
        private static void Postfix(FlammableSmoke __instance, int id)
        {
            // A detonating grenade's owner comes first. Otherwise, smoke whose new owner id is a
            // radiated player turns toxic for that player.
            int owner = CancerItems.ToxicSmokeOwner;
            if (owner < 0 && Radiation.Any && Radiation.Find(id) != null) owner = id;
            if (owner >= 0 && __instance != null) CancerItems.MakeToxicSmoke(__instance.gameObject, owner);
        }
    }

    /// <summary>
    /// İşaretli füze çarpınca nükleer patlama; kuvvet alanı, ip ve elde tutulma hariç.
    /// </summary>
    [HarmonyPatch(typeof(Missile), "OnCollide")]
    internal static class Patch_Missile_Nuke
    {
        /// <summary>
        /// The value -2 means the layers are not looked up yet, since NameToLayer returns -1 for an
        /// unknown name.
        /// </summary>
        private static int affector = -2, rope;
        private static void Prefix(Missile __instance, CollisionInformation collision)
        {
            if (__instance == null || __instance.GetComponent<RadioactiveMark>() == null) return;
            if (affector == -2)
            {
                affector = LayerMask.NameToLayer("RigidBodyAffector");
                rope = LayerMask.NameToLayer("Rope");
            }
            BoplBody body = __instance.GetComponent<BoplBody>();
            // Hits on rigid-body affectors and ropes, and any hit while the missile is held, leave
            // it armed.
            if (collision.layer == affector || collision.layer == rope || (body != null && body.IsBeingHeld())) return;
            FixTransform ft = __instance.GetComponent<FixTransform>();
            // Blow's Used flag keeps later collisions from firing a second time.
            CancerItems.Blow(__instance.gameObject, ft.position, ft.Scale);
        }
    }

    /// <summary>
    /// Cancerli ok yapışkan plakaya saplanınca plakaya radyoaktif leke düşer (RadZones.Stain).
    /// </summary>
    [HarmonyPatch(typeof(Arrow), "OnCollide")]
    internal static class Patch_Arrow_Radioactive
    {
        /// <summary>
        /// Reads and writes the private hasLanded field of an Arrow.
        /// </summary>
        private static readonly AccessTools.FieldRef<Arrow, bool> landedRef = AccessTools.FieldRefAccess<Arrow, bool>("hasLanded");

        /// <summary>
        /// Arrows that have already landed run normally. When PiercingArrows handles the hit,
        /// returning false skips the original OnCollide entirely. Otherwise an unused arrow mark
        /// goes to the postfix through __state.
        /// </summary>
        private static bool Prefix(Arrow __instance, CollisionInformation collision, out RadioactiveMark __state)
        {
            __state = null;
            if (__instance == null || landedRef(__instance)) return true;
            if (PiercingArrows.TryDrillOnCollide(__instance, collision)) return false;
            RadioactiveMark m = __instance.GetComponent<RadioactiveMark>();
            if (m != null && m.What == RadioactiveMark.Kind.Arrow && !m.Used) __state = m;
            return true;
        }

        private static void Postfix(Arrow __instance, CollisionInformation collision, RadioactiveMark __state)
        {
            // Only a hit that made the arrow land during this OnCollide counts. The mark is
            // consumed on landing even when the surface is not a sticky platform.
            if (__state == null || !landedRef(__instance)) return;
            __state.Used = true;
            FixTransform ft = collision.colliderPP.fixTrans;
            StickyRoundedRectangle sticky = ft != null && !ft.IsDestroyed ? ft.GetComponent<StickyRoundedRectangle>() : null;
            if (sticky == null) return;
            RadZones.Stain(sticky, collision.contactPoint, __state.Owner,
                CancerTuning.ArrowStainRadius, CancerTuning.ArrowStainLife);
            CancerItems.DebugArrowStains++;
        }
    }

    /// <summary>
    /// Cancerli tesla oyuncuyu öldürmez; bunun yerine oyuncuya radyasyon maruziyeti uygular.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCollision), "KillPlayerOnCollision")]
    internal static class Patch_PlayerCollision_RadioactiveTesla
    {
        private static readonly AccessTools.FieldRef<PlayerCollision, IPlayerIdHolder> holderRef
            = AccessTools.FieldRefAccess<PlayerCollision, IPlayerIdHolder>("playerIdHolder");

        /// <summary>
        /// When no Tesla mark exists, TeslaLive lets every call skip the lookups. Returning false
        /// with __result set to false skips the original kill and reports no kill.
        /// </summary>
        private static bool Prefix(PlayerCollision __instance, CollisionInformation collision, ref bool __result)
        {
            if (RadioactiveMark.TeslaLive <= 0) return true;
            FixTransform ft = collision.colliderPP.fixTrans;
            if (ft == null || ft.IsDestroyed) return true;
            // The parent lookup finds the mark when the touching collider is a child of the marked
            // piece.
            RadioactiveMark m = ft.GetComponent<RadioactiveMark>() ?? ft.GetComponentInParent<RadioactiveMark>();
            if (m == null || m.What != RadioactiveMark.Kind.Tesla) return true;
            IPlayerIdHolder holder = holderRef(__instance);
            // The player is exposed with the tesla mark's owner as the source.
            if (holder != null) Exposure.Expose(holder.GetPlayerId(), m.Owner, CancerTuning.TeslaExposure,
                Exposure.Source.Tesla);
            CancerItems.DebugTeslaSaves++;
            __result = false;
            return false;
        }
    }
}
