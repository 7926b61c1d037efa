// Stand-in for the game's Singleton<T>: one instance of a manager, known once it has woken.
using UnityEngine;

public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T s_instance;

    public static T Instance => s_instance != null ? s_instance : null;

    public static bool IsInstantiated() => s_instance != null;

    protected virtual void Awake()
    {
        if (s_instance == null) s_instance = this as T;
    }

    protected virtual void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}

/// <summary>Stand-in for the game's GameManager: present while the game runs; holds the game's data.</summary>
public class GameManager : Singleton<GameManager>
{
    public GameData m_gameData;
}
