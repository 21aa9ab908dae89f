using UnityEngine;

namespace ALIVE.Client;

/// <summary>One MonoBehaviour giving the client host its frame tick and its GUI pass.</summary>
internal sealed class ClientRunner : MonoBehaviour
{
    internal static GameObject Object { get; private set; } = null!;

    internal static void Create()
    {
        // HideAndDontSave together with DontDestroyOnLoad keeps this object unlisted and alive
        // across scene loads, so the ticks never stop.
        GameObject go = new("ALIVE.Client") { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<ClientRunner>();
        Object = go;
    }

    private void Update() => ClientHost.Current?.Update();
    private void OnGUI() => ClientHost.Current?.OnGUI();
}
