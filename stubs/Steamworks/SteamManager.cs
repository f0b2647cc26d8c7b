// Stand-in for Steamworks.NET's SteamManager script: plain in-memory replacement so the game's code runs without it.
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    private static SteamManager s_instance;
    private bool m_bInitialized;

    public static bool Initialized => s_instance != null && s_instance.m_bInitialized;

    private void Awake()
    {
        if (s_instance != null) { Destroy(gameObject); return; }
        s_instance = this;
        DontDestroyOnLoad(gameObject);
        m_bInitialized = SteamAPI.Init();
    }

    private void Update() { if (m_bInitialized) SteamAPI.RunCallbacks(); }

    private void OnDestroy()
    {
        if (s_instance != this) return;
        s_instance = null;
        if (m_bInitialized) SteamAPI.Shutdown();
    }
}
