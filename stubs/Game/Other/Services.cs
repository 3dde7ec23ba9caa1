// Stand-in for the game's run services (GameHandler and its services/statuses, LoadingScreenHandler, Peak.Network state, MainMenu): plain state the host program sets; see README.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Settings;

public abstract partial class GameService { }
public abstract partial class GameStatus { }
public partial class SceneSwitchingStatus : GameStatus { }
public partial class IsDisconnectingForOfflineMode : GameStatus { }
public partial class IsDisconnectingForRegionSwap : GameStatus { }

/// <summary>Found through the static Instance set in Awake; services are made on first request.</summary>
public partial class GameHandler : MonoBehaviour
{
    public static GameHandler Instance;
    public static bool Initialized => Instance != null;
    public SettingsHandler SettingsHandler { get; private set; } = new SettingsHandler();
    private readonly List<GameService> services = new List<GameService>();
    private readonly List<GameStatus> statuses = new List<GameStatus>();

    private void Awake() => Instance = this;

    public static T GetService<T>() where T : GameService, new()
    {
        foreach (GameService service in Instance.services) if (service is T found) return found;
        T made = new T();
        Instance.services.Add(made);
        return made;
    }

    public static void AddStatus<T>(T status) where T : GameStatus => Instance.statuses.Add(status);
    public static void ClearStatus<T>() where T : GameStatus => Instance?.statuses.RemoveAll(s => s is T);

    public static bool TryGetStatus<T>(out T status) where T : GameStatus
    {
        status = null;
        if (Instance == null) return false;
        foreach (GameStatus held in Instance.statuses) if (held is T found) { status = found; return true; }
        return false;
    }
}

public enum OffOnMode { OFF, ON }
public partial class PhotosensitiveSetting : EnumSetting<OffOnMode> { }

/// <summary>The loading flag is the host's to set while a scene loads.</summary>
public partial class LoadingScreenHandler : RetrievableResourceSingleton<LoadingScreenHandler>
{
    public static bool loading;
    public GameObject loadingScreenPrefabBasic;
}

public partial class MainMenu : MonoBehaviour
{
    public Button playSoloButton;
}

namespace Peak.Network
{
    public static partial class NetworkingUtilities
    {
        public static bool EnteringRoom { get; set; }
        public static bool ConnectingToNetwork { get; set; }
    }

    public static partial class NetCode
    {
        public static partial class Session
        {
            public static bool IsOffline => PhotonNetwork.OfflineMode;
            public static bool IsHost => PhotonNetwork.IsMasterClient;
            public static bool InRoom => PhotonNetwork.InRoom;
        }

        public static partial class Matchmaking
        {
            public static bool InLobby => PhotonNetwork.InLobby;
            public static bool HasPendingInvite { get; set; }
        }
    }
}
