// Stand-in for the game's own assembly: players. A Player holds what the match knows of one (id,
// life, position, size, input); its SlimeController is the body in the world, which moves through
// PlayerPhysics (sticking to platforms, walking along them, jumping, falling), enters and leaves its
// abilities, and dies through PlayerCollision.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// Each step, SlimeController.UpdateSim looks up its Player through the PlayerHandler singleton and
/// counts down the three ability cooldowns. It then starts an ability on a newly pressed button, or
/// else walks, steers or jumps through PlayerPhysics. After that, PlayerPhysics.Step either carries
/// the body along a platform or drops it under gravity until it lands, and the new position is
/// copied back to the Player. Init must run first, since it hands the controller to PlayerPhysics
/// and PlayerCollision as their IPlayerIdHolder. A fall below the water or camera floor, or past
/// the side blast zone, goes through PlayerCollision.killPlayer. That call marks the Player dead,
/// records the killer and destroys that player's controller and ability objects.
/// </summary>
public interface IPlayerIdHolder
{
    int GetPlayerId();
}

public enum CauseOfDeath { UNKNOWN }

public class Player
{
    public int Id;
    public bool IsAlive = true;
    /// <summary>Who was credited with this player's death, or -1.</summary>
    public int KilledBy = -1;
    public Vec2 Position;
    public Fix Scale = Fix.One;
    public Material Color;
    public bool isProtectedFromTimeStop;

    // The player's input, as the input system leaves it before each step.
    public Vec2 stick;
    public readonly bool[] abilityButtons = new bool[3];
    private int jumpTick = -1;

    public bool AbilityButtonIsDown(int index) => abilityButtons[index];

    /// <summary>Presses jump for the next step.</summary>
    public void PressJump() => jumpTick = Updater.SimulationTicks + 1;

    public bool jumpButton_PressedThisFrame() => jumpTick == Updater.SimulationTicks;
}

public class PlayerHandler
{
    private static PlayerHandler instance;
    private readonly List<Player> players = new List<Player>();

    public static PlayerHandler Get() => instance;
    internal static void Create() => instance ??= new PlayerHandler();

    public List<Player> PlayerList() => players;
    public Player GetPlayer(int id) => players.Find(p => p.Id == id);
}

public class PlayerInfo
{
    public int playerId;
    public int AbilityButtonUsedIndex012;
}

/// <summary>A player's body: its own velocity from moving and jumping, and what outside forces add.</summary>
public class PlayerBody : MonoBehaviour
{
    public Vec2 selfImposedVelocity;
    public Vec2 externalVelocity;

    public Vec2 position { get => GetComponent<FixTransform>().position; set => GetComponent<FixTransform>().position = value; }
}

public class PlayerPhysics : MonoBehaviour
{
    private static readonly Fix BaseRadius = (Fix)0.75;
    public Fix Speed = (Fix)14;
    public Fix accel = (Fix)90;
    public Fix airAccel = (Fix)40;
    public Fix jumpStrength = (Fix)22;
    public Fix radius = BaseRadius;
    private IPlayerIdHolder playerIdHolder;
    private StickyRoundedRectangle ground;
    private Fix arc, groundSpeed;
    private int ungroundTicks;

    private PlayerBody Body => GetComponent<PlayerBody>();
    private static Fix Dt => GameTime.FixedTimeStep;

    internal void Init(IPlayerIdHolder holder) => playerIdHolder = holder;

    public bool IsGrounded() => ground != null && !ground.IsDestroyed && ground.rr != null && ground.rr.isActiveAndEnabled;

    public StickyRoundedRectangle getAttachedGround() => IsGrounded() ? ground : null;

    /// <summary>The way along the ground that the stick's right pushes, clockwise around the platform.</summary>
    private Vec2 Tangent()
    {
        Vec2 n = ground.currentNormal(Body.position);
        return new Vec2(n.y, -n.x);
    }

    public void UnGround(bool keepMomentum, bool blockLanding)
    {
        if (IsGrounded() && keepMomentum) Body.selfImposedVelocity = Tangent() * groundSpeed;
        ground = null;
        groundSpeed = Fix.Zero;
        if (blockLanding) ungroundTicks = 3;
    }

    /// <summary>Walking along the ground, up to Speed, at accel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move(ref Vec2 inputVector)
    {
        if (!IsGrounded()) return;
        groundSpeed = MoveTowards(groundSpeed, Vec2.Dot(inputVector, Tangent()) * Speed, accel * Dt);
    }

    /// <summary>Walking while carrying something heavy: half the pace.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MachoMove(ref Vec2 inputVector)
    {
        if (!IsGrounded()) return;
        groundSpeed = MoveTowards(groundSpeed, Vec2.Dot(inputVector, Tangent()) * Speed * Fix.Half, accel * Dt);
    }

