// Stand-in for the Bolt networking library (namespaces Bolt, Bolt.Utils and its global types), not
// Bolt itself: a small working replacement over UDP on this machine, written from what this project
// calls. UPnP stands in for a router: no device answers here. Prints a line for each entity it
// attaches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Bolt;
using Bolt.Utils;
using UdpKit;
using UnityEngine;

namespace Bolt
{
    public interface IState
    {
        /// <summary>The callback runs on every peer when the property's value changes.</summary>
        void AddCallback(string property, Action callback);
    }

    public interface IProtocolToken { }

    public class PrefabDatabase : UnityEngine.Object { }

    /// <summary>A prefab: a named object with a state class and entity behaviours.</summary>
    public class PrefabId
    {
        public readonly string name;
        public readonly Type state;
        public readonly Type[] behaviours;

        public PrefabId(string name, Type state = null, params Type[] behaviours)
        {
            this.name = name;
            this.state = state;
            this.behaviours = behaviours;
        }
    }

    /// <summary>Base of a state class: its public properties are the networked values.</summary>
    public abstract class State : IState
    {
        readonly Dictionary<string, Action> callbacks = new Dictionary<string, Action>();
        readonly Dictionary<string, string> seen = new Dictionary<string, string>();

        public void AddCallback(string property, Action callback)
        {
            callbacks.TryGetValue(property, out var had);
            callbacks[property] = had + callback;
        }

        /// <summary>
        /// The whole state travels as JSON text, so every send carries every property; Bolt instead
        /// packs only changed properties into bit streams.
        /// </summary>
        internal string Write() => JsonSerializer.Serialize(this, GetType());

        internal void Read(string json)
        {
            var copy = JsonSerializer.Deserialize(json, GetType());
            foreach (var p in GetType().GetProperties()) p.SetValue(this, p.GetValue(copy));
        }

        /// <summary>Runs the callbacks of the values that changed since the last poll.</summary>
        internal void Poll()
        {
            foreach (var p in GetType().GetProperties())
            {
                var now = JsonSerializer.Serialize(p.GetValue(this));
                var changed = seen.TryGetValue(p.Name, out var was) && was != now;
                seen[p.Name] = now;
                if (changed && callbacks.TryGetValue(p.Name, out var callback)) callback();
            }
        }
    }

    public class GlobalEventListener : MonoBehaviour
    {
        public virtual void EntityAttached(BoltEntity entity) { }
        public virtual void ConnectAttempt(UdpEndPoint endpoint) { }
        public virtual void ConnectFailed(UdpEndPoint endpoint) { }
        public virtual void ConnectRefused(UdpEndPoint endpoint) { }
        public virtual void Connected(BoltConnection connection) { }
    }

    public class EntityBehaviour : MonoBehaviour
    {
        public BoltEntity entity => GetComponent<BoltEntity>();
        public virtual void Attached() { }
        public virtual void Detached() { }
    }

    public class EntityBehaviour<TState> : EntityBehaviour
    {
        public TState state => entity.GetState<TState>();
    }
}

namespace Bolt.Utils
{
    public enum NatPortMappingStatus { Mapped = 1 }

    public class NatPortMapping
    {
        public NatPortMappingStatus Status;
        public ushort External;
    }

    /// <summary>A router found by UPnP.</summary>
    public class NatDevice
    {
        public UdpIPv4Address PublicAddress;
        public List<NatPortMapping> Ports = new List<NatPortMapping>();
    }

    /// <summary>Runs the network each frame; kept across level loads.</summary>
    class BoltPump : MonoBehaviour
    {
        void Update() => BoltNetwork.Pump();

        // Scene objects are looked up again once a level is in.
        void OnLevelWasLoaded() => BoltNetwork.UpdateSceneObjectsLookup();
    }
}

/// <summary>Marks a listener that Bolt creates when it starts.</summary>
public class BoltGlobalBehaviourAttribute : Attribute { }

public class BoltConfig
{
    public int serverConnectionLimit;
}

public class BoltRuntimeSettings
{
    public static readonly BoltRuntimeSettings instance = new BoltRuntimeSettings();
    readonly BoltConfig config = new BoltConfig();
    public BoltConfig GetConfigCopy() => new BoltConfig { serverConnectionLimit = config.serverConnectionLimit };
}

public class BoltConnection
{
    public UdpEndPoint remoteEndPoint;
    public IProtocolToken ConnectToken;
}

public class BoltEntitySettingsModifier
{
    public Type serializerId;
}

public class BoltEntity : MonoBehaviour
{
    internal State state;
    internal int id;
    internal bool fromPrefab;
    readonly BoltEntitySettingsModifier settings = new BoltEntitySettingsModifier();

    public bool isOwner { get; internal set; }
    public bool IsAttached() => BoltNetwork.entities.Contains(this);
    public BoltEntitySettingsModifier ModifySettings() => settings;
    public bool StateIs<T>() => state is T;
    public T GetState<T>() => (T)(object)state;

