using System;
using System.Collections.Generic;
using System.Diagnostics;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using Jotunn.Managers;
using UnityEngine;

namespace ALIVE.Client;

/// <summary>
/// Takes the pictures the book shows — one per thing there is to show, which is every prefab the loaded world has, so
/// this runs when somebody asks for it and never on its own.
/// </summary>
/// <remarks>
/// <para>
/// RenderManager and ObjectDB are main-thread structures, so this lives in Update and takes a frame-budgeted few of
/// them at a time. Pictures that are already on the server are not taken unless all are to be taken again.
/// </para>
/// <para>
/// An item already has its picture: it is cropped out of the item's own icon sprite, and only what no sprite covers
/// (a creature, a piece, an object) goes through RenderManager.
/// </para>
/// </remarks>
internal sealed class PictureTaker
{
    /// <summary>The picture is 128×128.</summary>
    internal const int Side = 128;

    /// <summary>
    /// Checked before each take, so the first take of a frame always starts and a slow take can run
    /// past 12 ms.
    /// </summary>
    private const long FrameBudgetMs = 12;

    /// <summary>An icon atlas this big or over is skipped rather than copied across to find a few pixels.</summary>
    private const int MaxAtlasSide = 4096;

    /// <summary>
    /// Stored with each picture through _run.Add; 0 is never planned.
    /// </summary>
    private const byte KindCreature = 1;
    private const byte KindPlayer = 2;
    private const byte KindItem = 3;
    private const byte KindPiece = 4;
    private const byte KindOther = 5;

    private readonly PictureRun _run;
    private readonly IAliveLog _log;

    /// <summary>The prefabs still to take, with what about them is needed when they are taken.</summary>
    private List<(GameObject Prefab, byte Kind)>? _todo;

    /// <summary>
    /// Index into _todo of the next take; reset by Plan and Clear.
    /// </summary>
    private int _next;
    private int _failures;

    /// <summary>
    /// Icon atlases copied readable, one per atlas — every item's icon is in one of a handful, and copying an atlas
    /// out of the GPU is not something to do for each item. Destroyed by <see cref="Clear"/>.
    /// </summary>
    private readonly Dictionary<Texture, Texture2D> _readable = new();

    /// <summary>
    /// Every texture kept across calls, so Clear can destroy them all.
    /// </summary>
    private readonly List<Texture2D> _made = new();

    internal PictureTaker(PictureRun run, IAliveLog log)
    {
        _run = run;
        _log = log;
    }

    /// <summary>Goes on while pictures are taken, and stops at once when they are not.</summary>
    internal void Tick()
    {
        // Stopping drops the plan and the atlas copies; the next run plans again from the start.
        if (!_run.Taking)
        {
            if (_todo != null)
            {
                Clear();
            }

            return;
        }

        if (_todo == null && !Plan())
        {
            return;
        }

        // A pause keeps _todo and _next, so the run goes on where it stopped.
        if (!_run.WantsPictures)
        {
            return; // Asleep, not over.
        }

        Stopwatch budget = Stopwatch.StartNew();
        while (_next < _todo!.Count && budget.ElapsedMilliseconds < FrameBudgetMs && _run.WantsPictures)
        {
            (GameObject prefab, byte kind) = _todo[_next++];
            Take(prefab, kind);
        }

        // Also true on the first tick when nothing was planned, so an empty plan finishes at once.
        if (_next >= _todo.Count)
        {
            _run.FinishTaking();
            _log.Info(
                "ALIVE pictures: took " + _run.Taken + " picture(s); " + _run.Skipped + " had nothing to show.");
            Clear();
        }
    }

    /// <summary>Reads the prefabs the world has been given and keeps the ones a picture should be taken of.</summary>
    private bool Plan()
    {
        ZNetScene? scene = ZNetScene.instance;
        if (scene == null || ObjectDB.instance == null)
        {
            _run.Fail("Join a world first: the pictures are taken of what the game has loaded.");
            return false;
        }

        // Names are taken first come: scene prefabs, then non-networked ones, then ObjectDB items,
        // so an item already in the scene is considered once.
        List<(GameObject, byte)> todo = new();
        HashSet<string> seen = new(StringComparer.Ordinal);
        HashSet<string> skip = new(_run.ServerHas, StringComparer.Ordinal);
        foreach (GameObject prefab in scene.m_prefabs)
        {
            Consider(prefab);
        }

        if (scene.m_nonNetViewPrefabs != null)
        {
            foreach (GameObject prefab in scene.m_nonNetViewPrefabs)
            {
                Consider(prefab);
            }
        }

        foreach (GameObject item in ObjectDB.instance.m_items)
        {
            Consider(item);
        }

        _todo = todo;
        _next = 0;
        _failures = 0;
        _run.Plan(todo.Count);
        _log.Info(
            "ALIVE pictures: " + todo.Count + " to take (" + skip.Count + " already on the server" +
            (_run.RetakeAll ? ", taken again" : string.Empty) + ").");
        return true;

        void Consider(GameObject? prefab)
        {
            // The name is marked seen before the other checks, so a later prefab with the same
            // name is never considered.
            if (prefab == null || !seen.Add(prefab.name) || prefab.name.StartsWith("ALIVE_", StringComparison.Ordinal))
            {
                return;
            }

            // RetakeAll ignores the server's list, though skip.Count still counts it for the log.
            if (!_run.RetakeAll && skip.Contains(prefab.name))
            {
                return;
            }

            byte kind = KindOf(prefab);
            if (kind == 0 || !Wanted(kind))
            {
                return;
            }

            // An item can be taken from its icon; everything else needs a body to draw.
            if (kind != KindItem && !Visible(prefab))
            {
                return;
            }

            todo.Add((prefab, kind));
        }
    }

