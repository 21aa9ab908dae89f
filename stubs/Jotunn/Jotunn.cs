// Stand-in for the host: the modding library (Jotunn): its managers for prefabs, items, pieces, inputs, the custom GUI
// and icon rendering, with the events the plug-ins wait for. The host raises the events once the game's objects exist.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "1.0.0";

        // Where the library keeps its prefab copies: an inactive root, so copies do not wake.
        internal static GameObject RootObject
        {
            get
            {
                if (_root == null)
                {
                    _root = new GameObject("_JotunnRoot");
                    _root.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }
                return _root;
            }
        }

        private static GameObject _root;
    }
}

namespace Jotunn.Configs
{
    public class ButtonConfig
    {
        public string Name { get; set; }
        public KeyCode Key { get; set; }
        public ConfigEntry<KeyCode> Config { get; set; }
        public bool ActiveInCustomGUI { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class ModInfo
    {
        public string GUID { get; set; } = Main.ModGuid;
        public string Name { get; set; } = Main.ModName;
    }

    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public GameObject Prefab { get; }
        public bool FixReference { get; set; }
        public ModInfo SourceMod { get; } = new ModInfo();
    }

    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab == null ? null : ItemPrefab.GetComponent<ItemDrop>();
            // The engine's copy of a prefab holds its own item data, shared part too: the new item's changes stay its own.
            if (ItemDrop != null)
            {
                ItemDrop.m_itemData = ItemDrop.m_itemData.Clone();
                ItemDrop.m_itemData.m_shared = ItemDrop.m_itemData.m_shared.Clone();
                ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            }
        }

        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab == null ? null : itemPrefab.GetComponent<ItemDrop>();
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ModInfo SourceMod { get; } = new ModInfo();
        public bool IsValid() => ItemPrefab != null && ItemDrop != null;
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, CustomPrefab> _prefabs = new Dictionary<string, CustomPrefab>(StringComparer.Ordinal);

        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised once the game's own prefabs exist (the host raises it after the game's objects wake).</summary>
        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;

        internal static void VanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
            Instance.Register();
            OnPrefabsRegistered?.Invoke();
        }

        internal IEnumerable<CustomPrefab> Prefabs => _prefabs.Values;

        // Registers the mods' prefabs with the game's scene, as the library does.
        private void Register()
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (var custom in _prefabs.Values)
                if (custom.Prefab != null && !scene.m_prefabs.Contains(custom.Prefab)) scene.m_prefabs.Add(custom.Prefab);
        }

        public void AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false));

        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab?.Prefab == null) return;
            _prefabs[customPrefab.Prefab.name] = customPrefab;
            var scene = ZNetScene.instance;
            if (scene != null && !scene.m_prefabs.Contains(customPrefab.Prefab)) scene.m_prefabs.Add(customPrefab.Prefab);
        }

        /// <summary>A mod's prefab first, then the game's scene and item database.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out var custom)) return custom.Prefab;
            var prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(name);
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            return source == null ? null : CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            var copy = UnityEngine.Object.Instantiate(prefab, Main.RootObject.transform);
            copy.name = name;
            return copy;
        }

        public static void Cache() { }
    }

    public class ItemManager
    {
        private readonly List<CustomItem> _items = new List<CustomItem>();

        public static ItemManager Instance { get; } = new ItemManager();

        internal IEnumerable<CustomItem> Items => _items;

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid()) return false;
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, false));
            var db = ObjectDB.instance;
            if (db != null && !db.m_items.Contains(customItem.ItemPrefab)) db.m_items.Add(customItem.ItemPrefab);
            return true;
        }

        public CustomItem GetItem(string itemName) => _items.FirstOrDefault(i => i.ItemPrefab != null && i.ItemPrefab.name == itemName);
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>The game's piece categories by their names.</summary>
        public Dictionary<Piece.PieceCategory, string> GetPieceCategoriesMap() =>
            Enum.GetValues(typeof(Piece.PieceCategory)).Cast<Piece.PieceCategory>().Distinct().ToDictionary(c => c, c => c.ToString());
    }

    public class InputManager
    {
        internal readonly Dictionary<string, ButtonConfig> m_buttons = new Dictionary<string, ButtonConfig>(StringComparer.Ordinal);

        public static InputManager Instance { get; } = new InputManager();

        public void AddButton(string modGuid, ButtonConfig buttonConfig)
        {
            if (buttonConfig?.Name == null) return;
            m_buttons[buttonConfig.Name] = buttonConfig;
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>Raised when the game's GUI is up, so mods can build theirs (the host raises it on a game client).</summary>
        public static event Action OnCustomGUIAvailable;

        public static GameObject CustomGUIFront { get; private set; }
        public static GameObject CustomGUIBack { get; private set; }
        public static bool InputBlocked { get; private set; }

        public Font AveriaSerif { get; private set; }
        public Font AveriaSerifBold { get; private set; }
        public Font NorseBold { get; private set; }
        public Font Norse { get; private set; }

        internal static void CustomGUIAvailable()
        {
            // Each font here is a new font object that only carries the name. Jotunn hands out the
            // game's own loaded fonts instead.
            Instance.AveriaSerif ??= new Font("AveriaSerif");
            Instance.AveriaSerifBold ??= new Font("AveriaSerifBold");
            Instance.Norse ??= new Font("Norse");
            Instance.NorseBold ??= new Font("NorseBold");
            if (CustomGUIFront == null)
            {
                CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
                CustomGUIBack = new GameObject("CustomGUIBack", typeof(RectTransform), typeof(Canvas));
            }
            OnCustomGUIAvailable?.Invoke();
        }

        /// <summary>
        /// Only the flag changes here. In Jotunn, blocking input also stops the game's player and
        /// camera controls for as long as it is set.
        /// </summary>
        public static void BlockInput(bool block) => InputBlocked = block;

        private static GameObject Made(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var made = new GameObject(name, typeof(RectTransform));
            made.transform.SetParent(parent, false);
            var rect = (RectTransform)made.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return made;
        }

        /// <summary>
        /// The draggable argument is ignored here. In Jotunn, a draggable panel gets a handler that
        /// lets the player move it with the mouse.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            var panel = Made("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            panel.AddComponent<Image>();
            panel.AddComponent<CanvasGroup>();
            return panel;
        }

        /// <summary>
        /// The addContentSizeFitter argument is ignored here, so the text keeps the width and
        /// height it was given. Jotunn adds a ContentSizeFitter when it is true.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var made = Made("Text", parent, anchorMin, anchorMax, position, width, height);
            var words = made.AddComponent<Text>();
            words.text = text;
            words.font = font;
            words.fontSize = fontSize;
            words.color = color;
            if (outline) made.AddComponent<Outline>().effectColor = outlineColor;
            return made;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            var made = Made("Button", parent, anchorMin, anchorMax, position, width, height);
            made.AddComponent<Image>();
            made.AddComponent<Button>();
            var label = Made("Text", made.transform, new Vector2(0f, 0f), new Vector2(1f, 1f), Vector2.zero, width, height);
            label.AddComponent<Text>().text = text;
            return made;
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public class RenderRequest
        {
            public RenderRequest(GameObject target) => Target = target;

            public GameObject Target { get; set; }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public float FieldOfView { get; set; } = 0.5f;
            public bool UseCache { get; set; }
        }

        /// <summary>An icon of the asked size: nothing is drawn in the stand-in, so it is blank.</summary>
        public Sprite Render(RenderRequest renderRequest)
        {
            if (renderRequest?.Target == null) return null;
            var texture = new Texture2D(renderRequest.Width, renderRequest.Height) { name = renderRequest.Target.name };
            return Sprite.Create(texture, new Rect(0f, 0f, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
        }

        public Sprite Render(GameObject target, Quaternion rotation) => Render(new RenderRequest(target) { Rotation = rotation });
    }
}

namespace Jotunn.Utils
{
    using Jotunn.Managers;

    /// <summary>What each mod added through the library.</summary>
    public static class ModRegistry
    {
        public static IEnumerable<CustomPrefab> GetPrefabs() => PrefabManager.Instance.Prefabs.ToList();
        public static IEnumerable<CustomItem> GetItems() => ItemManager.Instance.Items.ToList();
    }
}
