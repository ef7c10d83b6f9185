// Stand-in for Valheim's PersistentEventSystem: the events that last in a place of the world (each with its
// position and radius, and the source that may set the weather there).
using System.Collections.Generic;
using UnityEngine;

public partial class PersistentEventSystem : MonoBehaviour
{
    /// <summary>What an event comes from: it may set the weather at a point.</summary>
    public interface IEventSource
    {
        string GetEnvironmentOverride(Vector3 point);
    }

    public class ActiveEvent
    {
        public Vector3 position;
        public float radius;
        public IEventSource Source;
    }

    public class ActiveEvents
    {
        public List<ActiveEvent> list = new List<ActiveEvent>();
    }

    public static PersistentEventSystem instance { get; private set; }

    public ActiveEvents m_activePersistentEvents = new ActiveEvents();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
