// Stand-in for the game's own assembly: its start and its levels. Boot makes the world (physics,
// players, sounds, camera, layers) and the stock ability list with the prefabs they use; a level
// places platforms, players and items; Step runs one fixed step of the game and one engine frame.
// The game's art is not here: every sprite is a blank placeholder of a colour.
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

public static class Match
{
    private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

    /// <summary>Starts the game once: the world's singletons and the stock abilities.</summary>
    public static void Boot()
    {
        if (SteamManager.instance != null) return;
        LayerMask.Declare("Default", "wall", "Player", "item", "Projectile", "Smoke", "LethalTerrain", "NonLethalTerrain", "Explosion", "RigidBodyAffector", "Rope", "spell");
        SortingLayer.Declare("background", "Default", "effect", "explosion");
        new GameObject("DetPhysics").AddComponent<DetPhysics>();
        PlayerHandler.Create();
        AudioManager.Create();
        Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
        SteamManager.instance = new GameObject("SteamManager").AddComponent<SteamManager>();

        Explosion explosion = Prefab("Explosion", "Explosion", Circle(2)).AddComponent<Explosion>();
        GameObject grenade = Prefab("Grenade", "item", Body(), Circle((Fix)0.35), typeof(Item), typeof(Grenade));
        grenade.AddComponent<GrenadeExplode>().explosion = explosion;
        FlammableSmoke smoke = Prefab("Smoke", "Smoke", Circle((Fix)1.2)).AddComponent<FlammableSmoke>();
        GameObject smokeGrenade = Prefab("SmokeGrenade", "item", Body(), Circle((Fix)0.35), typeof(Item), typeof(Grenade));
        smokeGrenade.AddComponent<SmokeGrenadeExplode2>().smokePrefab = smoke;
        GameObject mine = Prefab("Mine", "item", Body(), Circle((Fix)0.4), typeof(Item));
        mine.AddComponent<Mine>().explosion = explosion;
        GameObject missile = Prefab("Missile", "Projectile", Body(Fix.Zero), BoxOf((Fix)0.25, (Fix)0.6), typeof(Projectile));
        missile.AddComponent<Missile>().explosion = explosion;
        Prefab("Arrow", "Projectile", Body(), Circle((Fix)0.2), typeof(Projectile), typeof(Arrow));
        Prefab("SparkNode", "NonLethalTerrain", Circle((Fix)0.3), typeof(SimpleSparkNode));
        Prefab("Lightning", "LethalTerrain", BoxOf(Fix.One, (Fix)0.15), typeof(StretchableLightning));
        Prefab("Spike", "LethalTerrain", BoxOf((Fix)0.3, Fix.One), typeof(SpikeAttack));
        Prefab("RocketEngine", "NonLethalTerrain", BoxOf((Fix)0.4, (Fix)0.6), typeof(RocketEngine));
        GameObject hole = Prefab("BlackHole", "RigidBodyAffector", Circle(Fix.One));
        hole.AddComponent<BlackHole>().dCircle = hole.GetComponent<DPhysicsCircle>();
        GameObject boulder = Prefab("Boulder", "wall", Body());
        Platform(boulder, new Vec2((Fix)0.6, (Fix)0.6), (Fix)0.4);
        boulder.AddComponent<Boulder>().hitbox = boulder.GetComponent<DPhysicsRoundedRect>();
        GameObject rockClone = Prefab("RockClone", "item", Body(), Circle((Fix)0.75));

        Stock("Grow", Ability(typeof(GunTransform), typeof(ShootScaleChange)));
        Stock("Grenade", Ability(typeof(ThrowItem2))).GetComponent<ThrowItem2>().ItemPrefab = grenade.GetComponent<BoplBody>();
        Stock("Smoke", Ability(typeof(ThrowItem2))).GetComponent<ThrowItem2>().ItemPrefab = smokeGrenade.GetComponent<BoplBody>();
        Stock("Mine", Ability(typeof(ThrowItem))).GetComponent<ThrowItem>().GrenadePrefab = mine.GetComponent<BoplBody>();
        Stock("Macho", Ability(typeof(MachoThrow2))).GetComponent<MachoThrow2>().boulderPrefab = boulder.GetComponent<Boulder>();
        GameObject rock = Stock("Rock", Ability(Body(), Circle((Fix)0.75), typeof(BounceBall), typeof(PlayerCollision)));
        rock.layer = LayerMask.NameToLayer("Player");
        rock.GetComponent<BounceBall>().rockClonePrefab = rockClone.GetComponent<BoplBody>();
        rock.GetComponent<PlayerCollision>().Init(rock.GetComponent<BounceBall>());
    }

