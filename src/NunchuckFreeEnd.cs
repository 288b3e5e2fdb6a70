using UnityEngine;

namespace EltaLia;

/// <summary>Child of the nunchuck that stands for the chain's free end.</summary>
internal class NunchuckFreeEnd : MonoBehaviour
{
    internal Nunchuck owner;    // the item that receives this end's contacts

    void OnCollisionEnter(Collision c) { if (owner != null) owner.OnFreeEndCollision(c); }
    /// <summary>
    /// Stay as well as Enter forwards contacts that last over several physics steps, one call per
    /// step. Contacts are dropped while no owner is set.
    /// </summary>
    void OnCollisionStay(Collision c) { if (owner != null) owner.OnFreeEndCollision(c); }
}
