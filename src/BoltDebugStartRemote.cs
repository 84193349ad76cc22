/*
 * Runs the multiplayer start menu with Unity's immediate-mode GUI, starts Bolt as host or client,
 * and then drives level loading. OnGUI draws one screen per value of mode: peer type, host setup,
 * join, or lobby. The Start and Connect buttons run BoltStartup, and Bolt connection callbacks
 * move mode on from there. When the server info entity's Started property arrives, mapState leaves
 * None (a client also waits for PlanePosition), and Update steps it through loading until
 * LoadingDone attaches the local player and destroys this object. Menu settings persist in
 * PlayerPrefs, and the object survives scene loads until it destroys itself.
 */
using Bolt;
using Bolt.Utils;
using TheForest.Save;
using UnityEngine;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System;

public class BoltDebugStartRemote : Bolt.GlobalEventListener
{

    /// <summary>
    /// Public styles are serialized by Unity, so they are set on the component and shared by the
    /// menu controls drawn below.
    /// </summary>
    public GUIStyle OptionsRow;
    public GUIStyle LabelSmall;
    public GUIStyle LabelNormal;
    public GUIStyle LabelBig;
    public GUIStyle LabelLog;
    public GUIStyle TipLabel;
    public GUIStyle TextField;
    public GUIStyle LabelWarn;
    public GUIStyle LabelGood;
    public GUIStyle LabelBold;
    public GUIStyle LabelBoldSmall;
    public GUIStyle Button;
    /// <summary>
    /// Seconds the host waits for automatic router configuration, counted down in the lobby before
    /// "Start Game" shows.
    /// </summary>
    const int UPNP_WAIT_TIME = 5;

    /// <summary>
    /// Awake overwrites both defaults with the last values saved in PlayerPrefs; the port stays
    /// text and GetServerPort parses it.
    /// </summary>
    public string address = "127.0.0.1";
    public string port = "27000";

    private string TipServer_ = "Manually input the ip address and port number of the host you want to play on. This is a temporary solution until Steam is fully integrated.";
    /// <summary>
    /// Shown under the join fields in ClientSelected.
    /// </summary>
    private string TipClient_ = "Manually input the ip address and port number of the host you want to play on. This is a temporary solution until Steam is fully integrated.";

	// server starting parameters
	public int PlaneCrashSiteCount = 10;

    // server
        bool boltReady = false;

    /// <summary>
    /// True only while BoltStartup sits between starting Bolt and its final yield, which makes
    /// OnGUI show the "Initializing" label.
    /// </summary>
    bool boltStarting = false;
    /// <summary>
    /// Set only on clients, when the host's Started property arrives; it picks the "finish loading"
    /// wait label in the lobby.
    /// </summary>
    bool serverStarted = false;
    // LoadSave.OnGameStart is static and outlives this object, so only the first lobby of a run
    // subscribes to it.
    static bool gameStartSubscribed = false;
    /// <summary>
    /// Current menu screen; it starts at SelectingPeerType, the first enum value.
    /// </summary>
    StartState mode;

    // client
    List<string> clientLog = new List<string>();

    /// <summary>
    /// Level-load progression stepped by Update; while it is None, OnGUI shows the menu instead of
    /// load progress.
    /// </summary>
    enum MapState
    {
        None,
        Begin,
        Loading,
        Done,
        Playing
    }
    MapState mapState;

    /// <summary>
    /// Menu screens; ClientSelected, ClientConnecting and ClientConnectFailed share one screen that
    /// differs in what is editable.
    /// </summary>
    enum StartState
    {
        SelectingPeerType,
        ServerSelected,
        ClientSelected,
        ClientConnecting,
        ClientConnected,
        ClientConnectFailed,
        Lobby
    }

    /// <summary>
    /// Found on this same object in Start; enabling it begins the level load, and its progress
    /// feeds the percentage in OnGUI.
    /// </summary>
    LoadAsync loadAsync;
    /// <summary>
    /// Below zero means the router wait has not begun; Lobby_Server_Router stamps it on the first
    /// frame Bolt is ready.
    /// </summary>
    float upnpStartTime;
    Vector2 clientLogScroll;
    Vector2 playerListScroll;

