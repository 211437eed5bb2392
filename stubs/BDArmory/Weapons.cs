// Stand-in for BDArmory's gun and missile part modules: the members src/BDArmoryDamageBridge.cs reads.
using UnityEngine;

namespace BDArmory.Weapons
{
    public class ModuleWeapon : PartModule
    {
        public bool recentlyFiring;
        public bool finalFire;
        public Transform[] fireTransforms = new Transform[0];
        public float caliber;
        public Vector3 finalAimTarget;
    }
}

namespace BDArmory.Weapons.Missiles
{
    public class MissileBase : PartModule
    {
        public bool HasFired;
    }
}