    void OnDestroy() => BoltNetwork.Detach(this);
}

public static class BoltLauncher
{
    public static void StartServer(UdpEndPoint endpoint, BoltConfig config)
    {
        BoltNetwork.Start(endpoint, true);
        BoltNetwork.maxConnections = config.serverConnectionLimit;
    }

    public static void StartClient(UdpEndPoint endpoint) => BoltNetwork.Start(endpoint, false);

    public static void Shutdown() => BoltNetwork.Stop();
}

/// <summary>
/// One peer: a server owns entities and sends their states to every connection each frame; a client
/// creates the entities it is sent and applies their states.
/// </summary>
public static class BoltNetwork
{
    /// <summary>
    /// These are fixed here; in Bolt the connect request timeout and the number of attempts come
    /// from BoltConfig.
    /// </summary>
    const float ConnectTimeout = 5f, ConnectResend = 0.5f;
    static Socket socket;
    static GameObject pump;
    internal static readonly List<BoltEntity> entities = new List<BoltEntity>();
    static readonly List<BoltConnection> connections = new List<BoltConnection>();
    static readonly Dictionary<int, BoltEntity> remote = new Dictionary<int, BoltEntity>();
    static readonly Dictionary<string, Type> tokenClasses = new Dictionary<string, Type>();
    static readonly byte[] buffer = new byte[65536];
    static readonly JsonSerializerOptions fields = new JsonSerializerOptions { IncludeFields = true };
    static bool server, canReceiveEntities;
    static bool connected;
    static UdpEndPoint target;
    static IProtocolToken token;
    static float connectStart, lastSend;
    static int nextId;

    /// <summary>Routers found by UPnP: none answers on this machine.</summary>
    public static readonly List<NatDevice> NatDevicesUPnP = new List<NatDevice>();

    public static bool isRunning => socket != null;
    public static bool isServer => isRunning && server;
    public static bool isClient => isRunning && !server;
    public static int maxConnections { get; internal set; }
    public static BoltEntity[] SceneObjects { get; private set; } = new BoltEntity[0];

