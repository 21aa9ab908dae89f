using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ALIVE.Client;

/// <summary>What one NPC's name tag does every frame: read what the map
/// told it, and where to draw it.
///
/// The tag is a screen element on the hud, sized for how far away the
/// NPC stands, faded through the edge of its range and hidden behind
/// walls.</summary>
internal sealed class AliveNpcLabel : MonoBehaviour
{
    // The name's height, in metres of an NPC's world size. Every word of a
    // label is measured against this, so they read at one rank wherever
    // they stand.
    private const float NameMetres = 0.256f;
    /// <summary>
    /// A name at 32 gives a subtitle at 21, which steps down to 20.
    /// </summary>
    private const float SubtitleShare = 0.65625f;
    // The font sizes that exist, in order: what a request rounds down to.
    private static readonly int[] Steps =
        { 12, 14, 16, 18, 20, 22, 24, 28, 32, 36, 40, 48, 56, 64, 72, 84,
          96, 112, 128, 160, 192 };
    // A label size 1 against a grown-up, which stands about this tall.
    private const float PersonTop = 2.15f;
    /// <summary>
    /// The floor is fixed. The ceiling grows with the label's size: size 3 allows 192.
    /// </summary>
    private const int SmallestFont = 16;
    private const int LargestFont = 64;
    private const float LookEvery = 0.25f;

    private static readonly Color Gold = new Color(0.902f, 0.804f, 0.576f);
    private static readonly Color Steel = new Color(0.498f, 0.639f, 0.749f);

    // The world layers that hide a name standing behind them.
    private static readonly string[] Walls =
        { "Default", "static_solid", "Default_small", "piece", "terrain" };
    /// <summary>
    /// -1 means not looked up yet. GetMask never returns it, so the lookup happens once.
    /// </summary>
    private static int _wallMask = -1;

    /// <summary>
    /// Shared by every label.
    /// </summary>
    private static Canvas _ownCanvas;
    private ZNetView _view;
    private uint _readAt = uint.MaxValue;
    private GameObject _root;
    private CanvasGroup _fade;
    private Text _name;
    private Text _subtitle;
    private bool _show;
    private bool _hasSubtitle;
    private float _size = 1f;
    // Extra height over the head, as the map asks.
    private float _height;
    private float _range = 20f;

    /// <summary>Hides the tag whatever the map says.</summary>
    internal bool Hidden { get; set; }

    // The head's height over the NPC's origin, measured once; below zero
    // until then.
    private float _top = -1f;
    private bool _walled;
    /// <summary>
    /// No step is 0, so 0 here makes the next placement size the text.
    /// </summary>
    private int _drawnAt;

