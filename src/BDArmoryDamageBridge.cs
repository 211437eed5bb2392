/*
 * Looks up BDArmory's weapon and missile modules by reflection, scans every PartModule in the
 * scene on a real-time throttle, and turns gun fire and missile proximity into health loss on
 * named targets. Sync registers each target with a hitbox component and a box collider on its root
 * object. Update must be called from outside; it runs a scan at most every 0.1 real seconds and
 * passes each missile to CheckMissile and each gun to CheckGun. Both funnel into Damage, which
 * removes a target and invokes its callback once health reaches zero. Clear forgets all targets
 * and spent missiles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

// Uses BDArmory reflectively so the tracker remains optional.
public sealed class BDArmoryDamageBridge
{
    /// <summary>
    /// Keyed by the name given to Sync; each hitbox carries the same string as targetId, so raycast
    /// hits resolve back to this dictionary.
    /// </summary>
    private readonly Dictionary<string, Target> targets = new Dictionary<string, Target>();
    /// <summary>
    /// Instance IDs of missiles that have already hit, so each fired missile deals damage at most
    /// once until Clear.
    /// </summary>
    private readonly HashSet<int> spentMissiles = new HashSet<int>();
    private Type weaponType, missileType;
    private MemberInfo weaponRecentlyFiring, weaponFinalFire, weaponFireTransforms, weaponCaliber,
        weaponFinalAimTarget, missileHasFired;
    /// <summary>
    /// Set only when the lookup throws, which disables the bridge for the rest of the session.
    /// </summary>
    private bool unavailable;
    private float nextLookupTime, nextScanTime, lastScanTime;

    /// <summary>
    /// An inactive target or a null root removes the entry without invoking onDestroyed; an
    /// unchanged root keeps its current health.
    /// </summary>
    public void Sync(string name, bool active, GameObject root, float maxHealth, Action onDestroyed)
    {
        if (!active || root == null) { targets.Remove(name); return; }
        Target target;
        // A new name or a replaced root object starts a fresh target at full health.
        if (!targets.TryGetValue(name, out target) || target.root != root)
        {
            target = new Target { name = name, root = root, maxHealth = maxHealth, health = maxHealth,
                                  onDestroyed = onDestroyed };
            target.hitbox = AddHitbox(root, name);
            targets[name] = target;
        }
        else if (target.hitbox == null)
            target.hitbox = AddHitbox(root, name);
    }

    public void Clear() { targets.Clear(); spentMissiles.Clear(); }

    public void Update()
    {
        // Real time drives the throttle, so scan spacing does not depend on time scale, while a
        // paused game skips scanning.
        if (!EnsureAvailable() || targets.Count == 0 || Time.timeScale <= 0f || Time.realtimeSinceStartup < nextScanTime) return;

        // Gun damage is per second, so it is scaled by the real gap between scans: a 0.5 s gap
        // clamps to 0.25, and the first scan assumes 0.1.
        float interval = lastScanTime > 0f
            ? Mathf.Clamp(Time.realtimeSinceStartup - lastScanTime, 0.02f, 0.25f) : 0.1f;
        lastScanTime = Time.realtimeSinceStartup;
        nextScanTime = Time.realtimeSinceStartup + 0.1f;

        var parts = UnityEngine.Object.FindObjectsOfType<PartModule>();
        foreach (var part in parts)
        {
            if (part == null) continue;
            var type = part.GetType();
            // The missile test runs first, so a module matching both types is handled only as a
            // missile.
            if (missileType.IsAssignableFrom(type)) CheckMissile(part);
            else if (weaponType.IsAssignableFrom(type)) CheckGun(part, interval);
        }
    }

    private bool EnsureAvailable()
    {
        if (unavailable) return false;
        if (weaponType != null && missileType != null) return true;
        // While BDArmory is not found, the assembly search repeats at most once every 5 seconds.
        if (Time.realtimeSinceStartup < nextLookupTime) return false;
        nextLookupTime = Time.realtimeSinceStartup + 5f;

        try
        {
            Assembly assembly = null;
            // Takes the first loaded assembly that defines ModuleWeapon under either namespace.
            foreach (var candidate in AppDomain.CurrentDomain.GetAssemblies())
                if (candidate.GetType("BDArmory.Modules.ModuleWeapon", false) != null ||
                    candidate.GetType("BDArmory.Weapons.ModuleWeapon", false) != null)
                { assembly = candidate; break; }
            if (assembly == null) return false;
            weaponType = assembly.GetType("BDArmory.Modules.ModuleWeapon", false) ??
                         assembly.GetType("BDArmory.Weapons.ModuleWeapon", false);
            missileType = assembly.GetType("BDArmory.Modules.MissileBase", false) ??
                          assembly.GetType("BDArmory.Weapons.Missiles.MissileBase", false);
            weaponRecentlyFiring = FindMember(weaponType, "recentlyFiring");
            weaponFinalFire = FindMember(weaponType, "finalFire");
            weaponFireTransforms = FindMember(weaponType, "fireTransforms");
            weaponCaliber = FindMember(weaponType, "caliber");
            weaponFinalAimTarget = FindMember(weaponType, "finalAimTarget");
            missileHasFired = FindMember(missileType, "HasFired");
            return weaponRecentlyFiring != null && weaponFinalFire != null && weaponFireTransforms != null &&
                   weaponCaliber != null && weaponFinalAimTarget != null && missileHasFired != null;
        }
        catch (Exception) { unavailable = true; return false; }
    }

    /// <summary>
    /// Properties win over fields with the same name; only public instance or static members are
    /// found.
    /// </summary>
    private static MemberInfo FindMember(Type type, string name)
    {
        var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
        return property != null ? (MemberInfo)property
             : type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
    }

    private static object GetMemberValue(MemberInfo member, object instance)
    {
        var property = member as PropertyInfo;
        if (property != null) return property.GetValue(instance, null);
        var field = member as FieldInfo;
        return field != null ? field.GetValue(instance) : null;
    }

    /// <summary>
    /// Null or non-bool values count as false.
    /// </summary>
    private static bool GetMemberBool(MemberInfo member, object instance)
    {
        object value = GetMemberValue(member, instance);
        return value is bool && (bool)value;
    }

    /// <summary>
    /// Existing hitbox and collider components are reused. The collider covers the combined bounds
    /// of every child renderer, inactive ones included; with no renderers it defaults to a 2-unit
    /// cube at the root.
    /// </summary>
    private static BDAEntityHitbox AddHitbox(GameObject root, string id)
    {
        var hitbox = root.GetComponent<BDAEntityHitbox>();
        if (hitbox == null) hitbox = root.AddComponent<BDAEntityHitbox>();
        hitbox.targetId = id;
        var collider = root.GetComponent<BoxCollider>();
        if (collider == null) collider = root.AddComponent<BoxCollider>();
        Bounds bounds = new Bounds(root.transform.position, Vector3.one * 2f);
        bool found = false;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            if (!found) { bounds = renderer.bounds; found = true; }
            else bounds.Encapsulate(renderer.bounds);
        }
        collider.center = root.transform.InverseTransformPoint(bounds.center);
        var size = root.transform.InverseTransformVector(bounds.size);
        // Rotation or negative scale can make the local-space size negative, hence the absolute
        // values.
        collider.size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
        if (id == "Mimic") collider.size *= 2f;
        // The collider must stay solid because the gun raycasts ignore triggers.
        collider.isTrigger = false;
        return hitbox;
    }

    private void CheckGun(PartModule weapon, float interval)
    {
        bool firing = GetMemberBool(weaponRecentlyFiring, weapon) || GetMemberBool(weaponFinalFire, weapon);
        if (!firing) return;
        var transforms = GetMemberValue(weaponFireTransforms, weapon) as IEnumerable;
        if (transforms == null) return;
        var caliber = GetMemberValue(weaponCaliber, weapon);
        if (caliber == null) return;
        // Calibers of 90 or more deal a flat 250 per scan, not scaled by the interval. Example: 30
        // gives 2.7 per second, or 0.27 over a 0.1 s scan; 10 clamps up to 1.2, giving 0.12.
        float damage = Convert.ToSingle(caliber) >= 90f ? 250f : Mathf.Clamp(Convert.ToSingle(caliber) * 0.09f, 1.2f, 14f) * interval;
        var targetPosValue = GetMemberValue(weaponFinalAimTarget, weapon);
        if (!(targetPosValue is Vector3)) return;
        var targetPos = (Vector3)targetPosValue;
        foreach (var transformValue in transforms)
        {
            var transform = transformValue as Transform;
            if (transform == null) continue;
            var direction = targetPos - transform.position;
            // An aim point within 1 unit of the barrel gives no usable direction, so the barrel's
            // forward axis is used instead.
            if (direction.sqrMagnitude < 1f) direction = transform.forward;
            // Every collider along the ray counts, so one shot can damage several targets, or one
            // target once per collider it passes through.
            var hits = Physics.RaycastAll(transform.position, direction.normalized, 20000f, ~0, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                var entity = hit.collider != null ? hit.collider.GetComponentInParent<BDAEntityHitbox>() : null;
                // The Mimic takes at least 3 per hit.
                if (entity != null) Damage(entity.targetId, entity.targetId == "Mimic" ? Mathf.Max(damage, 3f) : damage);
            }
        }
    }

    private void CheckMissile(PartModule missile)
    {
        bool fired = GetMemberBool(missileHasFired, missile);
        if (!fired) return;
        int key = missile.GetInstanceID();
        if (spentMissiles.Contains(key)) return;
        Vector3 position = missile.transform.position;
        // The first target within range takes the whole blast, and the missile is then marked
        // spent.
        foreach (var target in new List<Target>(targets.Values))
        {
            if (target.root == null) continue;
            // Distances are compared squared, so the Laythe Bloop is hit within 140 units and
            // every other target within 24.
            float blastRadius = target.name == "Laythe Bloop" ? 140f : 24f;
            if ((target.root.transform.position - position).sqrMagnitude <= blastRadius * blastRadius)
            {
                spentMissiles.Add(key);
                Damage(target.name, 250f);
                return;
            }
        }
    }

    /// <summary>
    /// Unknown or already destroyed ids are ignored. The entry is removed before the callback runs,
    /// so onDestroyed fires once.
    /// </summary>
    private void Damage(string id, float amount)
    {
        Target target;
        if (!targets.TryGetValue(id, out target)) return;
        target.health -= amount;
        if (target.health <= 0f)
        {
            targets.Remove(id);
            if (target.onDestroyed != null) target.onDestroyed();
        }
    }

    private sealed class Target
    {
        public string name;
        public GameObject root;
        public BDAEntityHitbox hitbox;
        public float health, maxHealth;
        public Action onDestroyed;
    }
}
