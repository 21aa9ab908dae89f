using System;
using ALIVE.Core.Abstractions;
using Jotunn.Managers;
using UnityEngine;

namespace ALIVE.Client;

/// <summary>
/// What sets the ALIVE Admin Tool apart from the game's Hammer it is made from: its head and
/// handle in ALIVE's gold, and an inventory picture drawn from the tinted tool.
/// </summary>
internal static class AdminToolLook
{
    private static readonly Color Gold = new Color(0.784f, 0.643f, 0.361f);

    internal static void Apply(GameObject itemPrefab, ItemDrop.ItemData.SharedData shared, IAliveLog log)
    {
        try
        {
            // Copies of the materials, so the game's own Hammer keeps its look.
            foreach (var renderer in itemPrefab.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null || !materials[i].HasProperty("_Color")) continue;
                    materials[i] = new Material(materials[i]) { name = "ALIVE_AdminTool", color = Gold };
                }

                renderer.sharedMaterials = materials;
            }

            // Without a picture of its own it keeps the Hammer's.
            var icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(itemPrefab)
            {
                Width = 64,
                Height = 64,
                Rotation = RenderManager.IsometricRotation,
                UseCache = false,
            });
            if (icon != null)
            {
                shared.m_icons = new[] { icon };
            }
        }
        catch (Exception exception)
        {
            log?.Warning("ALIVE: the ALIVE Admin Tool looks like the game's Hammer (" + exception.Message + ").");
        }
    }
}
