using System;
using ALIVE.Core.Abstractions;
using UnityEngine;

namespace ALIVE.Client;

/// <summary>What an NPC or altar that looks like something else does every
/// frame: wear the look its object names.
///
/// The object names a prefab of the game's ("alive_shape"). A copy of it is
/// hung under the body with everything that would make it act taken off, so
/// it is only seen: it neither thinks, falls nor joins the network. A look
/// this game lacks leaves the body bare.</summary>
internal sealed class AliveModelBody : MonoBehaviour
{
    private ZNetView _view;
    private GameObject _model;
    private string _shape = string.Empty;

    /// <summary>
    /// Any real revision differs from this, so the first check always builds the look.
    /// </summary>
    private uint _readAt = uint.MaxValue;

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (_view == null || !_view.IsValid()) return;
        var zdo = _view.GetZDO();
        if (zdo.DataRevision == _readAt) return;
        _readAt = zdo.DataRevision;

        // The whole body is scaled, as the Admin Tool scales its preview.
        transform.localScale = Vector3.one * zdo.GetFloat("alive_scale", 1f);
        var shape = zdo.GetString("alive_shape", string.Empty);
        if (string.Equals(shape, _shape, StringComparison.Ordinal)) return;
        _shape = shape;
        if (_model != null) Destroy(_model);
        _model = Build(transform, shape, AliveProps.Log);
    }

    /// <summary>
    /// Hangs a lifeless copy of a prefab under a parent and returns it; null when the game has
    /// no such prefab.
    /// </summary>
    internal static GameObject Build(Transform parent, string shape, IAliveLog log)
    {
        var prefab = ZNetScene.instance != null && !string.IsNullOrEmpty(shape) ? ZNetScene.instance.GetPrefab(shape) : null;
        if (prefab == null)
        {
            log?.Warning("ALIVE: this game has no '" + shape + "' for an NPC or altar to look like; it stands bare.");
            return null;
        }

        // Copied inactive, so nothing on it wakes before it has been taken off.
        var wasActive = prefab.activeSelf;
        prefab.SetActive(false);
        GameObject model;
        try
        {
            model = Instantiate(prefab);
        }
        finally
        {
            prefab.SetActive(wasActive);
        }

        model.name = "ALIVE_ModelLook";
        // Last first, so a behaviour another one needs is taken off after it.
        var behaviours = model.GetComponentsInChildren<MonoBehaviour>(true);
        for (var i = behaviours.Length - 1; i >= 0; i--)
        {
            DestroyImmediate(behaviours[i]);
        }

        foreach (var body in model.GetComponentsInChildren<Rigidbody>(true))
        {
            DestroyImmediate(body);
        }

        model.transform.SetParent(parent, false);
        model.SetActive(true);
        return model;
    }
}
