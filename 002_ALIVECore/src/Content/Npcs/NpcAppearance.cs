/*
 * Holds an NPC's look as read-only data: a base and a custom prefab, hair and beard, their
 * colours, a scale, equipment keyed by string, a list of hidden equipment and per-key equipment
 * colours. Every value is set once through an internal constructor, so only code in this assembly
 * can build these objects. The collections are stored as the references passed in.
 */
using System.Collections.Generic;

namespace ALIVE.Core.Content.Npcs
{
    public sealed class Rgb
    {
        /// <summary>
        /// Sets all three channels to 1. It is one shared static instance, so every use refers to
        /// the same object.
        /// </summary>
        public static Rgb White { get; } = new Rgb(1, 1, 1);

        /// <summary>
        /// Stores the three channels exactly as given; no clamping or range check happens here.
        /// </summary>
        internal Rgb(double r, double g, double b)
        {
            R = r;
            G = g;
            B = b;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
    }

    public sealed class Offset3
    {
        internal Offset3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class NpcAppearance
    {
        internal NpcAppearance(string @base, string customPrefab, string hair, string beard,
            Rgb hairColor, Rgb skinTone, double scale,
            IReadOnlyDictionary<string, string> equipment,
            IReadOnlyList<string> equipmentHidden,
            IReadOnlyDictionary<string, Rgb> equipmentColors)
        {
            Base = @base;
            CustomPrefab = customPrefab;
            Hair = hair;
            Beard = beard;
            HairColor = hairColor;
            SkinTone = skinTone;
            Scale = scale;
            Equipment = equipment;
            EquipmentHidden = equipmentHidden;
            EquipmentColors = equipmentColors;
        }

        public string Base { get; }
        public string CustomPrefab { get; }
        public string Hair { get; }
        public string Beard { get; }
        public Rgb HairColor { get; }
        public Rgb SkinTone { get; }
        public double Scale { get; }
        public IReadOnlyDictionary<string, string> Equipment { get; }
        public IReadOnlyList<string> EquipmentHidden { get; }
        public IReadOnlyDictionary<string, Rgb> EquipmentColors { get; }
    }
}
