// Stand-in for the game's own assembly: abilities. Each player holds one object per ability slot,
// cloned from the ability list's stock entries; pressing the slot's button wakes it and it runs
// until it is done (a gun fires when the button is let go, a thrower throws, the rock form rolls
// for a while), then it goes to sleep and its cooldown starts.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public interface IAbilityComponent { }

public interface IGun
{
    void Shoot(Vec2 firepoint, Vec2 direction, ref bool hasFired, int playerId, bool alreadyHitWater = false);
}

public class Ability : MonoBehaviour
{
    public Fix Cooldown = (Fix)3;
}

/// <summary>Base of an ability's object while a player uses it.</summary>
public class AbilityMonoBehaviour : SimBehaviour, IAbilityComponent
{
    internal SlimeController user;
    internal int slot;
    /// <summary>Where the user points, kept from the last time the stick was pushed.</summary>
    protected Vec2 aim = Vec2.right;

    protected Player User => PlayerHandler.Get().GetPlayer(user.playerNumber);
    protected FixTransform Ft => GetComponent<FixTransform>();

    public virtual void OnEnterAbility() { }

    protected void Aim()
    {
        Vec2 stick = Vec2.NormalizedSafe(User.stick);
        if (stick != Vec2.zero) aim = stick;
    }

    protected PlayerInfo NewInfo() => new PlayerInfo { playerId = user.playerNumber, AbilityButtonUsedIndex012 = slot };

    protected bool Released(PlayerInfo info) => !User.AbilityButtonIsDown(info.AbilityButtonUsedIndex012);
}

/// <summary>A gun held in front of the player: it aims with the stick and shoots when the button is let go.</summary>
public class GunTransform : AbilityMonoBehaviour
{
    public Vec2 FirepointOffset = new Vec2((Fix)1.2, Fix.Zero);
    private bool hasFired;
    private Player player;
    private PlayerInfo playerInfo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnEnterAbility()
    {
        player = User;
        playerInfo = NewInfo();
        hasFired = false;
        Hold();
    }

    private void Hold()
    {
        Aim();
        Ft.position = user.body.position;
        Ft.rotation = Fix.Atan2(aim.y, aim.x);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        Hold();
        if (!hasFired && !player.AbilityButtonIsDown(playerInfo.AbilityButtonUsedIndex012))
        {
            Vec2 firepoint = Ft.position + Ft.right * FirepointOffset.x + Ft.up * FirepointOffset.y;
            GetComponent<IGun>()?.Shoot(firepoint, aim, ref hasFired, playerInfo.playerId);
        }
        if (hasFired) user.ExitAbility();
    }
}

/// <summary>The stock grow ray: the first player along the shot grows by half.</summary>
public class ShootScaleChange : MonoBehaviour, IGun
{
    public void Shoot(Vec2 firepoint, Vec2 direction, ref bool hasFired, int playerId, bool alreadyHitWater = false)
    {
        hasFired = true;
        RaycastInformation hit = DetPhysics.Get().RaycastToClosest(firepoint, Vec2.NormalizedSafe(direction), (Fix)40, 1 << LayerMask.NameToLayer("Player"));
        IPlayerIdHolder target = hit ? hit.pp.fixTrans.GetComponent<IPlayerIdHolder>() : null;
        Player p = target != null ? PlayerHandler.Get().GetPlayer(target.GetPlayerId()) : null;
        if (p != null) p.Scale *= (Fix)1.5;
    }
}

/// <summary>Throws a copy of an item when the button is let go.</summary>
public abstract class Thrower : AbilityMonoBehaviour
{
    private static readonly Fix ThrowSpeed = (Fix)16;
    private PlayerInfo info;

    protected abstract BoplBody Prefab { get; }

    public override void OnEnterAbility() => info = NewInfo();

    public override void UpdateSim(Fix simDeltaTime)
    {
        Ft.position = user.body.position;
        Aim();
        if (!Released(info)) return;
        BoplBody item = FixTransform.InstantiateFixed(Prefab, user.body.position + aim * (Fix)1.2);
        Item owned = item.GetComponent<Item>();
        if (owned != null) owned.OwnerId = info.playerId;
        item.StartVelocity = aim * ThrowSpeed;
        user.ExitAbility();
    }
}

public class ThrowItem : Thrower
{
    public BoplBody GrenadePrefab;
    protected override BoplBody Prefab => GrenadePrefab;
}

public class ThrowItem2 : Thrower
{
    public BoplBody ItemPrefab;
    protected override BoplBody Prefab => ItemPrefab;
}

/// <summary>Lifts a boulder and hurls it when the button is let go.</summary>
public class MachoThrow2 : AbilityMonoBehaviour
{
    private static readonly Fix ThrowSpeed = (Fix)22;
    public Boulder boulderPrefab;
    private PlayerInfo playerInfo;

    public override void OnEnterAbility() => playerInfo = NewInfo();

    public override void UpdateSim(Fix simDeltaTime)
    {
        Ft.position = user.body.position;
        Aim();
        if (!Released(playerInfo)) return;
        Fire();
        user.ExitAbility();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fire()
    {
        Boulder boulder = FixTransform.InstantiateFixed(boulderPrefab, user.body.position + aim * (Fix)2.5 + Vec2.up);
        boulder.Drop();
        boulder.hitbox.velocity = aim * ThrowSpeed;
    }
}

/// <summary>The rock form: the player hides inside a bouncing rock for a while, then climbs out.</summary>
public class BounceBall : AbilityMonoBehaviour, IPlayerIdHolder
{
    private static readonly Fix Duration = (Fix)3, ExitTime = (Fix)0.3;
    public BoplBody rockClonePrefab;
    public bool IsExiting;
    private Fix time;

    public int GetPlayerId() => user != null ? user.playerNumber : -1;

    public override void OnEnterAbility()
    {
        time = Fix.Zero;
        IsExiting = false;
        Aim();
        BoplBody body = GetComponent<BoplBody>();
        body.position = user.body.position;
        body.velocity = user.body.selfImposedVelocity + aim * (Fix)8;
        GetComponent<DPhysicsCircle>().Scale = User.Scale;
        user.gameObject.SetActive(false);
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        time += simDeltaTime;
        IsExiting = time >= Duration - ExitTime;
        User.Position = Ft.position;
        if (time >= Duration) user.ExitAbility();
    }
}

public class NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;

    public NamedSprite(string name, Sprite sprite, GameObject associatedGameObject)
    {
        this.name = name; this.sprite = sprite; this.associatedGameObject = associatedGameObject;
    }
}

public class NamedSpriteList
{
    public List<NamedSprite> sprites = new List<NamedSprite>();
}

/// <summary>Holds the game's ability list: the stock abilities, and any that are added.</summary>
public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public NamedSpriteList abilityIcons = new NamedSpriteList();
}

/// <summary>Plays the game's own named sounds; what it was asked to play can be read back.</summary>
public class AudioManager
{
    private static AudioManager instance;
    public readonly List<string> played = new List<string>();

    public static AudioManager Get() => instance;
    internal static void Create() => instance ??= new AudioManager();

    public void Play(string soundName) => played.Add(soundName);
}