    /// <summary>
    /// Players and creatures both follow the Creatures setting.
    /// </summary>
    private bool Wanted(byte kind) => kind switch
    {
        KindPlayer or KindCreature => _run.Creatures,
        KindItem => _run.Items,
        KindPiece => _run.Pieces,
        KindOther => _run.Objects,
        _ => false,
    };

    private void Take(GameObject prefab, byte kind)
    {
        try
        {
            // An item with no usable icon is drawn instead.
            byte[]? png = kind == KindItem ? Icon(prefab) ?? Draw(prefab) : Draw(prefab);
            if (png == null)
            {
                _run.Skip();
                return;
            }

            _run.Add(prefab.name, kind, png);
        }
        catch (Exception ex)
        {
            // A failure counts as skipped, so it is in the "had nothing to show" total.
            _run.Skip();
            // Read before the increment: only failures 0 to 4 are logged.
            int n = _failures++;
            if (n < 5)
            {
                // Five are worth knowing; hundreds of the same exception is a log nobody reads.
                _log.Warning("ALIVE pictures: could not take " + prefab.name + ": " + ex.Message);
            }
        }
    }

    /// <summary>The prefab drawn by RenderManager from the isometric angle.</summary>
    private static byte[]? Draw(GameObject prefab)
    {
        // No cache, so each render is a new sprite and texture, destroyed below.
        Sprite? sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
        {
            Width = Side,
            Height = Side,
            Rotation = RenderManager.IsometricRotation,
            UseCache = false,
        });
        if (sprite == null)
        {
            return null;
        }

        Texture2D? image = sprite.texture;
        try
        {
            return image == null ? null : image.EncodeToPNG();
        }
        finally
        {
            // The render is a new sprite and texture, so they are this copy's to destroy.
            UnityEngine.Object.Destroy(sprite);
            if (image != null)
            {
                UnityEngine.Object.Destroy(image);
            }
        }
    }

    /// <summary>
    /// The item's own icon, cropped out of the sprite it belongs to.
    /// </summary>
    private byte[]? Icon(GameObject prefab)
    {
        Sprite[]? icons = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
        if (icons == null || icons.Length == 0 || icons[0] == null)
        {
            return null;
        }

        Sprite icon = icons[0];
        Texture2D? atlas = icon.texture;
        // A wider or taller atlas makes Icon return null, and the item is drawn.
        if (atlas == null || atlas.width > MaxAtlasSide || atlas.height > MaxAtlasSide)
        {
            return null;
        }

        Rect r = icon.textureRect;
        int x = Mathf.RoundToInt(r.x), y = Mathf.RoundToInt(r.y);
        int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
        // Each side 8 to 512 pixels and wholly inside the atlas, or GetPixels would read out of
        // range: 64×64 at (960,0) in a 1024 atlas passes, at (970,0) it does not.
        if (w < 8 || h < 8 || w > 512 || h > 512 || x < 0 || y < 0 || x + w > atlas.width || y + h > atlas.height)
        {
            return null; // Not an icon of its own size or not inside its texture.
        }

        Texture2D readable = Readable(atlas);
        // The crop keeps the icon's own size, not Side: a 64×64 icon gives a 64×64 picture.
        Texture2D crop = new(w, h, TextureFormat.RGBA32, false);
        try
        {
            crop.SetPixels(readable.GetPixels(x, y, w, h));
            crop.Apply();
            return crop.EncodeToPNG();
        }
        finally
        {
            // Only the crop goes; the atlas copy stays in _readable for the next item.
            UnityEngine.Object.Destroy(crop);
        }
    }

    /// <summary>An atlas the CPU can look at — the one the GPU has is not readable, and items share them.</summary>
    private Texture2D Readable(Texture source)
    {
        if (_readable.TryGetValue(source, out Texture2D? copy))
        {
            return copy;
        }

        // sRGB, so the pixels carry what the atlas carries.
        RenderTexture blit = RenderTexture.GetTemporary(
            source.width,
            source.height,
            0,
            RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB);
        // ReadPixels reads whatever render texture is active, so the blit is made active and the
        // previous one is put back after.
        RenderTexture? previous = RenderTexture.active;
        try
        {
            Graphics.Blit(source, blit);
            RenderTexture.active = blit;
            copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            copy.Apply();
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(blit);
        }

        // Kept in both: _readable to find it again, _made to destroy it.
        _readable[source] = copy;
        _made.Add(copy);
        return copy;
    }

    private void Clear()
    {
        foreach (Texture2D texture in _made)
        {
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }
        }

        _made.Clear();
        _readable.Clear();
        _todo = null;
        _next = 0;
    }

    /// <summary>
    /// People are checked before Character, and ItemDrop before Piece, so a prefab with both counts
    /// as an item.
    /// </summary>
    private static byte KindOf(GameObject prefab)
    {
        // A trader, the game's player shapes and the dvergr read as people, not as creatures.
        if (prefab.GetComponent<Trader>() != null || prefab.GetComponent<Player>() != null)
        {
            return KindPlayer;
        }

        Character? character = prefab.GetComponent<Character>();
        if (character != null)
        {
            return character.m_faction == Character.Faction.Dverger ? KindPlayer : KindCreature;
        }

        if (prefab.GetComponent<ItemDrop>() != null)
        {
            return KindItem;
        }

        if (prefab.GetComponent<Piece>() != null)
        {
            return KindPiece;
        }

        return KindOther;
    }

    /// <summary>Whether the prefab has a mesh to draw.</summary>
    private static bool Visible(GameObject prefab)
    {
        // Inactive children count; particle and sprite renderers do not.
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(includeInactive: true))
        {
            if (renderer is MeshRenderer or SkinnedMeshRenderer)
            {
                return true;
            }
        }

        return false;
    }
}
