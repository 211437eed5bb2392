// Stand-in for BDArmory's targeting types: the GPS target record, the team target lists and the
// radar signature that src/BDArmoryGpsBridge.cs and src/BDArmoryGroundRadarBridge.cs look up.
using System.Collections.Generic;
using UnityEngine;

namespace BDArmory.Targeting
{
    public class GPSTargetInfo
    {
        public Vector3d gpsCoordinates;
        public string name;
        public Vessel gpsVessel;

        public GPSTargetInfo(Vector3d coords, string name, Vessel vessel = null)
        {
            gpsCoordinates = coords;
            this.name = name;
            gpsVessel = vessel;
        }
    }

    public class TargetSignatureData
    {
        public Vector3 velocity;
        public Vector3 position;
        public Vector3 acceleration;
        public bool exists;
        public float signalStrength;

        public TargetSignatureData(Vector3 velocity, Vector3 position, Vector3 acceleration, bool exists, float signalStrength)
        {
            this.velocity = velocity;
            this.position = position;
            this.acceleration = acceleration;
            this.exists = exists;
            this.signalStrength = signalStrength;
        }
    }
}

namespace BDArmory.UI
{
    public static class BDATargetManager
    {
        /// <summary>GPS targets by team name; a team's list is made when the team is set up.</summary>
        public static Dictionary<string, List<Targeting.GPSTargetInfo>> GPSTargets = new Dictionary<string, List<Targeting.GPSTargetInfo>>();
    }
}