    /// <summary>Steering in the air, up to Speed sideways, at airAccel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AirealMovement(Vec2 inputVector)
    {
        Vec2 v = Body.selfImposedVelocity;
        Body.selfImposedVelocity = new Vec2(MoveTowards(v.x, inputVector.x * Speed, airAccel * Dt), v.y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        if (!IsGrounded()) return;
        Vec2 n = ground.currentNormal(Body.position);
        Vec2 along = Tangent() * groundSpeed;
        UnGround(false, true);
        Body.selfImposedVelocity = n * jumpStrength + along;
    }

    private static Fix MoveTowards(Fix from, Fix to, Fix step)
        => Fix.Abs(to - from) <= step ? to : from + Fix.Sign(to - from) * step;

    /// <summary>One step of the body: along the ground, or falling until it lands on a platform.</summary>
    internal void Step(Fix dt, Fix scale)
    {
        radius = BaseRadius * scale;
        PlayerBody body = Body;
        if (IsGrounded() && Vec2.SqrMagnitude(body.externalVelocity) > Fix.One) UnGround(true, true);
        if (IsGrounded())
        {
            Fix circ = ground.Circumference();
            arc = (arc - groundSpeed * dt) % circ;
            if (arc < Fix.Zero) arc += circ;
            body.position = ground.PositionFromLocalPlayerPos(arc, radius);
            body.selfImposedVelocity = Tangent() * groundSpeed;
            return;
        }
        body.selfImposedVelocity += new Vec2(Fix.Zero, -DetPhysics.Gravity * dt);
        body.position += (body.selfImposedVelocity + body.externalVelocity) * dt;
        body.externalVelocity -= body.externalVelocity * Fix.Min(Fix.One, (Fix)3 * dt);
        if (ungroundTicks > 0) { ungroundTicks--; return; }
        DetPhysics det = DetPhysics.Get();
        int wall = LayerMask.NameToLayer("wall");
        for (int i = 0; i < det.roundedRects.Length; i++)
        {
            var m = new CollisionManifold();
            if (det.roundedRects.colliders[i].layer != wall
                || !PhysTools.CollisionTest(new Circle { center = body.position, radius = radius }, det.roundedRects.colliders[i], ref m)) continue;
            StickyRoundedRectangle platform = det.roundedRects.physicsParents[i].fixTrans.GetComponent<StickyRoundedRectangle>();
            if (platform == null) continue;
            ground = platform;
            arc = platform.LocalPlayerPosFromPos(body.position, radius);
            groundSpeed = Vec2.Dot(body.selfImposedVelocity, Tangent());
            body.selfImposedVelocity = body.externalVelocity = Vec2.zero;
            body.position = platform.PositionFromLocalPlayerPos(arc, radius);
            return;
        }
    }
}

public class PlayerCollision : SimBehaviour
{
    public bool IsInvulnerable;
    private IPlayerIdHolder playerIdHolder;

    internal void Init(IPlayerIdHolder holder) => playerIdHolder = holder;

    /// <summary>The game's kill: the player dies, credited to the killer. False if it could not die.</summary>
    public bool killPlayer(int idOfKiller, bool withEffects, bool quiet, CauseOfDeath causeOfDeath)
    {
        Player p = PlayerHandler.Get()?.GetPlayer(playerIdHolder.GetPlayerId());
        if (p == null || !p.IsAlive || IsInvulnerable) return false;
        p.IsAlive = false;
        p.KilledBy = idOfKiller;
        foreach (SlimeController s in Object.FindObjectsOfType<SlimeController>(true))
            if (s.playerNumber == p.Id) s.Die();
        return true;
    }

    /// <summary>Touching something lethal: its owner is credited.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KillPlayerOnCollision(CollisionInformation collision)
    {
        FixTransform other = collision.colliderPP.fixTrans;
        IPlayerIdHolder killer = other != null ? other.GetComponent<IPlayerIdHolder>() ?? other.GetComponentInParent<IPlayerIdHolder>() : null;
        Projectile shot = other != null ? other.GetComponent<Projectile>() : null;
        return killPlayer(killer?.GetPlayerId() ?? shot?.PlayerOwnerId ?? Constants.ENVIRONMENTAL_PLAYER_ID, true, false, CauseOfDeath.UNKNOWN);
    }
}

/// <summary>Shows above the head when an ability slot is ready again.</summary>
public class AbilityReadyIndicator : MonoBehaviour { }

public class SlimeController : SimBehaviour, IPlayerIdHolder
{
    public enum State { IDLE, RUN, AIR, RAGDOLL, ABILITY, BLINK_DASH, RAM_TACKLE, DASH_ATTACK }

    public int playerNumber;
    public PlayerPhysics playerPhysics;
    public PlayerBody body;
    public AbilityReadyIndicator[] AbilityReadyIndicators;
    private List<AbilityMonoBehaviour> abilities = new List<AbilityMonoBehaviour>();
    private SpriteRenderer spriteRen;
    private readonly Fix[] cooldowns = new Fix[3];
    private readonly bool[] wasDown = new bool[3];
    private int activeSlot = -1;
    private Fix ragdoll;

    public int GetPlayerId() => playerNumber;
    public PlayerCollision GetPlayerCollision() => GetComponent<PlayerCollision>();

