using System;
using System.Collections.Generic;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Content.Npcs;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ALIVE.Client;

/// <summary>Draws the picture of each look the run asks for.</summary>
///
/// <remarks>
///     <para>
///         The dressing is real. <see cref="AliveNpcBody.DressAs" /> does what it does on a
///         living body, then <see cref="AliveNpcBody.TintAs" /> tints it. No second way of
///         putting clothes on is invented for a looking glass.
///     </para>
///     <para>
///         The body is a copy of the villager prefab, made while the prefab is switched off and
///         placed 5000 metres above the local player. Its villager behaviour is stripped, its
///         colliders are off, and it is woken without initialising its network view.
///     </para>
///     <para>
///         The body is drawn on a spare layer, lit by two lights of its own. Every other
///         directional light is kept off that layer while the picture is taken.
///     </para>
/// </remarks>
internal sealed class PortraitTaker
{
    /// <summary>
    /// The picture is taken on the eighth Tick after Begin. The tint is applied on ticks 2 through
    /// 8.
    /// </summary>
    private const int SettleFrames = 8;

    /// <summary>The largest picture kept; smaller sizes are tried past it.</summary>
    private const int MaxBytes = 56 * 1024;

    /// <summary>The portrait camera's vertical field of view, in degrees.</summary>
    private const float FieldOfView = 24f;

    /// <summary>Tried in order until a picture fits within <see cref="MaxBytes" />.</summary>
    private static readonly (int Width, int Height)[] Sizes =
        [(192, 256), (150, 200), (120, 160)];

    private static readonly Color Background = new(0.075f, 0.09f, 0.1f, 1f);

    /// <summary>-2 until asked, -1 if no spare layer turned up.</summary>
    private static int _layer = -2;

    private readonly PortraitRun _run;
    private readonly IAliveLog _log;

    private NpcPortrait? _look;
    private GameObject? _body;
    private VisEquipment? _vis;
    private MaterialPropertyBlock? _block;
    private int _frames;

    internal PortraitTaker(PortraitRun run, IAliveLog log)
    {
        _run = run;
        _log = log;
    }

    /// <summary>Finishes the look in hand, or asks for the next one.</summary>
    internal void Tick()
    {
        if (_look is not null)
        {
            // Only one look is in hand at a time, and the next is not asked for until it is done.
            Continue();
            return;
        }

        NpcPortrait? next = _run.Next;

        // Waits without failing until the scene and the local player exist.
        if (next is null || ZNetScene.instance == null || Player.m_localPlayer == null)
        {
            return;
        }

        Begin(next);
    }

