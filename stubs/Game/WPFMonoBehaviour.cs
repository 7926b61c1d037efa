// Stand-in for the game's WPFMonoBehaviour: the base of its scripts, with the level's shared
// objects and the screen-to-world mapping of the game camera.
using UnityEngine;

public class WPFMonoBehaviour : MonoBehaviour
{
    internal static LevelManager s_levelManager;
    private static Camera s_hudCamera;

    public static LevelManager levelManager => s_levelManager;
    /// <summary>The game's data, held by its GameManager.</summary>
    public static GameData gameData => GameManager.Instance != null ? GameManager.Instance.m_gameData : null;
    /// <summary>The camera of the HUD: the one on the object named HUDCamera.</summary>
    public static Camera hudCamera
    {
        get
        {
            if (s_hudCamera == null)
            {
                GameObject go = GameObject.Find("HUDCamera");
                s_hudCamera = go != null ? go.GetComponent<Camera>() : null;
            }
            return s_hudCamera;
        }
    }
    public static Camera mainCamera => Camera.main;

    /// <summary>The point of the z = 0 plane under a screen position, through the game camera.</summary>
    public static Vector3 ScreenToZ0(Vector3 screenPosition)
    {
        Vector3 world = mainCamera.ScreenToWorldPoint(screenPosition);
        return new Vector3(world.x, world.y, 0f);
    }

    public Rigidbody rigidbody => GetComponent<Rigidbody>();
}