    private static object Body() => Body(Fix.One);
    private static object Body(Fix gravity) => (System.Action<GameObject>)(go => go.AddComponent<BoplBody>().gravityScale = gravity);
    private static object Circle(Fix radius) => (System.Action<GameObject>)(go => go.AddComponent<DPhysicsCircle>().radius = radius);
    private static object BoxOf(Fix hx, Fix hy) => (System.Action<GameObject>)(go => go.AddComponent<DPhysicsBox>().extents = new Vec2(hx, hy));
    private static object[] Ability(params object[] parts) => parts;

    /// <summary>An item's template, which a level can spawn by name.</summary>
    private static GameObject Prefab(string name, string layer, params object[] parts) => prefabs[name] = Make(name, layer, parts);

    /// <summary>An inactive template: a posed object on a layer with its parts, and a blank sprite.</summary>
    private static GameObject Make(string name, string layer, object[] parts)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<FixTransform>();
        go.AddComponent<SpriteRenderer>().sprite = Blank(name.GetHashCode());
        foreach (object part in parts)
        {
            if (part is System.Type t) go.AddComponent(t);
            else ((System.Action<GameObject>)part)(go);
        }
        return go;
    }

    private static GameObject Stock(string name, object[] parts)
    {
        GameObject go = Make(name, "Default", parts);
        go.AddComponent<Ability>();
        SteamManager.instance.abilityIcons.sprites.Add(new NamedSprite(name, Blank(name.GetHashCode()), go));
        return go;
    }

    /// <summary>A blank square sprite, one unit wide, in a colour picked from the seed.</summary>
    private static Sprite Blank(int seed)
    {
        var tex = new Texture2D(8, 8);
        var px = new Color[64];
        Color c = new Color((seed & 255) / 255f, (seed >> 8 & 255) / 255f, (seed >> 16 & 255) / 255f);
        for (int i = 0; i < px.Length; i++) px[i] = c;
        tex.SetPixels(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 8f);
    }

    /// <summary>Makes the object a platform: a rounded rect whose outline players stick to.</summary>
    private static void Platform(GameObject go, Vec2 extents, Fix radius)
    {
        DPhysicsRoundedRect rr = go.AddComponent<DPhysicsRoundedRect>();
        rr.SetExtents(extents);
        rr.radius = radius;
        go.AddComponent<StickyRoundedRectangle>().rr = rr;
        go.GetComponent<SpriteRenderer>().drawMode = SpriteDrawMode.Sliced;
        go.GetComponent<StickyRoundedRectangle>().UpdateBounds();
    }

    /// <summary>Clears the last level and sets the new one's water (or space).</summary>
    public static void BeginLevel(LevelType type, Fix waterHeight)
    {
        Boot();
        Updater.PreLevelLoad();
        EngineLoop.RunFrame(0f);
        Constants.leveltype = type;
        Constants.WATER_HEIGHT = waterHeight;
    }

    /// <summary>A platform of this half size, held at its home by its body.</summary>
    public static StickyRoundedRectangle AddPlatform(Vec2 center, Vec2 halfSize, Fix radius)
    {
        var go = new GameObject("Platform");
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("wall");
        go.AddComponent<FixTransform>().position = center;
        go.AddComponent<SpriteRenderer>().sprite = Blank(7);
        BoplBody body = go.AddComponent<BoplBody>();
        body.isKinematic = true;
        body.gravityScale = Fix.Zero;
        // A solid slab: its mass is its area, and it turns as hard as a rectangle of that size.
        Fix mass = (Fix)4 * halfSize.x * halfSize.y;
        body.inverseMass = Fix.One / mass;
        body.inverseMomentOfInertia = (Fix)3 / (mass * (halfSize.x * halfSize.x + halfSize.y * halfSize.y));
        Platform(go, halfSize - new Vec2(radius, radius), radius);
        go.AddComponent<AnimateVelocity>().HomePosition = center;
        go.AddComponent<ShakablePlatform>();
        go.AddComponent<ResizablePlatform>();
        go.SetActive(true);
        return go.GetComponent<StickyRoundedRectangle>();
    }

    /// <summary>A player with the abilities of these names in its slots, standing where it lands.</summary>
    public static Player AddPlayer(int id, Vec2 at, params string[] abilityNames)
    {
        Color colour = Color.HSVToRGB(id * 0.27f, 0.8f, 0.9f);
        var material = new Material(Shader.Find("Player"));
        foreach (string prop in new[] { "_ShadowColor", "_MainColor", "_ReflectionColour" }) material.SetColor(Shader.PropertyToID(prop), colour);
        var player = new Player { Id = id, Position = at, Color = material };
        PlayerHandler.Get().PlayerList().Add(player);

        var go = new GameObject("Player" + id);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("Player");
        go.AddComponent<FixTransform>().position = at;
        go.AddComponent<PlayerBody>();
        go.AddComponent<PlayerPhysics>();
        go.AddComponent<PlayerCollision>();
        go.AddComponent<DPhysicsCircle>().radius = (Fix)0.75;
        SlimeController slime = go.AddComponent<SlimeController>();
        var bodyArt = new GameObject("Body");
        bodyArt.transform.SetParent(go.transform, false);
        SpriteRenderer ren = bodyArt.AddComponent<SpriteRenderer>();
        ren.sprite = Blank(id);
        ren.sharedMaterial = material;

        var slots = new List<AbilityMonoBehaviour>();
        var indicators = new List<AbilityReadyIndicator>();
        foreach (string name in abilityNames)
        {
            NamedSprite entry = SteamManager.instance.abilityIcons.sprites.Find(s => s.name == name);
            GameObject ability = Object.Instantiate(entry.associatedGameObject);
            ability.name = name;
            slots.Add(ability.GetComponent<AbilityMonoBehaviour>());
            var indicator = new GameObject("Indicator");
            indicator.transform.SetParent(go.transform, false);
            indicator.transform.localPosition = new Vector3(indicators.Count - 1f, 1.6f, 0f);
            indicator.AddComponent<SpriteRenderer>().sprite = entry.sprite;
            indicators.Add(indicator.AddComponent<AbilityReadyIndicator>());
        }
        slime.AbilityReadyIndicators = indicators.ToArray();
        slime.Init(id, slots, ren);
        go.SetActive(true);
        return player;
    }

    /// <summary>An item or hazard of this prefab, owned by a player, at a point, moving at a velocity.</summary>
    public static GameObject Spawn(string prefab, Vec2 at, int owner, Vec2 velocity)
    {
        FixTransform ft = FixTransform.InstantiateFixed(prefabs[prefab].GetComponent<FixTransform>(), at);
        GameObject go = ft.gameObject;
        if (go.GetComponent<BoplBody>() is BoplBody body)
        {
            body.StartVelocity = velocity;
            if (velocity != Vec2.zero) body.up = Vec2.NormalizedSafe(velocity);
        }
        if (go.GetComponent<Item>() is Item item) item.OwnerId = owner;
        if (go.GetComponent<Projectile>() is Projectile shot) shot.PlayerOwnerId = owner;
        if (go.GetComponent<SimpleSparkNode>() is SimpleSparkNode node) node.ownerId = owner;
        if (go.GetComponent<SpikeAttack>() is SpikeAttack spike) { spike.ownerId = owner; ft.rotation = Fix.Pi; }
        if (go.GetComponent<BlackHole>() is BlackHole hole) { hole.OwnerId = owner; hole.SetMass(hole.GetMass()); }
        if (go.GetComponent<Boulder>() is Boulder boulder) boulder.Drop();
        if (go.GetComponent<RocketEngine>() is RocketEngine engine)
        {
            engine.ownerId = owner;
            StickyRoundedRectangle platform = NearestPlatform(at);
            engine.Attach(platform, platform.LocalPlayerPosFromPos(at, Fix.Zero));
        }
        return go;
    }

    /// <summary>A tesla: two spark nodes of a player with lightning between them.</summary>
    public static StretchableLightning AddTesla(Vec2 a, Vec2 b, int owner)
    {
        SimpleSparkNode from = Spawn("SparkNode", a, owner, Vec2.zero).GetComponent<SimpleSparkNode>();
        SimpleSparkNode to = Spawn("SparkNode", b, owner, Vec2.zero).GetComponent<SimpleSparkNode>();
        StretchableLightning bolt = Spawn("Lightning", a, owner, Vec2.zero).GetComponent<StretchableLightning>();
        bolt.from = from; bolt.to = to;
        bolt.Span(a, b);
        return bolt;
    }

    private static StickyRoundedRectangle NearestPlatform(Vec2 at)
    {
        StickyRoundedRectangle best = null;
        Fix bestDist = Fix.MaxValue;
        foreach (StickyRoundedRectangle p in Object.FindObjectsOfType<StickyRoundedRectangle>())
        {
            Fix d = Vec2.Magnitude(p.GetClosestPoint(at) - at);
            if (d < bestDist) { best = p; bestDist = d; }
        }
        return best;
    }

    /// <summary>One fixed step of the game, then one engine frame of the same length.</summary>
    public static void Step()
    {
        Updater.TickSimulation(GameTime.FixedTimeStep);
        EngineLoop.RunFrame((float)GameTime.FixedTimeStep);
    }
}
