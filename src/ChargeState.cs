using UnityEngine;
using BoplFixedMath;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>Per-player charge state: charge time, owner and released power.</summary>
    internal sealed class ChargeState : MonoBehaviour
    {
        /// <summary>The fixed-point charge value.</summary>
        public BoplFixedMath.Fix Time;

        /// <summary>Fixed-point progress in [0, 1].</summary>
        public BoplFixedMath.Fix Power => BoplFixedMath.Fix.Clamp01(Time / CancerTuning.ChargeTime);

        /// <summary>Normalized progress in [0, 1].</summary>
        public float Progress => Mathf.Clamp01((float)(Time / CancerTuning.ChargeTime));

        public bool Active;
        /// <summary>
        /// Owner is -1 while no player owns the charge.
        /// </summary>
        public int Owner = -1;
        /// <summary>
        /// Released power starts at One, so a bolt fired without a recorded release gets full
        /// power.
        /// </summary>
        public BoplFixedMath.Fix ReleasedPower = BoplFixedMath.Fix.One;
        public FixTransform Body;
        public ChargeVisual Visual;
    }
}
