using System;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ALIVE.Client
{
    /// <summary>
    /// The panels' building blocks, made through Jotunn's GUIManager so they wear the game's own look: a wood
    /// panel, its texts, buttons and pictures. Every child is placed by one anchor, which is also its pivot: a
    /// label anchored at the top left is measured from its own top left corner.
    /// </summary>
    internal static class UiKit
    {
        // The game's orange for headings; the rest read on its dark wood.
        internal static readonly Color Heading = new Color(1f, 0.631f, 0.235f);
        internal static readonly Color Body = new Color(0.93f, 0.89f, 0.80f);
        internal static readonly Color Aside = new Color(0.70f, 0.68f, 0.64f);
        internal static readonly Color Done = new Color(0.55f, 0.85f, 0.45f);
        internal static readonly Color Lost = new Color(0.92f, 0.42f, 0.36f);

        /// <summary>
        /// Jotunn's layer exists only once the game's GUI is up; until then nothing can be built.
        /// </summary>
        internal static bool Ready => GUIManager.Instance != null && GUIManager.CustomGUIFront != null
            && GUIManager.Instance.AveriaSerifBold != null;

        /// <summary>
        /// A hidden wood panel on the custom GUI layer. A centred panel turns about its middle; any other
        /// keeps its anchor as its pivot, so one anchored low on the screen grows upwards. A movable one can
        /// be dragged by the player.
        /// </summary>
        internal static GameObject Panel(bool centred, Vector2 anchor, Vector2 at, float width, float height, bool movable)
        {
            GameObject panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, anchor, anchor, at,
                width, height, movable);
            RectTransform rect = panel.GetComponent<RectTransform>();
            rect.pivot = centred ? new Vector2(0.5f, 0.5f) : anchor;
            rect.anchoredPosition = at;
            panel.SetActive(false);
            return panel;
        }

        internal static Text Label(GameObject parent, Vector2 anchor, Vector2 at, float width, float height, int size,
            Color colour, TextAnchor align = TextAnchor.UpperLeft)
        {
            GameObject made = GUIManager.Instance.CreateText(string.Empty, parent.transform, anchor, anchor, at,
                GUIManager.Instance.AveriaSerifBold, size, colour, true, Color.black, width, height, false);
            Pin(made, anchor, at, width, height);
            Text text = made.GetComponent<Text>();
            text.alignment = align;
            // Tint wraps words in colour tags, which only rich text reads.
            text.supportRichText = true;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        /// <summary>A button with no words yet: Say gives it some.</summary>
        internal static Button Action(GameObject parent, Vector2 anchor, Vector2 at, float width, float height, Action pressed)
        {
            GameObject made = GUIManager.Instance.CreateButton(string.Empty, parent.transform, anchor, anchor, at, width, height);
            Pin(made, anchor, at, width, height);
            Button button = made.GetComponent<Button>();
            button.onClick.AddListener(() => pressed());
            Text words = made.GetComponentInChildren<Text>();
            if (words != null)
            {
                words.supportRichText = true;
            }

            return button;
        }

        /// <summary>An empty picture, hidden until the caller gives it a sprite and shows it.</summary>
        internal static Image Picture(GameObject parent, Vector2 anchor, Vector2 at, int width, int height)
        {
            GameObject made = new GameObject("ALIVE_Picture", typeof(RectTransform), typeof(Image));
            made.transform.SetParent(parent.transform, false);
            Pin(made, anchor, at, width, height);
            Image image = made.GetComponent<Image>();
            image.preserveAspect = true;
            made.SetActive(false);
            return image;
        }

        internal static void Say(Button button, string words)
        {
            Text text = button.GetComponentInChildren<Text>();
            if (text != null)
            {
                text.text = words;
            }
        }

        /// <summary>Anchors a child at one point of its parent, with that point as its pivot, and sizes it.</summary>
        internal static void Pin(GameObject child, Vector2 anchor, Vector2 at, float width, float height)
        {
            RectTransform rect = child.GetComponent<RectTransform>();
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = anchor;
            rect.anchoredPosition = at;
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>Resizes in place; the pivot stays where it is.</summary>
        internal static void Size(GameObject panel, float width, float height)
        {
            panel.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
        }

        /// <summary>The size of the layer a panel sits on, in its units; zero with no layer.</summary>
        internal static Vector2 LayerSize(GameObject panel)
        {
            RectTransform layer = panel.transform.parent as RectTransform;
            return layer == null ? Vector2.zero : layer.rect.size;
        }

        /// <summary>An item's inventory picture, or null for an item this game does not know.</summary>
        internal static Sprite ItemIcon(string itemId)
        {
            if (string.IsNullOrEmpty(itemId) || ObjectDB.instance == null)
            {
                return null;
            }

            Sprite[] icons = ObjectDB.instance.GetItemPrefab(itemId)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>Words in a colour, for rich text: Tint("Done", Done) gives "&lt;color=#8CD973&gt;Done&lt;/color&gt;".</summary>
        internal static string Tint(string words, Color colour)
        {
            return "<color=#" + Byte(colour.r) + Byte(colour.g) + Byte(colour.b) + ">" + words + "</color>";
        }

        private static string Byte(float channel) =>
            Mathf.RoundToInt(Mathf.Clamp01(channel) * 255f).ToString("X2", CultureInfo.InvariantCulture);
    }
}