    // Set for good once drawing fails, so one broken label costs the rest
    // of the mod nothing.
    private bool _broken;

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
    }

    private void LateUpdate()
    {
        if (_broken || _view is null || !_view.IsValid()) return;
        var zdo = _view.GetZDO();
        if (zdo == null) return;

        try
        {
            // A label told to show before anything stood on the screen to
            // show it on is read again next frame: the data revision is not
            // bumped again afterwards, and the label would stay invisible.
            if (_show && _root == null) _readAt = uint.MaxValue;
            // A failed read leaves _readAt as it was, so the read is tried again next frame.
            if (zdo.DataRevision != _readAt && !Read(zdo)) return;
            Place();
        }
        catch (Exception e)
        {
            _broken = true;
            // Hidden so a broken label is not left frozen on the screen.
            if (_root != null) _root.SetActive(false);
            AliveProps.Log?.Warning(
                $"ALIVE: could not draw the label over '{zdo.GetString("alive_name", "an NPC")}': {e.Message}");
        }
    }

    private void OnDestroy()
    {
        // The tag lives on a hud canvas, not under this object, so it has to go with the NPC.
        if (_root != null) Destroy(_root);
    }

    /// <summary>Reads the map's orders for this label, building it the
    /// first time there are any. False only when the screen it would draw
    /// on is not there yet: the read is done again next frame, against a
    /// revision the game does not bump again.</summary>
    private bool Read(ZDO zdo)
    {
        // Only exactly 1 shows the tag.
        _show = zdo.GetInt("alive_label") == 1;
        if (!_show)
        {
            // Told to hide: the tag is taken down until told otherwise.
            _readAt = zdo.DataRevision;
            if (_root != null) _root.SetActive(false);
            return true;
        }

        if (_root == null && !Build()) return false;

        _readAt = zdo.DataRevision;
        _size = Mathf.Clamp(zdo.GetFloat("alive_label_size", 1f), 0.5f, 3f);
        _height = Mathf.Clamp(zdo.GetFloat("alive_label_height", 0f), -1f, 3f);
        _range = Mathf.Clamp(zdo.GetFloat("alive_label_range", 20f), 1f, 60f);

        // Bit 1 is bold, bit 2 italic, bit 4 outline. The default 4 is a plain outlined name; 5 is
        // bold and outlined.
        var flags = zdo.GetInt("alive_label_style", 4);
        var style = (flags & 1) != 0
            ? (flags & 2) != 0 ? FontStyle.BoldAndItalic : FontStyle.Bold
            : (flags & 2) != 0 ? FontStyle.Italic : FontStyle.Normal;
        var outlined = (flags & 4) != 0;
        var subtitle = zdo.GetString("alive_label_sub", string.Empty);
        _hasSubtitle = subtitle.Length > 0;

        Line(_name, zdo.GetString("alive_label_text", string.Empty),
            Colour(zdo, "alive_label_color", Gold), style, outlined);
        Line(_subtitle, subtitle,
            Colour(zdo, "alive_label_subcolor", Steel), style, outlined);
        _subtitle.gameObject.SetActive(_hasSubtitle);

        // Sized again the next time it is placed.
        _drawnAt = 0;
        return true;
    }

    // Places the name over the NPC's head on the hud, or hides it when it
    // is out of range, off the screen or behind a wall.
    private void Place()
    {
        if (_root == null) return;
        var camera = Utils.GetMainCamera();

        // A name on this mod's own canvas is hidden along with the hud
        // when the player hides it.
        var owned = _ownCanvas != null && _root.transform.parent == _ownCanvas.transform;
        // The distance is left at MaxValue when not shown, so the range test below fails.
        var show = _show && !Hidden && camera != null && !(owned && Hud.IsUserHidden());
        var distance = show
            ? Vector3.Distance(camera.transform.position, transform.position)
            : float.MaxValue;
        show &= distance <= _range;

        var head = Vector3.zero;
        var place = Vector3.zero;
        if (show)
        {
            if (_top < 0f) _top = Top();

            head = transform.position + Vector3.up * (_top + _height);

            // Drawn only while the head is in front of the camera and on
            // or near the screen.
            place = Utils.WorldToScreenPointScaled(camera, head);
            // z of 0.1 or less is behind or at the camera. The quarter-screen margin lets a tag
            // near an edge stay up: on a 1920-wide screen, x runs from -480 to 2400.
            show = place.z > 0.1f
                && place.x > -Screen.width * 0.25f && place.x < Screen.width * 1.25f
                && place.y > -Screen.height * 0.25f && place.y < Screen.height * 1.25f;
        }

        // The look for a wall is four times a second: a wall narrower than
        // a man is not worth a ray every frame.
        if (show && Time.time >= _nextLook)
        {
            _nextLook = Time.time + LookEvery;
            _walled = Walled(camera.transform.position, head);
        }
        show &= !_walled;

        if (_root.activeSelf != show) _root.SetActive(show);
        if (!show) return;

        // The text is set at the size that will be seen, not scaled by a
        // transform.
        var canvas = _root.GetComponentInParent<Canvas>();
        // Dividing by the canvas scale makes the font size the pixels actually seen.
        var scale = canvas != null && canvas.scaleFactor > 0.01f ? canvas.scaleFactor : 1f;
        var tan = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // On a 1080-high screen with a 60-degree field of view (tan 30 is 0.577) at 10 m, this is
        // 1080 / (2 × 10 × 0.577), about 93.5 px per metre. The name then asks for 0.256 × 93.5,
        // about 24, which steps to 24.
        var pixelsPerMetre = Screen.height / (2f * Mathf.Max(0.1f, place.z) * tan);

        // The size the distance asks for, snapped to one of the sizes that
        // exist, so the text is only resized when the step changes.
        var wanted = Step(Mathf.Clamp(
            NameMetres * _size * pixelsPerMetre / scale, SmallestFont, LargestFont * _size));
        if (wanted != _drawnAt) Size(wanted);

        // z is 0 because the canvas is flat on the screen.
        _root.transform.position = new Vector3(place.x, place.y, 0f);

        // An NPC standing over you is readable; one at the end of an arrow
        // shot is not, so the label fades through the last fifth of its
        // range.
        _fade.alpha = Mathf.Clamp01((_range - distance) / Mathf.Max(0.5f, _range * 0.2f));
    }

    // Sets both lines for one name size: the subtitle a step share smaller,
    // and the name raised above it when there is one.
    private void Size(int font)
    {
        _drawnAt = font;
        // A name at 64 gives 42, which steps to 40.
        var subtitle = Step(font * SubtitleShare);
        Resize(_name, font);
        Resize(_subtitle, subtitle);
        ((RectTransform)_name.transform).anchoredPosition =
            new Vector2(0f, _hasSubtitle ? subtitle * 1.15f : 0f);
    }

    // Whether anything of the world's layers stands between the camera and
    // the name.
    private bool Walled(Vector3 eye, Vector3 head)
    {
        if (_wallMask == -1) _wallMask = LayerMask.GetMask(Walls);
        if (!Physics.Linecast(eye, head, out var hit, _wallMask,
                QueryTriggerInteraction.Ignore))
            return false;
        // A hit on the NPC's own colliders does not hide its name.
        return hit.collider == null || !hit.collider.transform.IsChildOf(transform);
    }

    private float _nextLook;

    /// <summary>Forgets how tall the man was, so he is measured again the
    /// next time his name is placed.</summary>
    internal void Remeasure() => _top = -1f;

    private float Top()
    {
        // A body with the game's character look stands at a person's
        // height, scaled with it.
        if (GetComponent<VisEquipment>() != null)
            return PersonTop * transform.localScale.y;

        // Anything else stands as tall as its visible meshes, with a
        // little room above.
        float top = 0f;
        // Only active renderers are found, and disabled ones are skipped below.
        foreach (var renderer in GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled) continue;
            if (renderer is not (MeshRenderer or SkinnedMeshRenderer)) continue;
            top = Mathf.Max(top, renderer.bounds.max.y - transform.position.y);
        }
        // With no mesh, a 2 m height is assumed. Either way, 0.35 m of room is added.
        return (top > 0f ? top : 2f) + 0.35f;
    }

    private bool Build()
    {
        if (!UiKit.Ready) return false;
        var valheim = GUIManager.Instance.NorseBold;

        // The subtitle is in the game's serif.
        var serif = GUIManager.Instance.AveriaSerifBold;
        // Fonts not loaded yet give false, and the build is tried again next frame.
        if (valheim == null || serif == null) return false;

        var layer = Layer();
        if (layer == null) return false;

        _root = new GameObject("ALIVE_Label", typeof(RectTransform));
        _root.transform.SetParent(layer, false);
        var root = (RectTransform)_root.transform;

        // Anchored at the screen's corner and pivoted at its bottom middle,
        // so its position is the head's point on the screen.
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.zero;
        // Wide enough that long names overflow centred rather than wrapping.
        root.sizeDelta = new Vector2(1200f, 200f);
        root.pivot = new Vector2(0.5f, 0f);

        _fade = _root.AddComponent<CanvasGroup>();
        _fade.interactable = false;
        _fade.blocksRaycasts = false;

        _name = MakeText("Name", valheim);
        _subtitle = MakeText("Subtitle", serif);
        _drawnAt = 0;

        // Starts hidden; placement shows it.
        _root.SetActive(false);
        return true;
    }

    // The canvas under the name: the game's enemy hud root while there is
    // one, else a canvas of this mod's own.
    private static Transform Layer()
    {
        try
        {
            var enemyHud = EnemyHud.instance;
            if (enemyHud != null && enemyHud.m_hudRoot != null)
                return enemyHud.m_hudRoot.transform;
        }
        catch (Exception) { }

        // On its own canvas, kept across scene loads.
        if (_ownCanvas == null)
        {
            var go = new GameObject("ALIVE_NpcLabels");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _ownCanvas = go.AddComponent<Canvas>();
            _ownCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorted under overlay canvases with a higher order.
            _ownCanvas.sortingOrder = -50;
        }
        return _ownCanvas.transform;
    }

    private UnityEngine.UI.Text MakeText(string name, Font font)
    {
        var text = new GameObject(name, typeof(RectTransform));
        text.transform.SetParent(_root.transform, false);
        var rect = (RectTransform)text.transform;

        // Pivoted at its bottom edge rather than its middle: a twelve-size
        // line and a forty-size line sit on the same grid line, so growing
        // one of them cannot walk the name off the subtitle under it.
        rect.anchorMin = new Vector2(0.5f, 0f);
        rect.anchorMax = new Vector2(0.5f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        rect.sizeDelta = new Vector2(1200f, 100f);

        var label = text.AddComponent<Text>();
        label.font = font;
        label.alignment = TextAnchor.LowerCenter;
        label.horizontalOverflow = HorizontalWrapMode.Overflow;
        label.verticalOverflow = VerticalWrapMode.Overflow;
        // Rich text is off, so a name with angle brackets shows as written.
        label.supportRichText = false;
        // The tag never catches a click.
        label.raycastTarget = false;

        var outline = text.AddComponent<Outline>();
        outline.effectColor = new Color(0f, 0f, 0f, 0.85f);

        return label;
    }

    private static void Line(Text text, string words, Color colour,
        FontStyle style, bool outline)
    {
        text.text = words;
        text.color = colour;
        text.fontStyle = style;
        var edge = text.GetComponent<Outline>();
        if (edge != null) edge.enabled = outline;
    }

    // Size and outline together: the outline grows with the size, from one
    // pixel to three.
    private static void Resize(Text text, int size)
    {
        text.fontSize = size;
        var edge = text.GetComponent<Outline>();
        if (edge != null)
        {
            // A size of 26 gives 1 px, 52 gives 2, and 78 or more gives 3.
            var thickness = Mathf.Clamp(size / 26f, 1f, 3f);
            edge.effectDistance = new Vector2(thickness, -thickness);
        }
    }

    private static int Step(float size)
    {
        var step = Steps[0];
        foreach (var f in Steps)
        {
            // Steps must stay ascending. Anything below 12 still gets 12.
            if (f > size) break;
            step = f;
        }
        return step;
    }

    private static Color Colour(ZDO zdo, string key, Color fallback)
    {
        var c = zdo.GetVec3(key, new Vector3(fallback.r, fallback.g, fallback.b));
        // Always opaque.
        return new Color(Mathf.Clamp01(c.x), Mathf.Clamp01(c.y), Mathf.Clamp01(c.z));
    }
}
