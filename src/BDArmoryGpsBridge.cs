/*
 * Mirrors named GPS points into BDArmory's GPS target lists, reaching every BDArmory type and
 * member through reflection. On the first active call for a name, Sync builds a GPS target
 * instance through its (Vector3d, string, Vessel) constructor and remembers it. Each later active
 * call rewrites that instance's gpsCoordinates and adds it to every list in the static GPSTargets
 * collection. An inactive call pulls the instance out of those lists and forgets it.
 * EnsureAvailable resolves the members lazily and retries at most every 5 real seconds, while an
 * exception during lookup or construction turns the bridge off for the rest of the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public sealed class BDArmoryGpsBridge
{
    /// <summary>
    /// Keyed by name, so the same reflected instance is updated each frame and is the one later
    /// removed from the lists.
    /// </summary>
    private readonly Dictionary<string, object> targets = new Dictionary<string, object>();
    private Type gpsInfoType;
    private ConstructorInfo gpsInfoConstructor;
    private FieldInfo gpsCoordinatesField;
    private FieldInfo gpsTargetsField;
    /// <summary>
    /// Once set, EnsureAvailable returns false on every call, so Sync stops doing anything.
    /// </summary>
    private bool unavailable;
    /// <summary>
    /// Real time before which a lookup that found nothing is not retried.
    /// </summary>
    private float nextLookupTime;

    public void Sync(string name, bool active, Vector3d position)
    {
        // Removals are skipped as well while lookup has not succeeded.
        if (!EnsureAvailable())
            return;

        if (!active)
        {
            object existing;
            if (targets.TryGetValue(name, out existing))
            {
                RemoveFromBdaLists(existing);
                targets.Remove(name);
            }
            return;
        }

        object target;
        if (!targets.TryGetValue(name, out target))
        {
            try
            {
                // The Vessel argument is null; the name also serves as the dictionary key.
                target = gpsInfoConstructor.Invoke(new object[] { position, name, null });
                targets.Add(name, target);
            }
            catch (Exception)
            {
                unavailable = true;
                return;
            }
        }

        // Runs on every active call, so the stored instance follows the moving point. Adding is
        // repeated each time but never duplicates, because AddToBdaLists checks Contains first.
        gpsCoordinatesField.SetValue(target, position);
        AddToBdaLists(target);
    }

    public void Clear()
    {
        foreach (object target in targets.Values)
            RemoveFromBdaLists(target);
        targets.Clear();
    }

    private bool EnsureAvailable()
    {
        if (unavailable)
            return false;

        // Once all three members are cached, no further lookup happens.
        if (gpsInfoConstructor != null && gpsTargetsField != null && gpsCoordinatesField != null)
            return true;

        if (Time.realtimeSinceStartup < nextLookupTime)
            return false;

        // Set before trying, so a lookup that fails without throwing waits 5 s; a miss at t=10
        // next retries at t=15.
        nextLookupTime = Time.realtimeSinceStartup + 5f;

        try
        {
            Assembly bda = null;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // Takes the first loaded assembly that defines the GPS target type under either
            // namespace.
            for (int i = 0; i < assemblies.Length; i++)
            {
                Assembly assembly = assemblies[i];
                if (assembly.GetType("BDArmory.Parts.GPSTargetInfo", false) != null
                    || assembly.GetType("BDArmory.Targeting.GPSTargetInfo", false) != null)
                {
                    bda = assembly;
                    break;
                }
            }

            if (bda == null)
                return false;

            gpsInfoType = bda.GetType("BDArmory.Parts.GPSTargetInfo", false)
                ?? bda.GetType("BDArmory.Targeting.GPSTargetInfo", false);
            Type targetManagerType = bda.GetType("BDArmory.UI.BDATargetManager", false);

            gpsInfoConstructor = gpsInfoType != null
                ? gpsInfoType.GetConstructor(
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new[] { typeof(Vector3d), typeof(string), typeof(Vessel) },
                    null)
                : null;
            gpsCoordinatesField = gpsInfoType != null
                ? gpsInfoType.GetField("gpsCoordinates", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                : null;
            gpsTargetsField = targetManagerType != null
                ? targetManagerType.GetField("GPSTargets", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                : null;

            // A partial result returns false without latching, so the lookup is retried after the
            // 5 s wait.
            return gpsInfoConstructor != null && gpsCoordinatesField != null && gpsTargetsField != null;
        }
        catch (Exception)
        {
            unavailable = true;
            return false;
        }
    }

    /// <summary>
    /// Treats GPSTargets as an enumeration of items with a Value property, as key-value pairs have,
    /// and yields each Value that is an IList.
    /// </summary>
    private IEnumerable GetTargetLists()
    {
        if (gpsTargetsField == null)
            yield break;

        object lists = gpsTargetsField.GetValue(null);
        IEnumerable enumerable = lists as IEnumerable;
        if (enumerable == null)
            yield break;

        // Manual enumeration with disposal in finally does what foreach would do over a
        // non-generic IEnumerable.
        IEnumerator enumerator = enumerable.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                object item = enumerator.Current;
                PropertyInfo value = item.GetType().GetProperty("Value");
                IList targetList = value != null ? value.GetValue(item, null) as IList : null;
                if (targetList != null)
                    yield return targetList;
            }
        }
        finally
        {
            IDisposable disposable = enumerator as IDisposable;
            if (disposable != null)
                disposable.Dispose();
        }
    }

    private void AddToBdaLists(object target)
    {
        foreach (IList targetList in GetTargetLists())
        {
            // The Contains check keeps a target from entering a list twice when Sync runs every
            // frame.
            if (!targetList.Contains(target))
                targetList.Add(target);
        }
    }

    private void RemoveFromBdaLists(object target)
    {
        foreach (IList targetList in GetTargetLists())
        {
            if (targetList.Contains(target))
                targetList.Remove(target);
        }
    }
}
