// Stands in for the game's saved-vessel record (ProtoVessel), which turns vessel/part nodes into a live Vessel.
using System;
using UnityEngine;

public class ProtoVessel
{
    public string vesselName;
    public ConfigNode node;
    public Vessel vesselRef;

    /// <summary>
    /// The game's constructor reads parts, orbit and situation from the node; this one takes only
    /// the name and ignores game.
    /// </summary>
    public ProtoVessel(ConfigNode node, Game game) { this.node = node; vesselName = node.GetValue("name"); }

    public static ConfigNode CreatePartNode(string partName, uint id, params ProtoCrewMember[] crew)
    {
        ConfigNode n = new ConfigNode("PART");
        n.AddValue("name", partName);
        n.AddValue("uid", id);
        n.attached = crew;
        return n;
    }

    public static ConfigNode CreateVesselNode(string vesselName, VesselType type, Orbit orbit, int activeStage, ConfigNode[] partNodes, params ConfigNode[] additionalNodes)
    {
        ConfigNode n = new ConfigNode("VESSEL");
        n.AddValue("name", vesselName);
        n.AddValue("type", type);
        n.AddValue("stg", activeStage);
        // The game writes the orbit into an ORBIT child node; here it only rides along as the
        // attached object.
        n.attached = orbit;
        if (partNodes != null) foreach (ConfigNode p in partNodes) n.AddNode(p);
        if (additionalNodes != null) foreach (ConfigNode a in additionalNodes) n.AddNode(a);
        return n;
    }

    /// <summary>Builds the live vessel (FLYING, on its orbit's state vectors) and adds it to FlightGlobals.Vessels.</summary>
    public void Load(FlightState flightState)
    {
        Orbit orbit = node.attached as Orbit ?? new Orbit();
        Vessel v = new GameObject(vesselName).AddComponent<Vessel>();
        v.vesselName = vesselName;
        v.vesselType = (VesselType)Enum.Parse(typeof(VesselType), node.GetValue("type") ?? "Ship");
        v.mainBody = orbit.referenceBody;
        v.velocity = orbit.vel;
        v.relativePosition = orbit.pos;
        v.situation = Vessel.Situations.FLYING;
        v.state = Vessel.State.INACTIVE;
        foreach (ConfigNode pn in node.GetNodes("PART"))
        {
            string name = pn.GetValue("name");
            AvailablePart ap = PartLoader.LoadedPartsList.Find(a => a != null && a.name == name);
            Part p = new GameObject(ap != null && ap.title != null ? ap.title : name).AddComponent<Part>();
            p.transform.SetParent(v.transform, false);
            p.partName = name;
            p.partInfo = ap;
            p.mass = ap != null && ap.partPrefab != null ? ap.partPrefab.mass : 0f;
            p.vessel = v;
            if (pn.attached is ProtoCrewMember[] crew) foreach (ProtoCrewMember c in crew) if (c != null) p.protoModuleCrew.Add(c);
            v.parts.Add(p);
        }
        FlightGlobals.Vessels.Add(v);
        vesselRef = v;
    }
}
