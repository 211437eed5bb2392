// Stands in for the game's Vessel: a craft placed relative to its main body, integrated under gravity.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag, DeployedScienceController, DeployedSciencePart, DroppedPart, DeployedGroundPart }

public class FlightCtrlState { public float mainThrottle; }

public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }
    public enum State { INACTIVE, ACTIVE, DEAD }

    public string vesselName;
    public Guid id = Guid.NewGuid();
    public CelestialBody mainBody;
    public Situations situation = Situations.LANDED;
    public State state = State.ACTIVE;
    public VesselType vesselType = VesselType.Ship;
    public List<Part> parts = new List<Part>();
    public FlightCtrlState ctrlState = new FlightCtrlState();
    public Orbit orbit = new Orbit();
    /// <summary>Velocity relative to mainBody (m/s).</summary>
    public Vector3d velocity;

    Vector3d relPos;
    /// <summary>Position relative to mainBody's position; setting it also moves the transform.</summary>
    public Vector3d relativePosition { get { return relPos; } set { relPos = value; SyncTransform(); } }

    public bool isEVA => vesselType == VesselType.EVA;
    public bool Landed => situation == Situations.LANDED || situation == Situations.PRELAUNCH;
    public bool Splashed => situation == Situations.SPLASHED;
    public double latitude => mainBody != null ? mainBody.GetLatitude(GetWorldPos3D()) : 0;
    public double longitude => mainBody != null ? mainBody.GetLongitude(GetWorldPos3D()) : 0;
    /// <summary>Altitude above sea level.</summary>
    public double altitude => mainBody != null ? relPos.magnitude - mainBody.Radius : relPos.magnitude;
    /// <summary>Altitude above the terrain, or above the sea surface where the sea floor is below 0.</summary>
    public float heightFromTerrain => (float)(altitude - SurfaceAltitude());

    double SurfaceAltitude()
    {
        if (mainBody == null) return 0;
        double t = mainBody.TerrainAltitude(latitude, longitude, true);
        return mainBody.ocean && t < 0 ? 0 : t;
    }

    public Vector3d GetWorldPos3D() => mainBody != null ? mainBody.position + relPos : relPos;
    public void SetPosition(Vector3d worldPos) { relativePosition = mainBody != null ? worldPos - mainBody.position : worldPos; }
    public Vector3d GetObtVelocity() => velocity;
    public void ChangeWorldVelocity(Vector3d dv) { velocity += dv; }
    public float GetTotalMass() { float m = 0; foreach (Part p in parts) if (p != null) m += p.mass; return m; }
    public List<ProtoCrewMember> GetVesselCrew()
    {
        List<ProtoCrewMember> crew = new List<ProtoCrewMember>();
        foreach (Part p in parts) if (p != null) crew.AddRange(p.protoModuleCrew);
        return crew;
    }
    public void Die()
    {
        state = State.DEAD;
        FlightGlobals.Vessels.Remove(this);
        if (this != null) Destroy(gameObject);
    }

    void SyncTransform() { transform.position = GetWorldPos3D(); }

    /// <summary>
    /// The game moves vessels through its physics and orbit code. Here Update itself steps the
    /// position under the main body's point-mass gravity alone, with no drag or thrust, and sets
    /// the vessel on the surface with zero velocity once it drops below the terrain.
    /// </summary>
    public void Update()
    {
        if (state == State.DEAD) return;
        bool moving = situation == Situations.FLYING || situation == Situations.SUB_ORBITAL || situation == Situations.ORBITING || situation == Situations.ESCAPING;
        if (moving && mainBody != null)
        {
            double dt = TimeWarp.deltaTime, r = relPos.magnitude;
            if (r > 0) velocity += relPos * (-mainBody.gravParameter / (r * r * r) * dt);
            relPos += velocity * dt;
            double surface = SurfaceAltitude();
            if (altitude < surface)
            {
                relPos = relPos.normalized * (mainBody.Radius + surface);
                velocity = Vector3d.zero;
                situation = mainBody.ocean && mainBody.TerrainAltitude(latitude, longitude, true) < 0 ? Situations.SPLASHED : Situations.LANDED;
            }
        }
        SyncTransform();
        if (mainBody != null) orbit.UpdateFromStateVectors(relPos, velocity, mainBody, Planetarium.GetUniversalTime());
    }

    /// <summary>
    /// Sphere-of-influence changes, which the game's orbit code handles, happen here by comparing
    /// distances each LateUpdate.
    /// </summary>
    public void LateUpdate()
    {
        if (state == State.DEAD || mainBody == null) return;
        Vector3d world = GetWorldPos3D();
        CelestialBody next = null;
        if (mainBody.orbit != null && mainBody.orbit.referenceBody != null && relPos.magnitude > mainBody.sphereOfInfluence)
            next = mainBody.orbit.referenceBody;
        else
            foreach (CelestialBody b in FlightGlobals.Bodies)
                if (b != null && b != mainBody && b.orbit != null && b.orbit.referenceBody == mainBody && (world - b.position).magnitude < b.sphereOfInfluence) { next = b; break; }
        if (next == null) return;
        mainBody = next;
        relPos = world - next.position;
        SyncTransform();
    }
}
