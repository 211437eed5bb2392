// Stands in for the game's planets and moons (CelestialBody), their terrain (PQS), biome map and Orbit.
using System;
using UnityEngine;

public class CelestialBody : MonoBehaviour
{
    public string bodyName;
    public double Radius, gravParameter;
    public double sphereOfInfluence = double.PositiveInfinity;
    public bool ocean;
    public PQS pqsController;
    public CBAttributeMapSO BiomeMap;
    public Orbit orbit;
    /// <summary>The one terrain altitude of the whole body (host-set; negative for a sea floor).</summary>
    public double terrainAltitude;

    Vector3d pos;
    /// <summary>World position; setting it also moves the transform.</summary>
    public Vector3d position { get { return pos; } set { pos = value; transform.position = value; } }

    public double GetLatitude(Vector3d worldPos) { Vector3d r = worldPos - pos; double m = r.magnitude; return m > 0 ? Math.Asin(Math.Max(-1, Math.Min(1, r.y / m))) * Mathf.Rad2Deg : 0; }
    public double GetLongitude(Vector3d worldPos) { Vector3d r = worldPos - pos; return Math.Atan2(r.z, r.x) * Mathf.Rad2Deg; }
    public Vector3d GetSurfaceNVector(double lat, double lon)
    {
        double la = lat * Mathf.Deg2Rad, lo = lon * Mathf.Deg2Rad;
        return new Vector3d(Math.Cos(la) * Math.Cos(lo), Math.Sin(la), Math.Cos(la) * Math.Sin(lo));
    }
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt) => pos + GetSurfaceNVector(lat, lon) * (Radius + alt);
    public double TerrainAltitude(double lat, double lon, bool allowNegative = false) => terrainAltitude;
}

/// <summary>Terrain system marker: bodies with a solid surface have one, gas giants and the sun have none.</summary>
public class PQS { }

public class CBAttributeMapSO
{
    public class MapAttribute { public string name; }
    /// <summary>The body's current biome name (host-set).</summary>
    public string biomeName;
    public MapAttribute GetAtt(double lat, double lon) => new MapAttribute { name = biomeName };
}

public class Orbit
{
    public CelestialBody referenceBody;
    public double semiMajorAxis, epoch;
    public Vector3d pos, vel;

    public void UpdateFromStateVectors(Vector3d pos, Vector3d vel, CelestialBody refBody, double UT)
    {
        this.pos = pos; this.vel = vel; referenceBody = refBody; epoch = UT;
        double gm = refBody != null ? refBody.gravParameter : 0;
        semiMajorAxis = 1.0 / (2.0 / pos.magnitude - vel.sqrMagnitude / gm);
    }
    public Vector3d GetVel() => vel;
}
