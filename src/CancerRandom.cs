/*
 * Derives fixed-point randoms from Updater.RandomFix between zero and one: a lerped range
 * a+(b-a)u, and a ±1 sign split at 0.5.
 */
using BoplFixedMath;

namespace MiraVia.Abilities.CancerBeam;

// CancerousBeam'in "rastgele" çağrıları.
internal static class CancerRandom
{
    public static Fix Unit() => Updater.RandomFix(Fix.Zero, Fix.One);

    public static Fix Range(Fix a, Fix b) => a + (b - a) * Unit();

    public static Fix Sign() => Unit() < (Fix)0.5 ? -Fix.One : Fix.One;
}
