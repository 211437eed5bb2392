/*
 * Feeds named ground positions to BDArmory radars on the active vessel as radar contacts, using
 * reflection. Sync keeps each active name's last position and estimates velocity from the change
 * between frames. It then builds a target signature and passes it to AddRadarContact on every
 * VesselRadarData that belongs to the active vessel, for each of that vessel's radars whose ground
 * clutter factor is at least 1. An inactive name is only dropped from tracking. Types and members
 * are resolved lazily, with a retry at most every 5 real seconds. An exception during lookup
 * disables the bridge for good, while failures on single contact adds are swallowed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public sealed class BDArmoryGroundRadarBridge
{
    /// <summary>
    /// Last known position for each name, used only to derive velocity.
    /// </summary>
    private readonly Dictionary<string, ContactState> contacts = new Dictionary<string, ContactState>();
    private Type vesselRadarDataType;
    private Type moduleRadarType;
    private ConstructorInfo targetSignatureConstructor;
    private MethodInfo addRadarContact;
    /// <summary>
    /// True when the four-parameter AddRadarContact overload was found, which decides how many
    /// arguments are passed.
    /// </summary>
    private bool addRadarContactUsesReceivedDataFlag;
    private FieldInfo myVesselField;
    private FieldInfo availableRadarsField;
    private FieldInfo radarGroundClutterFactorField;
    private bool unavailable;
    private float nextLookupTime;

    public void Sync(string name, bool active, Vector3 position, float radarSignature)
    {
        // Done before the availability check, so tracking resets even without BDArmory and the
        // next active call for that name starts from zero velocity.
        if (!active)
        {
            contacts.Remove(name);
            return;
        }

        if (!EnsureAvailable())
            return;

        ContactState state;
        if (!contacts.TryGetValue(name, out state))
        {
            // A new state has no position yet, so its first frame reports zero velocity.
            state = new ContactState();
            contacts.Add(name, state);
        }

        // Game time, so a time scale or physics warp leaves speeds in metres per game second. The
        // 0.02 s floor keeps a tiny or zero frame time from inflating velocity; a 1 m move over a
        // 0 s frame reads as 50 m/s.
        float dt = Mathf.Max(Time.deltaTime, 0.02f);
        // Moving from (0,0,0) to (0,0,2) over a 0.05 s frame gives a velocity of (0,0,40).
        Vector3 velocity = state.hasPosition
            ? (position - state.position) / dt
            : Vector3.zero;

        // Stored after the velocity is computed, so the next frame measures against this position.
        state.position = position;
        state.hasPosition = true;

        PublishToActiveAirToGroundRadars(position, velocity, radarSignature);
    }

    public void Clear()
    {
        contacts.Clear();
    }

    private bool EnsureAvailable()
    {
        if (unavailable)
            return false;

        // When all five members are cached, lookup is skipped.
        if (addRadarContact != null && targetSignatureConstructor != null && myVesselField != null
            && availableRadarsField != null && radarGroundClutterFactorField != null)
            return true;

        if (Time.realtimeSinceStartup < nextLookupTime)
            return false;

        // Set before trying, so a lookup that comes up empty waits 5 real seconds before retrying.
        nextLookupTime = Time.realtimeSinceStartup + 5f;

        try
        {
            Assembly bda = null;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Assembly assembly = assemblies[i];
                // The assembly is picked only by whether it defines VesselRadarData.
                if (assembly.GetType("BDArmory.Radar.VesselRadarData", false) != null)
                {
                    bda = assembly;
                    break;
                }
            }

            if (bda == null)
                return false;

            vesselRadarDataType = bda.GetType("BDArmory.Radar.VesselRadarData", false);
            // The radar module type is accepted from either namespace.
            moduleRadarType = bda.GetType("BDArmory.Modules.ModuleRadar", false)
                ?? bda.GetType("BDArmory.Radar.ModuleRadar", false);
            Type targetSignatureType = bda.GetType("BDArmory.Targeting.TargetSignatureData", false);

            // Constructor with three Vector3 arguments, a bool and a float; it is later given
            // velocity, position, zero, true and the signature value.
            targetSignatureConstructor = targetSignatureType != null
                ? targetSignatureType.GetConstructor(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new[] { typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(bool), typeof(float) },
                    null)
                : null;

            // The four-parameter overload is tried first, and the flag below records whether it
            // was found.
            addRadarContact = (vesselRadarDataType != null && moduleRadarType != null && targetSignatureType != null)
                ? vesselRadarDataType.GetMethod(
                    "AddRadarContact",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new[] { moduleRadarType, targetSignatureType, typeof(bool), typeof(bool) },
                    null)
                : null;
            addRadarContactUsesReceivedDataFlag = addRadarContact != null;

            // Otherwise falls back to the three-parameter overload, and the shorter argument array
            // is used.
            if (addRadarContact == null && vesselRadarDataType != null && moduleRadarType != null && targetSignatureType != null)
            {
                addRadarContact = vesselRadarDataType.GetMethod(
                    "AddRadarContact",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new[] { moduleRadarType, targetSignatureType, typeof(bool) },
                    null);
            }

            myVesselField = vesselRadarDataType != null
                ? vesselRadarDataType.GetField("myVessel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                : null;
            availableRadarsField = vesselRadarDataType != null
                ? vesselRadarDataType.GetField("availableRadars", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                : null;
            radarGroundClutterFactorField = moduleRadarType != null
                ? moduleRadarType.GetField("radarGroundClutterFactor", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                : null;

            // A partial result returns false without latching, so it is retried after the 5 s
            // wait.
            return targetSignatureConstructor != null
                && addRadarContact != null
                && myVesselField != null
                && availableRadarsField != null
                && radarGroundClutterFactorField != null;
        }
        catch (Exception)
        {
            unavailable = true;
            return false;
        }
    }

    private void PublishToActiveAirToGroundRadars(Vector3 position, Vector3 velocity, float radarSignature)
    {
        // With no active vessel, nothing is published.
        Vessel activeVessel = FlightGlobals.ActiveVessel;
        if (activeVessel == null)
            return;

        // Searches all loaded objects of the radar data type, then keeps only those whose myVessel
        // is the active vessel.
        UnityEngine.Object[] radarDataObjects = Resources.FindObjectsOfTypeAll(vesselRadarDataType);
        for (int i = 0; i < radarDataObjects.Length; i++)
        {
            UnityEngine.Object radarData = radarDataObjects[i];
            if (radarData == null || myVesselField.GetValue(radarData) as Vessel != activeVessel)
                continue;

            IEnumerable radars = availableRadarsField.GetValue(radarData) as IEnumerable;
            if (radars == null)
                continue;

            IEnumerator enumerator = radars.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    object radar = enumerator.Current;
                    // Skips entries that are not radar modules.
                    if (radar == null || !moduleRadarType.IsInstanceOfType(radar))
                        continue;

                    // Only radars with a clutter factor of at least 1 get the contact: 0.5 is
                    // skipped, while 1 or 2 pass.
                    if (System.Convert.ToSingle(radarGroundClutterFactorField.GetValue(radar)) < 1f)
                        continue;

                    // Failures are swallowed per radar, so one radar that throws does not stop the
                    // contact from reaching the others.
                    try
                    {
                        object signature = targetSignatureConstructor.Invoke(new object[]
                        {
                            velocity,
                            position,
                            Vector3.zero,
                            true,
                            radarSignature
                        });
                        object[] args = addRadarContactUsesReceivedDataFlag
                            ? new object[] { radar, signature, false, false }
                            : new object[] { radar, signature, false };
                        addRadarContact.Invoke(radarData, args);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                IDisposable disposable = enumerator as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
        }
    }

    /// <summary>
    /// A reference type, so changing the state found by TryGetValue updates the dictionary entry
    /// without storing it again.
    /// </summary>
    private sealed class ContactState
    {
        public Vector3 position;
        public bool hasPosition;
    }
}
