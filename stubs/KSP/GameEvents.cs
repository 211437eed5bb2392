// Stands in for the game's event hub (GameEvents) and its event types.
using System.Collections.Generic;

public class EventVoid
{
    readonly List<Callback> handlers = new List<Callback>();
    public int Count => handlers.Count;
    public void Add(Callback evt) { handlers.Add(evt); }
    public void Remove(Callback evt) { handlers.Remove(evt); }
    public void Fire() { foreach (Callback h in handlers.ToArray()) h(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public int Count => handlers.Count;
    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
}

public class EventData<T1, T2, T3, T4>
{
    public delegate void OnEvent(T1 a, T2 b, T3 c, T4 d);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public int Count => handlers.Count;
    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire(T1 a, T2 b, T3 c, T4 d) { foreach (OnEvent h in handlers.ToArray()) h(a, b, c, d); }
}

public static class GameEvents
{
    /// <summary>
    /// The game's GameEvents declares many more events. Only these five exist here, so an add-on
    /// that subscribes to any other event has nothing to bind to.
    /// </summary>
    public static EventVoid onGUIApplicationLauncherReady, onGUIApplicationLauncherDestroyed;
    public static EventData<ConfigNode> onGameStateLoad;
    public static EventData<float, ScienceSubject, ProtoVessel, bool> OnScienceRecieved;
    public static EventData<ScienceData> OnExperimentDeployed;

    static GameEvents() { Reset(); }

    /// <summary>Replaces every event with a new one without handlers (for the host between runs).</summary>
    public static void Reset()
    {
        onGUIApplicationLauncherReady = new EventVoid();
        onGUIApplicationLauncherDestroyed = new EventVoid();
        onGameStateLoad = new EventData<ConfigNode>();
        OnScienceRecieved = new EventData<float, ScienceSubject, ProtoVessel, bool>();
        OnExperimentDeployed = new EventData<ScienceData>();
    }
}
