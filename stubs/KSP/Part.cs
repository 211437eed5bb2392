// Stands in for the game's parts, part modules, crew and the loaded part catalogue (PartLoader).
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Part : MonoBehaviour
{
    public string partName;
    public AvailablePart partInfo;
    public Vessel vessel;
    public float mass;
    internal List<PartModule> modules = new List<PartModule>();
    /// <summary>View of this part's modules; Add also sets the module's part.</summary>
    public PartModuleList Modules => new PartModuleList(this);
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public InternalModel internalModel;

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules) if (m is T t) return t;
        return null;
    }

    /// <summary>Removes the part from its vessel and destroys it; a vessel left without parts dies.</summary>
    public void explode()
    {
        Vessel v = vessel;
        if (v != null) v.parts.Remove(this);
        Destroy(gameObject);
        if (v != null && v.parts.Count == 0) v.Die();
    }
}

public class PartModuleList : IEnumerable<PartModule>
{
    readonly Part owner;
    readonly List<PartModule> list;
    public PartModuleList(Part owner) { this.owner = owner; list = owner.modules; }
    public int Count => list.Count;
    public PartModule this[int i] => list[i];
    /// <summary>Adds the module and sets its part to the owning part.</summary>
    public void Add(PartModule m) { m.part = owner; list.Add(m); }
    public IEnumerator<PartModule> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}

public class PartModule : MonoBehaviour
{
    public Part part;
    public Vessel vessel => part != null ? part.vessel : null;
    public string moduleName => GetType().Name;
}

public class ModuleEngines : PartModule
{
    public bool EngineIgnited, isOperational;
    public float finalThrust;
}

public class KerbalEVA : PartModule
{
    public float runSpeed = 2.2f, boundSpeed = 1.3f;
}

public class kerbalExpressionSystem : MonoBehaviour
{
    public float panicLevel, fearFactor, wheeLevel, targetExpression, expression;
}

public class InternalModel : MonoBehaviour { }

public class ProtoCrewMember
{
    public string name, trait = "Pilot";
    public float courage = 0.5f, stupidity = 0.5f;
    public ProtoCrewMember() { }
    public ProtoCrewMember(string name) { this.name = name; }
}

public class AvailablePart
{
    public string name, title;
    public Part partPrefab;
}

public static class PartLoader
{
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
}
