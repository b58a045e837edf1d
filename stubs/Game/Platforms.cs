// Stand-in for the game's own assembly: platforms. A platform is a rounded rect that players stick
// to anywhere on its outline; positions along the outline are arc lengths, counter-clockwise from
// the bottom of its right edge. Its body is pulled back to a home pose and can be shaken.
using BoplFixedMath;
using UnityEngine;

public class StickyRoundedRectangle : SimBehaviour
{
    public DPhysicsRoundedRect rr;
    public PlatformType platformType;
    public int pickupPlayerFrames;

    private void Shape(out Vec2 c, out Vec2 ax, out Vec2 ay, out Fix hx, out Fix hy, out Fix r)
    {
        RoundedRect s = rr.Compile();
        c = s.box.center; r = s.radius;
        hx = Vec2.Magnitude(s.box.right); hy = Vec2.Magnitude(s.box.up);
        ax = rr.right; ay = rr.up;
    }

    public Fix Circumference()
    {
        Shape(out _, out _, out _, out Fix hx, out Fix hy, out Fix r);
        return (Fix)4 * (hx + hy) + Fix.PiTimes2 * r;
    }

    /// <summary>The outline point nearest to p, its outward normal and its arc length.</summary>
    private void Nearest(Vec2 p, out Vec2 point, out Vec2 normal, out Fix arc)
    {
        Shape(out Vec2 c, out Vec2 ax, out Vec2 ay, out Fix hx, out Fix hy, out Fix r);
        Vec2 d = p - c;
        Fix lx = Vec2.Dot(d, ax), ly = Vec2.Dot(d, ay);
        Fix qx = Fix.Clamp(lx, -hx, hx), qy = Fix.Clamp(ly, -hy, hy);
        Vec2 n = Vec2.NormalizedSafe(new Vec2(lx - qx, ly - qy));
        if (n == Vec2.zero)
        {
            // Inside the inner box: out through the nearest face.
            if (hx - Fix.Abs(lx) < hy - Fix.Abs(ly)) { n = new Vec2(Fix.Sign(lx) == Fix.Zero ? Fix.One : Fix.Sign(lx), Fix.Zero); qx = hx * n.x; }
            else { n = new Vec2(Fix.Zero, Fix.Sign(ly) == Fix.Zero ? Fix.One : Fix.Sign(ly)); qy = hy * n.y; }
        }
        Fix quarter = Fix.Pi / (Fix)2 * r;
        Fix a = Fix.Atan2(n.y, n.x);
        if (a < Fix.Zero) a += Fix.PiTimes2;
        bool atX = Fix.Abs(qx) == hx, atY = Fix.Abs(qy) == hy;
        if (atX && atY && n.x != Fix.Zero && n.y != Fix.Zero)
        {
            // A corner: the arc runs with the normal's angle.
            int k = n.x > Fix.Zero ? (n.y > Fix.Zero ? 0 : 3) : (n.y > Fix.Zero ? 1 : 2);
            Fix before = k == 0 ? hy * (Fix)2 : k == 1 ? hy * (Fix)2 + quarter + hx * (Fix)2 : k == 2 ? hy * (Fix)4 + quarter * (Fix)2 + hx * (Fix)2 : hy * (Fix)4 + quarter * (Fix)3 + hx * (Fix)4;
            arc = before + (a - Fix.Pi / (Fix)2 * (Fix)k) * r;
        }
        else if (n.x > Fix.Zero && Fix.Abs(n.y) < Fix.Half) arc = qy + hy;
        else if (n.y > Fix.Zero) arc = hy * (Fix)2 + quarter + (hx - qx);
        else if (n.x < Fix.Zero) arc = hy * (Fix)2 + quarter * (Fix)2 + hx * (Fix)2 + (hy - qy);
        else arc = hy * (Fix)4 + quarter * (Fix)3 + hx * (Fix)2 + (qx + hx);
        normal = ax * n.x + ay * n.y;
        point = c + ax * qx + ay * qy + normal * r;
    }

    public Vec2 GetClosestPoint(Vec2 worldPos) { Nearest(worldPos, out Vec2 p, out _, out _); return p; }

    public Vec2 currentNormal(Vec2 point) { Nearest(point, out _, out Vec2 n, out _); return n; }