    private void Begin(NpcPortrait look)
    {
        try
        {
            GameObject? prefab = ZNetScene.instance.GetPrefab("ALIVE_Villager");

            if (prefab == null)
            {
                _run.Failed(look.Key, "this game has no NPC body.");

                return;
            }

            // Placed 5000 metres up, out of sight of the player.
            Vector3 position = Player.m_localPlayer.transform.position + new Vector3(0f, 5000f, 0f);

            bool active = prefab.activeSelf;

            // The prefab is switched off first so the copy comes out inactive and none of its
            // components wake before they are stripped. The prefab's own state is put back even if
            // Instantiate throws.
            prefab.SetActive(false);

            GameObject body;

            try
            {
                body = Object.Instantiate(prefab, position, Quaternion.identity);
            }
            finally
            {
                prefab.SetActive(active);
            }

            body.name = "ALIVE_Portrait";

            // The villager's own behaviour goes, so the copy is only a body to be dressed.
            Strip<AliveInteractable>(body);
            Strip<AliveNpcLabel>(body);
            Strip<AliveNpcBody>(body);
            Strip<AliveModelBody>(body);

            foreach (Collider collider in body.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            // No camera looks at the body where it stands, so culling is off to keep it
            // posed; left on, the body would hold its rest pose.
            foreach (Animator animator in body.GetComponentsInChildren<Animator>(true))
            {
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            VisEquipment? dresser = body.GetComponent<VisEquipment>();

            if (dresser == null)
            {
                // The copy is destroyed before the look is failed, so no dressed-less body is left
                // behind.
                Object.Destroy(body);

                _run.Failed(look.Key, "the NPC body has no way to be dressed.");

                return;
            }

            // The global flag is saved and restored in a finally so other network views are never
            // left with init disabled.
            bool forced = ZNetView.m_forceDisableInit;

            // Woken without its network view starting up, so the copy never joins the world.
            ZNetView.m_forceDisableInit = true;

            try
            {
                body.SetActive(true);
            }
            finally
            {
                ZNetView.m_forceDisableInit = forced;
            }

            AliveNpcBody.DressAs(look, dresser);

            _look = look;
            _body = body;
            _vis = dresser;
            // One property block is kept and reused for every look.
            _block ??= new MaterialPropertyBlock();
            _frames = 0;
        }
        catch (Exception error)
        {
            _run.Failed(look.Key, error.Message);
            _log.Warning($"ALIVE pictures: could not set up a picture of a look: {error.Message}");
        }
    }

    private void Continue()
    {
        NpcPortrait look = _look!;

        if (_body == null || _vis == null)
        {
            // Done clears _look first, so the next Tick moves on to a new look.
            Done();
            _run.Failed(look.Key, "the body went before its picture was taken.");

            return;
        }

        _frames++;

        try
        {
            // Tinted from the second frame on, once the clothes have been put on.
            if (_frames >= 2)
            {
                AliveNpcBody.TintAs(look, _vis, _block!);
            }

            if (_frames < SettleFrames)
            {
                return;
            }

            byte[]? drawn = Shoot(_body);

            // The body goes before the outcome is reported. If Shoot throws, the catch still calls
            // Done.
            Done();

            if (drawn is null)
            {
                _run.Failed(look.Key, "there was nothing to see.");
            }
            else
            {
                _run.Drawn(look.Key, drawn);
            }

            _log.Info($"ALIVE pictures: drew the look {look.Key}" +
                (drawn is null ? ", but there was nothing to see." : $" ({drawn.Length} bytes)."));
        }
        catch (Exception error)
        {
            Done();
            _run.Failed(look.Key, error.Message);
            _log.Warning($"ALIVE pictures: could not draw the look {look.Key}: {error.Message}");
        }
    }

    private void Done()
    {
        if (_body != null)
        {
            Object.Destroy(_body);
        }

        _body = null;
        _vis = null;
        _look = null;
    }

    /// <summary>Draws the body into a cut-out. Null if it drew nothing at all.</summary>
    private static byte[]? Shoot(GameObject body)
    {
        List<Renderer> shown = [];

        foreach (Renderer renderer in body.GetComponentsInChildren<Renderer>(false))
        {
            // Only mesh renderers count, so particles and other effects do not widen the frame.
            if (renderer.enabled && renderer is SkinnedMeshRenderer or MeshRenderer)
            {
                shown.Add(renderer);
            }
        }

        if (shown.Count == 0)
        {
            return null;
        }

        // Starts from the first renderer's bounds rather than an empty Bounds, which would also
        // take in the world origin.
        Bounds bounds = shown[0].bounds;

        for (int i = 1; i < shown.Count; i++)
        {
            bounds.Encapsulate(shown[i].bounds);
        }

        int layer = StudioLayer();

        if (layer >= 0)
        {
            Layer(body.transform, layer);
        }

        // With no spare layer, the camera and both lights take every layer, and no other light is
        // touched.
        int mask = layer >= 0 ? 1 << layer : -1;

        GameObject cameraObject = new("ALIVE_PortraitCamera");
        GameObject keyObject = new("ALIVE_PortraitLight");
        GameObject fillObject = new("ALIVE_PortraitFill");
        List<(Light Light, int Mask)> hidden = [];

        try
        {
            Camera camera = cameraObject.AddComponent<Camera>();

            // Disabled, so it draws only when Render is called and never on its own each frame.
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Background;
            camera.cullingMask = mask;
            camera.fieldOfView = FieldOfView;
            camera.allowHDR = false;
            camera.allowMSAA = true;

            // There is nothing around the body that occludes it.
            camera.useOcclusionCulling = false;

            // Backed off until both the body's height and its width fit the first size's
            // frame, with a small margin on each.
            float tan = Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)Sizes[0].Width / Sizes[0].Height;
            float width = Mathf.Max(bounds.extents.x, bounds.extents.z);
            // For example, with half-height 0.9, half-width 0.4, tan(12°) ≈ 0.2126 and aspect
            // 0.75: height needs 0.972 / 0.2126 ≈ 4.57 and width needs 0.46 / 0.159 ≈ 2.89. The
            // larger, 4.57, plus 0.4 for the body's depth gives about 4.97.
            float distance = Mathf.Max((bounds.extents.y * 1.08f) / tan, width * 1.15f / (tan * aspect)) + width;

            // Seen from twenty degrees off the body's front.
            Vector3 back = Quaternion.AngleAxis(20f, Vector3.up) * body.transform.forward;

            // Raised by 8% of the half-height so the body is seen slightly from above.
            camera.transform.position = bounds.center + back * distance + Vector3.up * bounds.extents.y * 0.08f;
            camera.transform.LookAt(bounds.center);
            // Clip planes sit three widths either side of the body's centre, and the near plane is
            // never under 0.05. With the numbers above they are about 3.77 and 7.17.
            camera.nearClipPlane = Mathf.Max(0.05f, distance - (width * 3f));
            camera.farClipPlane = distance + (width * 3f) + 1f;

            // The key light shines from above and to the camera's right, the fill from its left.
            Light key = MakeLight(keyObject, mask, 1.1f, new Color(1f, 0.95f, 0.88f));
            keyObject.transform.rotation = Quaternion.LookRotation(bounds.center
                - (camera.transform.position + Vector3.up * distance * 0.6f
                    + camera.transform.right * distance * 0.5f));

            Light fill = MakeLight(fillObject, mask, 0.45f, new Color(0.8f, 0.86f, 1f));
            fillObject.transform.rotation = Quaternion.LookRotation(bounds.center
                - (camera.transform.position + Vector3.up * distance * 0.2f
                    - camera.transform.right * distance * 0.8f));

            // Every other directional light that reaches the body's layer is kept off it while
            // the picture is taken, so the body is lit by its own two alone.
            if (layer >= 0)
            {
                foreach (Light light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                {
                    if (light == key || light == fill
                        || light.type != LightType.Directional
                        || (light.cullingMask & mask) == 0)
                    {
                        continue;
                    }

                    hidden.Add((light, light.cullingMask));
                    light.cullingMask &= ~mask;
                }
            }

            foreach ((int width2, int height) in Sizes)
            {
                // All sizes are 3:4, so the distance worked out for the first size frames the body
                // the same way at every size.
                camera.aspect = (float)width2 / height;

                byte[] picture = Render(camera, key, fill, width2, height);

                if (picture.Length <= MaxBytes)
                {
                    return picture;
                }
            }

            // Also null when even the smallest size is over MaxBytes. The caller then reports that
            // there was nothing to see.
            return null;
        }
        finally
        {
            // Each light gets back its own mask. A light destroyed in the meantime is skipped.
            foreach ((Light light, int restored) in hidden)
            {
                if (light != null)
                {
                    light.cullingMask = restored;
                }
            }

            Object.Destroy(cameraObject);
            Object.Destroy(keyObject);
            Object.Destroy(fillObject);
        }
    }

    private static byte[] Render(Camera camera, Light key, Light fill, int width, int height)
    {
        // Drawn with 4x MSAA and a depth buffer, then blitted into a plain texture that ReadPixels
        // can read.
        RenderTexture target = RenderTexture.GetTemporary(width, height, 24,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB, 4);
        RenderTexture resolved = RenderTexture.GetTemporary(width, height, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);

        RenderTexture previous = RenderTexture.active;
        bool fogged = RenderSettings.fog;
        Texture2D? texture = null;

        try
        {
            // Fog is off while drawing and put back as it was afterwards.
            RenderSettings.fog = false;
            key.enabled = true;
            fill.enabled = true;

            camera.targetTexture = target;
            camera.Render();

            Graphics.Blit(target, resolved);

            RenderTexture.active = resolved;

            // RGB24 drops alpha, so the PNG is opaque on the Background colour.
            texture = new Texture2D(width, height, TextureFormat.RGB24, false);
            texture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            texture.Apply();

            return texture.EncodeToPNG();
        }
        finally
        {
            // The two lights are on only for the one render, whether it succeeds or throws.
            key.enabled = false;
            fill.enabled = false;
            RenderSettings.fog = fogged;

            camera.targetTexture = null;
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            RenderTexture.ReleaseTemporary(resolved);

            if (texture != null)
            {
                Object.Destroy(texture);
            }
        }
    }

    private static Light MakeLight(GameObject holder, int mask, float intensity, Color colour)
    {
        Light light = holder.AddComponent<Light>();

        light.enabled = false;
        light.type = LightType.Directional;
        light.intensity = intensity;
        light.color = colour;
        light.cullingMask = mask;
        light.shadows = LightShadows.None;

        return light;
    }

    /// <summary>The first layer that is named nothing, if the build leaves one.</summary>
    private static int StudioLayer()
    {
        if (_layer != -2)
        {
            return _layer;
        }

        _layer = -1;

        // From the top down; the layers below 8 are Unity's own.
        for (int layer = 31; layer >= 8; layer--)
        {
            if (string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
            {
                _layer = layer;

                break;
            }
        }

        return _layer;
    }

    private static void Layer(Transform transform, int layer)
    {
        transform.gameObject.layer = layer;

        for (int i = 0; i < transform.childCount; i++)
        {
            Layer(transform.GetChild(i), layer);
        }
    }

    private static void Strip<T>(GameObject body) where T : Component
    {
        foreach (T component in body.GetComponentsInChildren<T>(true))
        {
            // DestroyImmediate, not Destroy, so the components are gone before the body is woken
            // later this same frame. A deferred Destroy would still let them wake.
            Object.DestroyImmediate(component);
        }
    }
}