    /// <summary>
    /// A client starts loading only after both the Started and PlanePosition properties have
    /// arrived, in either order.
    /// </summary>
    private bool startedArrived = false;
    private bool positionArrived = false;

    /// <summary>
    /// Started in Awake so the prefab database loads while the menu is shown; BoltStartup waits on
    /// it before starting Bolt.
    /// </summary>
    private ResourceRequest prefabDatabaseRequest;

    private string playerName = "Unknown";

    private string serverName = "The Forest Server";

    /// <summary>
    /// Kept as the edited text; GetPlayerCount turns it into a number.
    /// </summary>
    private string playerCount = "4";

    /// <summary>
    /// Either "NO" or "YES"; it sets the upper player limit used by the max-players field and
    /// GetPlayerCount, 8 or 128.
    /// </summary>
    private string allowHighPlayerCount = "NO";

    /// <summary>
    /// Empty until FindExternalIP completes; UPnPFailed falls back to this address when it is set.
    /// </summary>
    private string externalIP = string.Empty;

    void Awake()
    {
        // Keeps the menu alive across scene loads; LoadingDone or Back later destroys it.
        DontDestroyOnLoad(gameObject);

        upnpStartTime = -1f;

        address = PlayerPrefs.GetString("LastServerIp", "127.0.0.1");
        port = PlayerPrefs.GetString("LastServerPort", "27000");
        playerName = PlayerPrefs.GetString("PlayerName", "Unknown");
        playerCount = PlayerPrefs.GetString("MaxPlayers", "4");
        serverName = PlayerPrefs.GetString("ServerName", "The Forest Server");
        allowHighPlayerCount = PlayerPrefs.GetString("HighPlayerCount", "NO");

        // Loaded asynchronously.
        prefabDatabaseRequest = Resources.LoadAsync<Bolt.PrefabDatabase>("BoltPrefabDatabase");

        if (gameStartSubscribed) return;
        gameStartSubscribed = true;

        // On the host only, each game start pushes the animal spawn timer 20 seconds past now,
        // updates the tree grid from the scene objects, and attaches building entities.
        LoadSave.OnGameStart += () =>
        {
            if (BoltNetwork.isServer)
            {
                AnimalSpawnController.lastUpdate = Time.realtimeSinceStartup + 20f;
                
                CoopTreeGrid.Update(BoltNetwork.SceneObjects);

                AttachBuildings();
            }
        };
    }

