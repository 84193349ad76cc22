using UnityEngine;

/// <summary>
/// Once enabled, loads the game level (level 1) asynchronously; progress and isDone follow the
/// load, and showGUI draws its own progress line.
/// </summary>
public class LoadAsync : MonoBehaviour
{
    public bool showGUI = true;
    public float progress;
    public bool isDone;

    AsyncOperation load;

    void Start()
    {
        load = Application.LoadLevelAsync(1);
    }

    void Update()
    {
        progress = load.progress;
        isDone = load.isDone;
    }

    void OnGUI()
    {
        if (showGUI && !isDone)
        {
            GUILayout.Label("Loading: " + Mathf.RoundToInt(progress * 100) + "%", null);
        }
    }
}
