using BoplFixedMath;

namespace MiraVia.Core
{
    internal static class PhysicsUtil
    {
        /// <summary>An inverse mass (or inverse inertia) of zero: nothing that collides with the body moves it.</summary>
        public static readonly Fix PinnedInverseMass = Fix.Zero;
    }
}