    internal static void Start(UdpEndPoint endpoint, bool asServer)
    {
        socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(endpoint.ToIP());
        server = asServer;
        pump = new GameObject("BoltPump");
        UnityEngine.Object.DontDestroyOnLoad(pump);
        pump.AddComponent<BoltPump>();
        var bolt = typeof(BoltNetwork).Assembly.GetName().Name;
        foreach (var type in AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == bolt))
            .SelectMany(a => a.GetTypes())
            .Where(t => t.IsDefined(typeof(BoltGlobalBehaviourAttribute), false)))
        {
            // Every marked listener is added on both server and client, and only at start; Bolt's
            // attribute can limit a listener to the server, the client or certain scenes.
            pump.AddComponent(type);
        }
    }

    /// <summary>Detaches and destroys every entity and closes the socket.</summary>
    internal static void Stop()
    {
        if (!isRunning) return;
        if (connected && !server) Send(target, "leave");
        foreach (var e in entities.ToArray())
        {
            Detach(e);
            UnityEngine.Object.Destroy(e.gameObject);
        }

        socket.Close();
        socket = null;
        UnityEngine.Object.Destroy(pump);
        connections.Clear();
        remote.Clear();
        connected = false;
        token = null;
    }

    /// <summary>
    /// These do nothing in this stub, so NatDevicesUPnP holds only what the caller adds; Bolt
    /// searches for UPnP routers and asks them to map the port.
    /// </summary>
    public static void EnableUPnP() { }
    public static void OpenPortUPnP(ushort port) { }
    public static void DisableUPnP() { }
    /// <summary>
    /// Nothing here reads the flag, so a client creates every entity the server sends; in Bolt a
    /// false value keeps the client from receiving entities.
    /// </summary>
    public static void SetCanReceiveEntities(bool canReceive) => canReceiveEntities = canReceive;
    public static void RegisterTokenClass<T>() where T : IProtocolToken => tokenClasses[typeof(T).FullName] = typeof(T);

    /// <summary>Scene objects are the entities that no prefab made.</summary>
    public static void UpdateSceneObjectsLookup() =>
        SceneObjects = UnityEngine.Object.FindObjectsOfType<BoltEntity>().Where(e => !e.fromPrefab).ToArray();

    public static BoltEntity Instantiate(PrefabId prefab) => Create(prefab, 0);

    /// <summary>Attaches the object's entity: owned unless it came from the server.</summary>
    public static BoltEntity Attach(GameObject gameObject)
    {
        var entity = gameObject.GetComponent<BoltEntity>();
        if (entity.id == 0)
        {
            entity.id = ++nextId;
            entity.isOwner = true;
        }

        entities.Add(entity);
        Console.WriteLine("Attached entity " + gameObject.name);
        foreach (var b in gameObject.components.OfType<EntityBehaviour>()) b.Attached();
        Raise(l => l.EntityAttached(entity));
        return entity;
    }

    internal static void Detach(BoltEntity entity)
    {
        if (!entities.Remove(entity)) return;
        foreach (var b in entity.gameObject.components.OfType<EntityBehaviour>()) b.Detached();
    }

    static BoltEntity Create(PrefabId prefab, int id)
    {
        var go = new GameObject(prefab.name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        var entity = go.AddComponent<BoltEntity>();
        entity.id = id;
        entity.fromPrefab = true;
        entity.ModifySettings().serializerId = prefab.state;
        if (prefab.state != null)
        {
            entity.state = (State)Activator.CreateInstance(prefab.state, true);
            entity.state.Poll();
        }

        foreach (var type in prefab.behaviours) go.AddComponent(type);
        return Attach(go);
    }

    public static void Connect(UdpEndPoint endpoint, IProtocolToken connectToken)
    {
        target = endpoint;
        token = connectToken;
        connectStart = Time.realtimeSinceStartup;
        Raise(l => l.ConnectAttempt(endpoint));
        SendConnect();
    }

    static void SendConnect()
    {
        lastSend = Time.realtimeSinceStartup;
        Send(target, "connect\n" + token.GetType().FullName + "\n" + JsonSerializer.Serialize(token, token.GetType(), fields));
    }

    static void Send(UdpEndPoint to, string message) => socket.SendTo(Encoding.UTF8.GetBytes(message), to.ToIP());

    static void Raise(Action<GlobalEventListener> callback)
    {
        foreach (var listener in UnityEngine.Object.FindObjectsOfType<GlobalEventListener>()) callback(listener);
    }

    /// <summary>Reads the socket, sends the server's states, and runs the state callbacks.</summary>
    internal static void Pump()
    {
        while (socket != null && socket.Available > 0)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int length;
            try
            {
                length = socket.ReceiveFrom(buffer, ref from);
            }
            catch (SocketException)
            {
                break;
            }

            Receive(UdpEndPoint.From((IPEndPoint)from), Encoding.UTF8.GetString(buffer, 0, length).Split('\n'));
        }

        if (socket == null) return;
        var now = Time.realtimeSinceStartup;
        if (server)
        {
            // Every owned entity goes to every connection on every pump; Bolt has no equivalent of
            // this, since it applies scoping, priority and a send rate.
            foreach (var e in entities.Where(e => e.isOwner))
            {
                var message = string.Join("\n", "entity", e.id, e.gameObject.name, e.state?.GetType().AssemblyQualifiedName,
                    string.Join(";", e.gameObject.components.OfType<EntityBehaviour>().Select(b => b.GetType().AssemblyQualifiedName)),
                    e.state?.Write());
                foreach (var c in connections) Send(c.remoteEndPoint, message);
            }
        }
        else if (token != null && !connected && now - connectStart > ConnectTimeout)
        {
            token = null;
            Raise(l => l.ConnectFailed(target));
        }
        else if (token != null && !connected && now - lastSend > ConnectResend)
        {
            SendConnect();
        }

        foreach (var e in entities.ToArray()) e.state?.Poll();
    }

    static void Receive(UdpEndPoint from, string[] m)
    {
        if (server && m[0] == "connect")
        {
            var connection = connections.Find(c => c.remoteEndPoint == from);
            if (connection == null && connections.Count >= maxConnections)
            {
                Send(from, "refuse");
                return;
            }

            Send(from, "accept");
            if (connection != null) return;
            connection = new BoltConnection { remoteEndPoint = from };
            if (tokenClasses.TryGetValue(m[1], out var tokenClass)) connection.ConnectToken = (IProtocolToken)JsonSerializer.Deserialize(m[2], tokenClass, fields);
            connections.Add(connection);
            Raise(l => l.Connected(connection));
        }
        else if (server && m[0] == "leave")
        {
            connections.RemoveAll(c => c.remoteEndPoint == from);
        }
        else if (!server && token != null && !connected && m[0] == "accept")
        {
            connected = true;
            Raise(l => l.Connected(new BoltConnection { remoteEndPoint = target }));
        }
        else if (!server && token != null && !connected && m[0] == "refuse")
        {
            token = null;
            Raise(l => l.ConnectRefused(target));
        }
        else if (!server && connected && m[0] == "entity")
        {
            var id = int.Parse(m[1]);
            if (!remote.TryGetValue(id, out var entity) || !entity)
            {
                var behaviours = m[4].Split(";", StringSplitOptions.RemoveEmptyEntries).Select(t => Type.GetType(t)).ToArray();
                // Bolt finds a prefab by its id in the prefab database; this stub rebuilds the
                // object from the type names that the server sent.
                entity = remote[id] = Create(new PrefabId(m[2], m[3] == "" ? null : Type.GetType(m[3]), behaviours), id);
            }

            entity.state?.Read(m[5]);
        }
    }
}