    public Fix LocalPlayerPosFromPos(Vec2 worldPos, Fix offset) { Nearest(worldPos, out _, out _, out Fix arc); return arc; }

    /// <summary>The world point at this arc length, offset out along the normal.</summary>
    public Vec2 PositionFromLocalPlayerPos(Fix localPos, Fix offset)
    {
        Shape(out Vec2 c, out Vec2 ax, out Vec2 ay, out Fix hx, out Fix hy, out Fix r);
        Fix circ = Circumference();
        Fix s = circ > Fix.Zero ? localPos % circ : Fix.Zero;
        if (s < Fix.Zero) s += circ;
        Fix quarter = Fix.Pi / (Fix)2 * r;
        Fix[] seg = { hy * (Fix)2, quarter, hx * (Fix)2, quarter, hy * (Fix)2, quarter, hx * (Fix)2, quarter };
        int i = 0;
        while (i < 7 && s > seg[i]) { s -= seg[i]; i++; }
        Fix lx, ly; Vec2 n;
        switch (i)
        {
            case 0: lx = hx; ly = -hy + s; n = Vec2.right; break;
            case 2: lx = hx - s; ly = hy; n = Vec2.up; break;
            case 4: lx = -hx; ly = hy - s; n = Vec2.left; break;
            case 6: lx = -hx + s; ly = -hy; n = Vec2.down; break;
            default:
                Fix a = Fix.Pi / (Fix)2 * (Fix)(i / 2) + (r > Fix.Zero ? s / r : Fix.Zero);
                n = new Vec2(a);
                lx = i == 1 || i == 7 ? hx : -hx; ly = i == 1 || i == 3 ? hy : -hy;
                break;
        }
        Vec2 wn = ax * n.x + ay * n.y;
        return c + ax * lx + ay * ly + wn * (r + offset);
    }

    /// <summary>After a change of shape, the sprite takes the collider's size again.</summary>
    public void UpdateBounds()
    {
        SpriteRenderer sr = GetComponent<SpriteRenderer>();
        if (sr == null || rr == null) return;
        Vec2 e = rr.CalcExtents();
        sr.size = new Vector2(2f * (float)(e.x + rr.radius), 2f * (float)(e.y + rr.radius));
    }
}

/// <summary>Marks a platform whose size the level sets, so its sprite is drawn to its shape.</summary>
public class ResizablePlatform : MonoBehaviour { }

/// <summary>Pulls a platform's body back to its home pose.</summary>
public class AnimateVelocity : SimBehaviour
{
    private static readonly Fix Stiffness = (Fix)40, Damping = (Fix)12;
    public Vec2 HomePosition;
    public Fix homeRotation;
    /// <summary>How strongly the rotation is pulled home and its spin damped; 0 lets it spin freely.</summary>
    public Fix rotationMu = Fix.One;
    public bool HomeIsMovable = true;

    public bool isInRotationMode() => false;

    public override void UpdateSim(Fix simDeltaTime)
    {
        BoplBody body = GetComponent<BoplBody>();
        if (body == null) return;
        body.velocity += ((HomePosition - body.position) * Stiffness - body.velocity * Damping) * simDeltaTime;
        body.angularVelocity += ((homeRotation - body.rotation) * Stiffness - body.angularVelocity * Damping) * rotationMu * simDeltaTime;
    }
}

/// <summary>Shakes a platform's body to and fro for a while.</summary>
public class ShakablePlatform : SimBehaviour
{
    private Fix left, duration, amplitude;
    private int count;

    public void AddShake(Fix duration, Fix amplitude, int count, AnimationCurve xCurve, AnimationCurve yCurve)
    {
        left = this.duration = duration;
        this.amplitude = amplitude;
        this.count = count;
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (left <= Fix.Zero) return;
        left -= simDeltaTime;
        BoplBody body = GetComponent<BoplBody>();
        if (body == null || duration <= Fix.Zero) return;
        // count full swings over the shake, fading as it ends.
        Fix phase = (duration - left) / duration * Fix.PiTimes2 * (Fix)count;
        body.velocity += new Vec2(Fix.Cos(phase) * amplitude * (Fix)60 * (left / duration), Fix.Zero) * simDeltaTime * (Fix)10;
    }
}
