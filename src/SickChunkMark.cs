/*
 * An empty MonoBehaviour with no fields or behaviour of its own.
 */
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    internal sealed class SickChunkMark : MonoBehaviour
    {
    }
}