    /// <summary>The collision that stands for the player now: its body's, or the ability form it is hidden in.</summary>
    public PlayerCollision GetActivePlayerCollision()
        => gameObject.activeSelf || activeSlot < 0 ? GetPlayerCollision() : abilities[activeSlot].GetComponent<PlayerCollision>() ?? GetPlayerCollision();

    public Material GetPlayerMaterial() => spriteRen.material;

    internal void Init(int id, List<AbilityMonoBehaviour> slots, SpriteRenderer ren)
    {
        playerNumber = id;
        playerPhysics = GetComponent<PlayerPhysics>();
        body = GetComponent<PlayerBody>();
        abilities = slots;
        spriteRen = ren;
        playerPhysics.Init(this);
        GetComponent<PlayerCollision>().Init(this);
    }

    public State getCurrentState()
    {
        if (ragdoll > Fix.Zero) return State.RAGDOLL;
        if (activeSlot >= 0) return State.ABILITY;
        if (!playerPhysics.IsGrounded()) return State.AIR;
        return Vec2.SqrMagnitude(body.selfImposedVelocity) > (Fix)0.01 ? State.RUN : State.IDLE;
    }

    /// <summary>Throws the player limp for a while.</summary>
    public void ApplyRagDoll(Fix time, Vec2 velocity, bool unground, bool overrideVelocity, Object cause = null)
    {
        if (unground) playerPhysics.UnGround(false, true);
        body.selfImposedVelocity = overrideVelocity ? velocity : body.selfImposedVelocity + velocity;
        ragdoll = time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        Player p = PlayerHandler.Get().GetPlayer(playerNumber);
        if (p == null || !p.IsAlive) return;
        for (int i = 0; i < 3; i++)
        {
            if (cooldowns[i] > Fix.Zero) cooldowns[i] -= simDeltaTime;
            if (AbilityReadyIndicators != null && i < AbilityReadyIndicators.Length)
                AbilityReadyIndicators[i].gameObject.SetActive(cooldowns[i] <= Fix.Zero);
        }
        Vec2 input = p.stick;
        if (ragdoll > Fix.Zero) ragdoll -= simDeltaTime;
        else if (activeSlot < 0)
        {
            for (int i = 0; i < 3 && activeSlot < 0; i++)
                if (p.AbilityButtonIsDown(i) && !wasDown[i] && cooldowns[i] <= Fix.Zero && i < abilities.Count && abilities[i] != null)
                    EnterAbility(i);
            if (activeSlot < 0)
            {
                if (playerPhysics.IsGrounded()) playerPhysics.Move(ref input);
                else playerPhysics.AirealMovement(input);
                if (p.jumpButton_PressedThisFrame()) playerPhysics.Jump();
            }
        }
        else if (abilities[activeSlot] is MachoThrow2 && playerPhysics.IsGrounded()) playerPhysics.MachoMove(ref input);
        for (int i = 0; i < 3; i++) wasDown[i] = p.AbilityButtonIsDown(i);
        if (!gameObject.activeSelf) return;
        playerPhysics.Step(simDeltaTime, p.Scale);
        GetComponent<DPhysicsCircle>().Scale = p.Scale;
        GetComponent<FixTransform>().Scale = p.Scale;
        p.Position = body.position;
        if (p.IsAlive) OutOfBounds(p);
    }

    /// <summary>Falling into the water, or out past the blast zone, kills.</summary>
    private void OutOfBounds(Player p)
    {
        Vec2 at = body.position;
        bool gone = Constants.isSpaceLevel ? at.y < SceneBounds.Camera_YMin - (Fix)10 : at.y < Constants.WATER_HEIGHT - playerPhysics.radius;
        if (gone || at.x < SceneBounds.BlastZone_XMin || at.x > SceneBounds.BlastZone_XMax)
            GetPlayerCollision().killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, true, false, CauseOfDeath.UNKNOWN);
    }

    private void EnterAbility(int slot)
    {
        AbilityMonoBehaviour a = abilities[slot];
        activeSlot = slot;
        a.user = this;
        a.slot = slot;
        a.GetComponent<FixTransform>().position = body.position;
        a.gameObject.SetActive(true);
        a.OnEnterAbility();
    }

    /// <summary>The ability is done: it goes away, its cooldown starts, and a hidden player comes back where it is.</summary>
    internal void ExitAbility()
    {
        if (activeSlot < 0) return;
        AbilityMonoBehaviour a = abilities[activeSlot];
        Ability ability = a.GetComponent<Ability>();
        cooldowns[activeSlot] = ability != null ? ability.Cooldown : Fix.Zero;
        activeSlot = -1;
        if (!gameObject.activeSelf)
        {
            body.position = a.GetComponent<FixTransform>().position;
            body.selfImposedVelocity = Vec2.zero;
            playerPhysics.UnGround(false, false);
            gameObject.SetActive(true);
        }
        a.gameObject.SetActive(false);
    }

    internal void Die()
    {
        if (IsDestroyed) return;
        foreach (AbilityMonoBehaviour a in abilities) if (a != null) Updater.DestroyFix(a.gameObject);
        Updater.DestroyFix(gameObject);
    }
}