    /// <summary>
    /// Scans every BoltEntity in the scene and attaches any unattached one whose serializer is the
    /// fire, building or construction state, so those objects go onto the network; on clients it
    /// does nothing.
    /// </summary>
    static void AttachBuildings()
    {
        if (BoltNetwork.isServer)
        {
            foreach (var obj in GameObject.FindObjectsOfType<BoltEntity>())
            {
                if (!obj.IsAttached())
                {
                    // The settings expose the serializer id that the type test below compares.
                    var mod = obj.ModifySettings();

                    if (
                        mod.serializerId == BoltInternal.StateSerializerTypeIds.IFireState ||
                        mod.serializerId == BoltInternal.StateSerializerTypeIds.IBuildingState ||
                        mod.serializerId == BoltInternal.StateSerializerTypeIds.IConstructionState)
                    {
                        BoltNetwork.Attach(obj.gameObject);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Coroutine that asks a public web service for this machine's address and keeps only the
    /// digits and dots of the reply, so a labelled reply with a trailing newline becomes the bare
    /// dotted number.
    /// </summary>
    IEnumerator FindExternalIP()
    {
        WWW req = new WWW("http://www.realip.info/api/p/realip.php");

        yield return req;

        if (req.isDone)
        {
            externalIP = Regex.Replace(req.text, "[^\\d\\.]+", string.Empty);
        }
    }

    // Use this for initialization
    void Start()
    {
        // Clears the disconnect flag so an earlier session's disconnect doesn't carry into this
        // one.
        CoopPlayerCallbacks.WasDisconnectedFromServer = false;

        loadAsync = GetComponent<LoadAsync>();

        StartCoroutine(FindExternalIP());
    }

    /// <summary>
    /// Starts loading once both client properties have arrived; the None check stops a repeated
    /// callback from restarting a load already underway.
    /// </summary>
    void CheckClientStart()
    {
        if (startedArrived && positionArrived && mapState == MapState.None)
        {
            mapState = MapState.Begin;
        }
    }

    /// <summary>
    /// Bolt calls this for each attached entity; only the server info entity matters, and its
    /// callbacks decide when loading starts.
    /// </summary>
    public override void EntityAttached(BoltEntity entity)
    {
        if (entity.StateIs<ICoopServerInfo>())
        {
            var state = entity.GetState<ICoopServerInfo>();

            // On the host, Started is set by its own Start Game button, so the change starts the
            // host's load directly.
            if (BoltNetwork.isServer)
            {
                state.AddCallback("Started", () =>
                {
                    if (mapState == MapState.None)
                    {
                        mapState = MapState.Begin;
                    }
                });
            }
            else
            {
                // Clients record that the host started and then wait on CheckClientStart for the
                // plane position as well.
                state.AddCallback("Started", () =>
                {
                    serverStarted = true;

                    startedArrived = true;

                    CheckClientStart();
                });

                state.AddCallback("PlanePosition", () =>
                {
                    positionArrived = true;

                    CheckClientStart();
                });
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        // Advances the load state machine at most one step per frame; None and Playing do nothing
        // here.
        switch (mapState)
        {
            case MapState.Begin:

                {
                    CoopPlayerCallbacks.ClearTrees();

                    // The loader's own GUI is hidden because OnGUI draws the percentage itself.
                    loadAsync.showGUI = false;
                    loadAsync.enabled = true;

                    mapState = MapState.Loading;
                }
                break;

            case MapState.Loading:

                {
                    if (loadAsync.isDone)
                    {
                        mapState = MapState.Done;
                    }
                }
                break;

            case MapState.Done:

                {
                    // Turns off the camera on this object so it stops rendering once the level is
                    // loaded.
                    camera.enabled = false;

                    StartCoroutine(LoadingDone());

                    // Playing keeps Update idle while the LoadingDone coroutine finishes and
                    // destroys the object.
                    mapState = MapState.Playing;
                }
                break;
        }
    }

    string EditTextField(string label, string value, string prefs, System.Func<string, string> filter)
    {
        return EditTextField(label, value, prefs, true, filter);
    }

    string EditTextField(string label, string value, string prefs, bool enabled)
    {
        return EditTextField(label, value, prefs, enabled, null);
    }

    /// <summary>
    /// Draws one labelled text row and returns the value, edited or not; an edit is ignored when
    /// disabled, passed through filter when one is given, and stored under prefs when that key is
    /// non-null. The finally block restores GUI.enabled so a thrown exception can't leave later
    /// controls disabled.
    /// </summary>
    string EditTextField(string label, string value, string prefs, bool enabled, System.Func<string, string> filter)
    {
        GUI.enabled = enabled;

        try
        {
            GUILayout.BeginHorizontal(OptionsRow);
            GUILayout.Label(label, LabelSmall, GUILayout.Width(300));
            string newValue = GUILayout.TextField(value, TextField);
            if (newValue != value && enabled)
            {
                value = newValue;

                if (filter != null)
                {
                    value = filter(value);
                }

                if (prefs != null)
                {
                    PlayerPrefs.SetString(prefs, value);
                }
            }
            GUILayout.EndHorizontal();
        }
        finally
        {
            GUI.enabled = true;
        }

        return value;
    }
    /// <summary>
    /// First screen; the name is cut to its first 16 characters as it is typed, so a 20-character
    /// entry keeps only 16.
    /// </summary>
    void SelectPeerType()
    {
        GUILayout.Label("Multiplayer", LabelBold);

        playerName = EditTextField("Enter Your Name:", playerName, "PlayerName", newName =>
        {
            return newName.Length > 16 ? newName.Substring(0, 16) : newName;
        });

        if (ExpandButton("Host game"))
        {
            // Flushes the edited name to disk before the next screen is chosen.
            PlayerPrefs.Save();

            mode = StartState.ServerSelected;
        }

        GUILayout.Space(10);


        if (ExpandButton("Join game"))
        {
            PlayerPrefs.Save();

            mode = StartState.ClientSelected;
        }
    }

    private void OnGUI()
    {
        GUI.DrawTexture(new Rect(10, 10, 100, 22), Resources.Load("DaikonForgeLogoLight", typeof(Texture2D)) as Texture2D, ScaleMode.ScaleToFit);

        // Margins are 15% of the width and 5% of the height, so at 1920x1080 the area starts at
        // 288,54 and is 1344x972.
        float mx = Screen.width * 0.15f;
        float my = Screen.height * 0.05f;

        GUILayout.BeginArea(new Rect(mx, my, Screen.width - (mx * 2), Screen.height - (my * 2)));
        GUILayout.BeginVertical();


        if (boltStarting)
        {
            GUILayout.Label("Initializing Multiplayer ...", LabelBold);
        }

        // The menu shows only before loading begins; after that the cursor is locked and only load
        // progress is drawn.
        if (mapState == MapState.None)
        {
            Screen.lockCursor = false;

            switch (mode)
            {
                case StartState.SelectingPeerType:
                    SelectPeerType();
                    break;
                case StartState.ServerSelected:
                    Server_Setup();
                    break;
                case StartState.ClientSelected:
                case StartState.ClientConnecting:
                case StartState.ClientConnectFailed:
                    ClientSelected();
                    break;
			    case StartState.Lobby:
				    Lobby();
                    break;
            }

            GUILayout.Space(10);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Back", Button, GUILayout.ExpandWidth(false)))
            {
                Back();
            }
            GUILayout.FlexibleSpace();
            // Draws the host's Start Game button or the client's wait label to the right of Back,
            // but only in the lobby.
            Lobby_Server_Start();
            GUILayout.EndHorizontal(); // Horizontal
        }
        else
        {
            Screen.lockCursor = true;

            if (loadAsync.enabled)
            {
                // Adds one point and clamps, so a progress of 0 shows 1%, 0.5 shows 51%, and 0.995
                // is held at 100%.
                int pct = Mathf.RoundToInt(Mathf.Clamp((loadAsync.progress * 100) + 1, 0, 100));

                GUILayout.FlexibleSpace();
                GUILayout.Label("Loading: " + pct + "%", LabelBig);
                GUILayout.FlexibleSpace();
            }
        }


        GUILayout.EndVertical();
        GUILayout.EndArea();
    }


    void Lobby_Server_Start()
    {

        if (mode == StartState.Lobby)
        {
            if (BoltNetwork.isRunning)
            {
                if (BoltNetwork.isServer)
                {

                    // Start Game appears only after the router wait has run its full time.
                    if (UPnPWaitDone())
                    {

                        if (GUILayout.Button("Start Game", Button, GUILayout.ExpandWidth(false)))
                        {

                            // A continued game pushes the animal spawn timer 30 seconds past now.
                            if (TitleScreen.StartGameSetup.Type == TitleScreen.GameSetup.InitType.Continue)
                            {
                                AnimalSpawnController.lastUpdate = Time.realtimeSinceStartup + 30f;
                            }

                            // after server is started, we can disable UPNP
                            BoltNetwork.DisableUPnP();
                            // and signal all clients to begin loading the level
                            CoopServerInfo.Instance.state.Started = true;
                        }
                    }
                    else
                    {
                        // Countdown of whole seconds left, clamped to 0..5; after 2.7 seconds it
                        // reads 5 - 2 = 3.
                        GUILayout.Label(
                            string.Format("Waiting for automatic router configuration ... {0} ", Mathf.Clamp(UPNP_WAIT_TIME - (int)UPnPWaitTime(), 0, UPNP_WAIT_TIME)),
                            LabelNormal);
                    }

                }
                else if (serverStarted)
                {
                    GUILayout.Label(
                        "Waiting for host to finish loading game ... ",
                        LabelGood);
                }
                else
                {
                    GUILayout.Label(
                        "Waiting for host to start ... ",
                        LabelNormal);
                }
            }
        }
    }


    /// <summary>
    /// Coroutine that starts Bolt as host or client. boltReady stays false until its last frame,
    /// which holds back the router checks until then.
    /// </summary>
    IEnumerator BoltStartup(bool server)
    {
        PlayerPrefs.Save();

        // Waits for the prefab database request started in Awake.
        yield return prefabDatabaseRequest;

        boltReady = false;

        boltStarting = true;

        yield return null; // to let "FullBright" screen appear

        if (server)
        {
            var config = BoltRuntimeSettings.instance.GetConfigCopy();
            // The host takes one slot, so a count of 4 allows 3 incoming connections.
            config.serverConnectionLimit = GetPlayerCount() - 1; // 1 less for host

            BoltLauncher.StartServer(new UdpKit.UdpEndPoint(UdpKit.UdpIPv4Address.Any, GetServerPort()), config);

            // A continue with nothing to resume is turned into a new game.
            if (TitleScreen.StartGameSetup.Type == TitleScreen.GameSetup.InitType.Continue && !LevelSerializer.CanResume)
            {
                TitleScreen.StartGameSetup.Type = TitleScreen.GameSetup.InitType.New;
            }

            // Asks the router to forward the server port; Lobby_Server_Router then reports the
            // mapping result.
            BoltNetwork.EnableUPnP();
            BoltNetwork.OpenPortUPnP(GetServerPort());
        }
        else
        {
            // Clients bind any local port and connect later in this coroutine.
            BoltLauncher.StartClient(UdpKit.UdpEndPoint.Any);

            TitleScreen.StartGameSetup.Type = TitleScreen.GameSetup.InitType.New;
        }

        // Incoming entities are held back until LoadingDone has attached the local player and
        // re-enabled them.
        BoltNetwork.SetCanReceiveEntities(false);

        // Registered before connecting so the connect token carrying the player name can be
        // serialized.
        BoltNetwork.RegisterTokenClass<CoopConnectToken>();

        if (server)
        {
            // The server info entity carries the name, slots, plane position, player names and
            // Started flag to every client.
            var info = BoltNetwork.Instantiate(BoltPrefabs.CoopServerInfo);

            info.transform.position = new Vector3(0, 0, 0);

            var s = CoopServerInfo.Instance.state;
            s.ServerName = this.serverName;
            // Counts the host together with its connections.
            s.MaxPlayers = BoltNetwork.maxConnections + 1;

            if (TitleScreen.StartGameSetup.Type == TitleScreen.GameSetup.InitType.New)
            {
                // New games pick one of PlaneCrashSiteCount plane positions (0 to 9 by default),
                // sent to clients as a string.
                s.PlanePosition = UnityEngine.Random.Range(0, PlaneCrashSiteCount).ToString();
            }

            // Only the host is listed at first, in slot 0.
            s.PlayerCount = 1;
            s.PlayerNames[0] = GetName() + " (Host)";
        }
        else
        {
            // A malformed address makes UdpEndPoint.Parse fail, so no connect is attempted; it is
            // logged and shut down like a failed connect.
            try
            {
                BoltNetwork.Connect(UdpKit.UdpEndPoint.Parse(address + ":" + GetServerPort()), new CoopConnectToken { PlayerName = GetName() });
            }
            catch
            {
                WriteClientLog("Connection to {0}:{1} ... FAILED", address, GetServerPort());

                mode = StartState.ClientConnectFailed;
                BoltLauncher.Shutdown();
            }

            PlayerSpawn.LoadSavedCharacter = TitleScreen.StartGameSetup.Type == TitleScreen.GameSetup.InitType.Continue;
        }

        yield return null;

        // Both flags flip one frame after Bolt starts, following the earlier yield.
        boltStarting = false;

        boltReady = true;
    }

    /// <summary>
    /// A y offset far beyond any content height makes the scroll view show the end of the log.
    /// </summary>
    void ScrollToBottom()
    {
        clientLogScroll.y = 1e10f;
    }

    /// <summary>
    /// Formats and appends one log line, and jumps the view to the newest entry.
    /// </summary>
    void WriteClientLog(string format, params object[] args)
    {
        ScrollToBottom();

        clientLog.Add(string.Format(format, args));
    }

    public override void ConnectAttempt(UdpKit.UdpEndPoint endpoint)
    {
        WriteClientLog("Connecting to {0} ... ", endpoint);
    }

    public override void ConnectFailed(UdpKit.UdpEndPoint endpoint)
    {
        WriteClientLog("Connection to {0} ... FAILED", endpoint);

        // Shuts Bolt down; ClientConnectFailed keeps the join fields locked and the log visible
        // until Back is pressed.
        mode = StartState.ClientConnectFailed;
        BoltLauncher.Shutdown();
    }

    public override void ConnectRefused(UdpKit.UdpEndPoint endpoint)
    {
        WriteClientLog("Connection to {0} ... REFUSED", endpoint);

        mode = StartState.ClientConnectFailed;
        BoltLauncher.Shutdown();
    }

    /// <summary>
    /// Moves to the lobby once the connection is made.
    /// </summary>
    public override void Connected(BoltConnection connection)
    {
        WriteClientLog("Connection to {0} ... SUCCESS", connection.remoteEndPoint);

        mode = StartState.Lobby;
    }

    bool ExpandButton(string label)
    {
        return ExpandButton(label, Button);
    }

    /// <summary>
    /// A button that stretches to fill the space left in the layout.
    /// </summary>
    bool ExpandButton(string label, GUIStyle style)
    {
        return GUILayout.Button(label, style, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
    }

    /// <summary>
    /// Runs once after the level loads: the host spawns the mission and weather entities, a
    /// continued game waits for its save and saved character, and then the local player is attached
    /// and entity receiving resumes.
    /// </summary>
    IEnumerator LoadingDone()
    {
        if (BoltNetwork.isServer)
        {
            BoltNetwork.Instantiate(BoltPrefabs.CoopBuildMission).transform.position = new Vector3(0, 25, 0);

            BoltNetwork.Instantiate(BoltPrefabs.CoopWeatherProxy).transform.position = new Vector3(0, 50, 0);
        }

        yield return null;

        if (TitleScreen.StartGameSetup.Type == TitleScreen.GameSetup.InitType.Continue)
        {
            // Polls every frame until the save has deserialized and the saved character is loaded.
            while (LevelSerializer.IsDeserializing || PlayerSpawn.LoadSavedCharacter)
            {
                yield return null;
            }
        }

        CoopUtils.AttachLocalPlayer(playerName);
        
        // The scene-object lookup is refreshed before entities are accepted again, so newly
        // arriving entities can be matched to scene objects.
        BoltNetwork.UpdateSceneObjectsLookup();
        BoltNetwork.SetCanReceiveEntities(true);

        // Removes the menu, whose work ends here.
        Destroy(gameObject);
    }

    /// <summary>
    /// Parses the typed count with a minimum of 2, capped at 8 unless high counts are allowed; "1"
    /// gives 2, "12" with "NO" gives 8, and text that won't parse gives 8.
    /// </summary>
    int GetPlayerCount()
    {
        try
        {
            int parsedCount = Math.Max(2, int.Parse(playerCount));
            if(allowHighPlayerCount == "NO")
            {
                parsedCount = Mathf.Clamp(parsedCount, 2, 8);
            }
            return parsedCount;
        }
        catch
        {
        }

        return 8;
    }

    void Server_Setup()
    {
        GUILayout.Label("Host Game", LabelBold);

        serverName = EditTextField("Game Name", serverName, "ServerName", newValue =>
        {
            return newValue.Length > 16 ? newValue.Substring(0, 16) : newValue;
        });

        // The filter lets an empty value through so the field can be cleared while typing, clamps
        // numbers to the allowed range ("20" becomes "8" under "NO"), and keeps the previous text
        // when the input won't parse.
        playerCount = EditTextField("Max Players (2-" + (allowHighPlayerCount == "NO" ? 8 : 128) + ")", playerCount, "MaxPlayers",
        newValue =>
            {
                try
                {
                    if (newValue != string.Empty)
                    {
                        int v = Mathf.Clamp(int.Parse(newValue), 2, allowHighPlayerCount == "NO" ? 8 : 128);
                        return v.ToString();
                    }

                    return newValue;
                }
                catch
                {
                }

                return playerCount;
            });

        GUILayout.BeginHorizontal(OptionsRow);
        GUILayout.Label("Experimental High Player Count", LabelSmall, GUILayout.Width(300));
        if (GUILayout.Button(allowHighPlayerCount, Button))
        {
            if (allowHighPlayerCount == "NO")
            {
                allowHighPlayerCount = "YES";
            }
            else
            {
                allowHighPlayerCount = "NO";
            }
        }
        GUILayout.EndHorizontal();

        if(allowHighPlayerCount == "YES")
        {
            GUILayout.Label("The recommended player count is 2-8 players, anything above that is not gurantueed to work properly", LabelWarn);
        }

        // mode moves to Lobby at once, but Lobby draws nothing until the server info entity
        // exists.
        if(ExpandButton("Start"))
        {
			StartCoroutine(BoltStartup(true));
            mode = StartState.Lobby;
        }
    }

    /// <summary>
    /// Any text that isn't a number from 0 to 65535 falls back to 27000, so "70000" gives 27000.
    /// </summary>
    ushort GetServerPort()
    {
        try
        {
            return ushort.Parse(port);
        }
        catch
        {
        }

        return 27000;
    }

    /// <summary>
    /// Draws nothing until the server info entity exists; only the host gets the router section.
    /// </summary>
    void Lobby()
    {
        if (CoopServerInfo.Instance)
        {
            GUILayout.Label("Lobby: " + CoopServerInfo.Instance.state.ServerName, LabelBold);

            if (BoltNetwork.isServer)
            {
                Lobby_Server_Router();
            }

            GUILayout.BeginHorizontal();

            Lobby_PlayerList();

            GUILayout.EndHorizontal();

        }
    }

    /// <summary>
    /// Lists the player-name slots, skipping the empty ones.
    /// </summary>
    void Lobby_PlayerList()
    {
        GUILayout.BeginHorizontal(); // lobby player info start
        

        if (CoopServerInfo.Instance)
        {
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));

            var s = CoopServerInfo.Instance.state;

            GUILayout.Label(string.Format("Players: {0} / {1}",
                s.PlayerCount,
                s.MaxPlayers),
                LabelSmall);

            playerListScroll = Log(playerListScroll, () =>
            {
                for (int i = 0; i < s.PlayerNames.Length; i++)
                {
                    if (!string.IsNullOrEmpty(s.PlayerNames[i]))
                    {
                        GUILayout.Label(s.PlayerNames[i], LabelSmall);
                    }
                }
            });

            GUILayout.EndVertical();
        }

        GUILayout.EndHorizontal(); // lobby player info end
    }


    /// <summary>
    /// False until the start time is stamped, then true once UPNP_WAIT_TIME seconds have passed.
    /// </summary>
    bool UPnPWaitDone()
    {
        return upnpStartTime >= 0 && UPnPWaitTime() >= UPNP_WAIT_TIME;
    }

    float UPnPWaitTime()
    {
        return Time.realtimeSinceStartup - upnpStartTime;
    }

    /// <summary>
    /// True only on a ready host after the wait, when some NAT device with a known public address
    /// reports the server port as mapped externally.
    /// </summary>
    bool UPnPConfigIsDone()
    {
        if (!boltReady)
        {
            return false;
        }

        if (BoltNetwork.isClient)
        {
            return false;
        }

        return
            UPnPWaitDone() &&
            (
                BoltNetwork.NatDevicesUPnP
                    .Where(x => x.PublicAddress != UdpKit.UdpIPv4Address.Any)
                    .GroupBy(x => x.PublicAddress)
                    .Any(g => g.Any(d => d.Ports.Any(p => p.Status == NatPortMappingStatus.Mapped && p.External == GetServerPort())))
            );
    }

    /// <summary>
    /// Host router status: with no device it waits and then fails; a device reporting a private
    /// address fails at once; a mapped port succeeds; otherwise it waits until the wait time ends
    /// and then fails.
    /// </summary>
    void Lobby_Server_Router()
    {
        GUILayout.Label("Network Information", LabelSmall);

        GUILayout.BeginVertical(GUI.skin.box, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        {
            if (boltReady)
            {
                if (upnpStartTime < 0)
                {
                    // Starts the wait clock on the first frame Bolt is ready.
                    upnpStartTime = Time.realtimeSinceStartup;
                }

                var devices = BoltNetwork.NatDevicesUPnP
                    .Where(x => x.PublicAddress != UdpKit.UdpIPv4Address.Any)
                    .GroupBy(x => x.PublicAddress);

                if (devices.Count() == 0)
                {
                    if (UPnPWaitDone())
                    {
                        UPnPFailed();
                    }
                    else
                    {
                        GUILayout.Label(
                                    "Automatic configuration in progress ...",
                                    LabelNormal);
                    }
                }
                else
                {
                    if (devices.Any(x => x.Key.IsPrivate))
                    {
                        UPnPFailed();
                    }
                    else if (UPnPConfigIsDone())
                    {
                        UPnPSuccess(externalIP);
                    }
                    else
                    {
                        if (UPnPWaitDone())
                        {
                            UPnPFailed();
                        }
                        else
                        {
                            GUILayout.Label(
                                "Automatic configuration in progress ...",
                                LabelNormal);
                        }
                    }
                }
            }
            else
            {
                GUILayout.Label(
                            "Initializing, please wait ...",
                            LabelNormal);
            }
        }
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Shows the address found by the web lookup together with the manual forwarding warning, or a
    /// connectivity warning if no address was found.
    /// </summary>
    void UPnPFailed()
    {
        if (externalIP != string.Empty)
        {
            UPnPSuccess(externalIP);

            GUILayout.Label(
                "We were not able to automatically forward ports in your router. You need to manually go into your router and forward port 27000 to your computers LAN ip-address.",
                LabelWarn);
        }
        else
        {
            GUILayout.Label(
                "Could not resolve your public ip address, are you connected to the internet?",
                LabelWarn);
        }
    }

    /// <summary>
    /// Shows the address and the parsed server port for players to share.
    /// </summary>
    void UPnPSuccess(string ip)
    {
        GUILayout.Label(
            string.Format("Your external ip address is {0} and the game is running on port number {1}, give this to your friends that you want to play with!", ip, GetServerPort()),
            LabelGood);
    }

    /// <summary>
    /// Address and port can be edited only in ClientSelected; while connecting or after a failure
    /// the log is shown instead of the Connect button.
    /// </summary>
    void ClientSelected()
    {
        GUILayout.Label("Join Game", LabelBold);

        address = EditTextField("Server Address", address, "LastServerIp", mode == StartState.ClientSelected);
        port = EditTextField("Server Port", port, "LastServerPort", mode == StartState.ClientSelected);

        GUILayout.Label(TipClient_, LabelGood);

        if (mode == StartState.ClientSelected)
        {
            if (ExpandButton("Connect"))
            {
				StartCoroutine(BoltStartup(false));
				mode = StartState.ClientConnecting;
                // Starts an empty log for this attempt.
                clientLog = new List<string>();
            }
        }
        else
        {
            clientLogScroll = Log(clientLogScroll, () =>
            {
                for (int i = 0; i < clientLog.Count; i++)
                {
                    GUILayout.Label(clientLog[i], LabelLog);
                }
            });
        }
    }



    /// <summary>
    /// Falls back to "Unknown" when the name is null or empty.
    /// </summary>
    string GetName()
    {
        if (string.IsNullOrEmpty(playerName))
        {
            return "Unknown";
        }

        return playerName;
    }

    /// <summary>
    /// Draws the given content inside a boxed scroll view and returns the new scroll position,
    /// which the caller must store for the next frame.
    /// </summary>
    Vector2 Log(Vector2 scroll, System.Action gui)
    {
        GUILayout.BeginVertical(GUI.skin.box, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true)); // debug start log start
        scroll = GUILayout.BeginScrollView(scroll); // clientLogScroll
        gui();
        GUILayout.EndScrollView(); // clientLogScroll
        GUILayout.EndHorizontal(); // debug start log end
        return scroll;
    }

    /// <summary>
    /// Leaving a screen that may have started Bolt shuts it down and returns to peer selection;
    /// from peer selection it destroys the menu and loads scene 0.
    /// </summary>
    void Back()
    {
        switch (mode)
        {
            case StartState.ServerSelected:
            case StartState.ClientConnecting:
            case StartState.ClientConnectFailed:
			case StartState.Lobby:
                BoltLauncher.Shutdown();

                clientLog = new List<string>();
                mode = StartState.SelectingPeerType;
                // Cleared so the router checks wait again after a restart.
                boltReady = false;

                break;
            case StartState.ClientSelected:
                mode = StartState.SelectingPeerType;
                break;
            case StartState.SelectingPeerType:
                Destroy(gameObject);
                Application.LoadLevel(0);
                break;
        }
    }
}
