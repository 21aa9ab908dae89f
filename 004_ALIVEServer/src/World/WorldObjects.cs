using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Places;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.World;

/// <summary>Who an NPC is talking with right now, and until when.</summary>
public sealed class TalkHold
{
    /// <summary>
    /// faces must not be null. A null stamp is kept as empty.
    /// </summary>
    public TalkHold(long untilMs, IReadOnlyList<(long Id, string Name)> faces, string stamp)
    {
        UntilMs = untilMs;
        Faces = faces ?? throw new ArgumentNullException(nameof(faces));
        Stamp  = stamp ?? string.Empty;
    }
    public long UntilMs { get; }
    public IReadOnlyList<(long Id, string Name)> Faces { get; }
    public string Stamp { get; }
}

/// <summary>
/// One object someone has put on the world.
///
/// <c>FixedPart</c> (<c>uid</c> · <c>prefab</c> · <c>x</c> · <c>y</c> · <c>z</c>) is where it stands and what it is;
/// the rest is what it says. As the board speaks it back:
/// <code>{ id, uid, prefab, x, y, z, object, label?, enabled?, by?, notices?, hand_in?, key?, land?,
///          land_set?, pay?, notes?, gone?, missing?, updated_ms }</code>
/// </summary>
public sealed class ObjectRecord
{
    public long Id { get; init; }
    public string Uid { get; init; } = string.Empty;

    /// <summary>The prefab this stands on.</summary>
    public string Prefab { get; init; } = string.Empty;

    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }

    /// <summary>The NPC the object speaks <i>as</i>: a validated <c>alive:npc/…</c> id.</summary>
    public string NpcId { get; init; } = string.Empty;

    /// <summary>The name shown over the body; empty falls back on the prefab and position.</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>Whether the object is enabled (<c>enabled: false</c> on the wire when it is not).</summary>
    public bool On { get; init; } = true;

    /// <summary>Id of the account that put it there.</summary>
    public string By { get; init; } = string.Empty;

    /// <summary>The JSON record as kept: the board speaks it back as <c>Show</c>.</summary>
    public JObject Body { get; init; } = new JObject();

    public bool Gone { get; init; }

    /// <summary>Extra notices it can be talked to about, 0–12.</summary>
    public int Notices { get; init; }

    /// <summary>An NPC this object hands finished work to (empty is no hand-in).</summary>
    public string HandIn { get; init; } = string.Empty;

    /// <summary>When the edit landed in the collection (epoch ms).</summary>
    public long UpdatedMs { get; init; }

    /// <summary>The key this object is seen under (empty = its own).</summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>The tile this NPC is <i>from</i>, at most <see cref="ObjectJson.LandMost"/> characters.</summary>
    public string Land { get; init; } = string.Empty;

    /// <summary>Whether <c>land</c> was set explicitly for this NPC.</summary>
    public bool LandSet { get; init; }

    /// <summary>What this NPC pays, or none at all; read through <see cref="ALIVE.Core.Content.Npcs.NpcBoardPay.TryRead"/>.</summary>
    public NpcBoardPay? Pay { get; init; }

    // The body always shows a name, whether or not one was written.
    public string Name => Label.Length > 0
        ? Label
        // With no label, the body names what it is: the prefab, and the rounded position it stands on.
        : (Prefab.Length > 0 ? Prefab : "Piece") + " at " + checked((int)Math.Floor(X + 0.5)).ToString(CultureInfo.InvariantCulture) + ", "
                               + checked((int)Math.Floor(Z + 0.5)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// An object holds only while it is enabled and not gone.
    /// </summary>
    public bool Holds => On && !Gone;
}

public static class ObjectJson
{
    /// <summary>Longest a label or a land may be.</summary>
    public const int LandMost = 64;

    /// <summary>
    /// One record off the in-game editor, validated and ready to keep. <c>null</c> is no, with
    /// <paramref name="problem"/> saying why.
    /// </summary>
    public static ObjectRecord? ReadObject(JObject o, ObjectRecord fixedPart, long atMs, out string problem)
    {
        problem = string.Empty;
        // problem is set before every null return, so a caller can always show it.
        if (o == null || fixedPart == null) { problem = "An object was empty."; return null; }

        string label = Text(o, "label").Trim();
        // This is the name used in every problem message. With no label it falls back on the
        // prefab and the position, rounded half up through Floor(x + 0.5): 2.5 gives 3 and -2.6
        // gives -3, so prefab "chair" at (2.5, -2.6) reads "chair at 3, -3". A position outside
        // the int range throws OverflowException through the checked cast.
        string who = label.Length > 0 ? label : fixedPart.Name;
        // The label is trimmed before this check, so spaces around a 64-character name still pass.
        if (label.Length > LandMost)
        { problem = who + ": its name is longer than " + LandMost.ToString(CultureInfo.InvariantCulture) + " characters."; return null; }

        string npcId = Text(o, "object").Trim();
        if (npcId.Length == 0) { problem = who + ": choose the object it speaks as."; return null; }
        if (!AliveId.TryParse(npcId, out AliveId asId, out string asWhy) || asId.Kind != AliveIdKind.Npc)
        { problem = who + ": \"" + npcId + "\" is not one of the objects (alive:npc/…)."; return null; }

        // The body keeps coordinates rounded to one decimal, so 12.34 becomes 12.3. The record
        // returned below keeps the unrounded values from the fixed part.
        var body = new JObject
        {
            ["uid"] = fixedPart.Uid, ["prefab"] = fixedPart.Prefab,
            ["x"] = Math.Round(fixedPart.X, 1), ["y"] = Math.Round(fixedPart.Y, 1), ["z"] = Math.Round(fixedPart.Z, 1),
            ["object"] = npcId
        };
        if (label.Length > 0) body["label"] = label;
        // Anything but a JSON boolean counts as enabled. Only false is written, so an enabled
        // object's body carries no enabled key.
        bool on = o["enabled"]?.Type == JTokenType.Boolean ? (bool)o["enabled"] : true;
        if (!on) body["enabled"] = false;
        if (fixedPart.By.Length > 0) body["by"] = fixedPart.By;
        if (fixedPart.Gone) body["gone"] = true;

        // hand_in — an NPC id that is not a board NPC.
        string handIn = Text(o, "hand_in").Trim();
        if (handIn.Length > 0)
        {
            // A hand-in must parse as an NPC id and must not be a board NPC. A blank one is
            // allowed and means no hand-in.
            if (!AliveId.TryParse(handIn, out AliveId handId, out string handWhy) || handId.Kind != AliveIdKind.Npc || JobInfo.IsBoardNpc(handId))
            { problem = who + ": hand-ins go to \"" + handIn + "\", which is not an NPC (alive:npc/…)."; return null; }
        }
        if (handIn.Length > 0) body["hand_in"] = handIn;

        // Notices are clamped to 0–12 before the cast, and the fraction is cut off: 3.7 gives 3,
        // 20 gives 12 and -1 gives 0. A missing or non-numeric value reads as 0, and 0 leaves the
        // key out of the body.
        int notices = checked((int)Math.Max(0d, Math.Min(12d, Number(o, "notices"))));
        if (notices > 0) body["notices"] = notices;

        if (fixedPart.Key.Length > 0) body["key"] = fixedPart.Key;

        string land = Text(o, "land").Trim();
        // The length is checked after trimming, as with the label, so surrounding spaces do not
        // count toward the 64.
        if (land.Length > LandMost)
        { problem = who + ": its land is longer than " + LandMost.ToString(CultureInfo.InvariantCulture) + " characters."; return null; }
        // land_set counts only next to a non-empty land and only as a JSON true; the string "true"
        // does not count.
        bool landSet = land.Length > 0 && o["land_set"]?.Type == JTokenType.Boolean && (bool)o["land_set"];
        if (land.Length > 0) body["land"] = land;
        if (landSet) body["land_set"] = true;

        // pay — optional: most objects do not pay, and say so by sending none. One that IS sent goes through
        // NpcBoardPay.TryRead, so a malformed one is refused here rather than kept.
        NpcBoardPay? payBoard = null;
        var pay = o["pay"];
        if (pay != null && pay.Type != JTokenType.Null)
        {
            if (!NpcBoardPay.TryRead(pay, out payBoard, out string payWhy))
            { problem = who + ": its pay cannot be read. " + payWhy; return null; }
            body["pay"] = payBoard.ToJson();
        }

        // Notes are checked last, so a record refused for its notes has passed every other check.
        // Carry sets problem itself.
        if (!WorldNotes.Carry(o, body, who, out problem)) return null;

        return new ObjectRecord
        {
            Id = fixedPart.Id, Uid = fixedPart.Uid, Prefab = fixedPart.Prefab, X = fixedPart.X, Y = fixedPart.Y, Z = fixedPart.Z,
            NpcId = npcId, Label = label, On = on, By = fixedPart.By, Gone = fixedPart.Gone, Body = body, UpdatedMs = atMs, HandIn = handIn,
            Notices = notices, Key = fixedPart.Key, Land = land, LandSet = landSet, Pay = payBoard
        };
    }

    /// <summary>The fixed part of a record: where it is, what it is, who made it, whether it is gone, and its key.</summary>
    public static ObjectRecord FixedPart(JObject o, long id, string uid)
    {
        // This reads a kept body. Absent or wrongly typed fields become empty or 0, and NpcId is
        // left empty here.
        return new ObjectRecord
        {
            Id = id, Uid = uid, Prefab = Text(o, "prefab"),
            X = Number(o, "x"), Y = Number(o, "y"), Z = Number(o, "z"),
            By = Text(o, "by"), Gone = o["gone"]?.Type == JTokenType.Boolean && (bool)o["gone"],
            Key = Text(o, "key")
        };
    }

    /// <summary>The same object, seen under another key. Nothing here is stored.</summary>
    public static ObjectRecord WithKey(ObjectRecord fixedPart, string key)
    {
        if (fixedPart == null) throw new ArgumentNullException(nameof(fixedPart));
        // Body is the same JObject instance as the one passed in, not a copy. Only Key differs,
        // and Show lays that key over its copy of the body.
        return new ObjectRecord
        {
            Id = fixedPart.Id, Uid = fixedPart.Uid, Prefab = fixedPart.Prefab, X = fixedPart.X, Y = fixedPart.Y, Z = fixedPart.Z,
            NpcId = fixedPart.NpcId, Label = fixedPart.Label, On = fixedPart.On, By = fixedPart.By, Gone = fixedPart.Gone,
            Body = fixedPart.Body, HandIn = fixedPart.HandIn, Notices = fixedPart.Notices, UpdatedMs = fixedPart.UpdatedMs,
            Key = key ?? string.Empty, Land = fixedPart.Land, LandSet = fixedPart.LandSet, Pay = fixedPart.Pay
        };
    }

    /// <summary>One object as the board speaks it back: what it was asked to keep, with <c>id</c> alongside.</summary>
    public static JObject Show(ObjectRecord record, bool missing)
    {
        if (record == null) throw new ArgumentNullException(nameof(record));
        var o = new JObject { ["id"] = record.Id };
        // The body is deep-cloned so that editing the shown object cannot reach the kept body. The
        // record's own fields are written after this loop, so they win over whatever the body
        // holds under the same names.
        foreach (var p in record.Body.Properties()) o[p.Name] = p.Value.DeepClone();
        o["uid"] = record.Uid;
        if (record.Key.Length > 0)
            o["key"] = record.Key;
        if (record.Land.Length > 0)
            o["land"] = record.Land;
        if (record.LandSet)
            o["land_set"] = true;
        // The payment is said back from the record kept, through
        // <see cref="ALIVE.Core.Content.Npcs.NpcBoardPay.ToJson"/>.
        if (record.Pay != null)
            o["pay"] = record.Pay.ToJson();
        // missing is written only when true; otherwise the key is absent.
        if (missing) o["missing"] = true;
        o["updated_ms"] = record.UpdatedMs;
        return o;
    }

    /// <summary>
    /// Only a string token is read. A number under a text key reads as empty, not as its digits.
    /// </summary>
    private static string Text(JObject o, string key) => o?[key]?.Type == JTokenType.String ? (string)o[key] : string.Empty;
    /// <summary>
    /// Only integer and float tokens are read. A number sent as the string "3" reads as 0.
    /// </summary>
    private static double Number(JObject o, string key) => o?[key] is { } t && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) ? (double)t : 0;
}

/// <summary>One player kept clear of a protected <see cref="PlaceRecord"/>.</summary>
public sealed class PlaceExempt
{
    public PlaceExempt(string platformId, string name) { PlatformId = platformId; Name = name; }
    public string PlatformId { get; }
    public string Name { get; }
}

/// <summary>What a place says as someone arrives.</summary>
public sealed class PlaceGreeting
{
    public bool Every { get; init; }
    public int EveryMinutes { get; init; }
    public Condition? Condition { get; init; }
    public string Text { get; init; } = string.Empty;
    public string Line { get; init; } = string.Empty;

    /// <summary>How the place says it; <c>"banner"</c> unless told otherwise.</summary>
    public string Style { get; init; } = "banner";
}

/// <summary>
/// One protected place: its area, its rules, and the players it does not apply to.
/// </summary>
public sealed class PlaceRecord
{
    public long Id { get; init; }
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool On { get; init; } = true;
    public bool Protect { get; init; }

    /// <summary>Rule bits.</summary>
    public ushort Rules { get; init; }

    public bool KeepsReputation { get; init; }

    public PlaceArea Area { get; init; } = new();

    /// <summary>The players this place does not apply to.</summary>
    public IReadOnlyList<PlaceExempt> Exempt { get; init; } = Array.Empty<PlaceExempt>();

    /// <summary>What the player is told. Empty is a line built from the name — <c>"Shop is protected."</c>.</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>One greeting, or none.</summary>
    public PlaceGreeting? Greeting { get; init; }

    /// <summary>When the edit landed (epoch ms).</summary>
    public long UpdatedMs { get; init; }
    public string UpdatedBy { get; init; } = string.Empty;

    /// <summary>The whole JSON record, as kept: the board speaks it back.</summary>
    public JObject Body { get; init; } = new JObject();

    /// <summary>The rules this place holds right now: <c>Rules</c> when it is on and protecting, otherwise 0.</summary>
    public ushort RulesNow => On && Protect ? Rules : (ushort)0;

    /// <summary>What the player is told when they reach for something here.</summary>
    public string HeldMessage => Message.Length > 0 ? Message : Name + " is protected.";

    /// <summary>
    /// The match is ordinal, so ids that differ only in case are different players.
    /// </summary>
    public bool Exempts(string platformId) => Exempt.Any(e => string.Equals(e.PlatformId, platformId, StringComparison.Ordinal));
}

/// <summary>One lock someone has put on the world: where it stands, what opens it, and what it says when shut.</summary>
public sealed class LockRecord
{
    /// <summary>Key modes.</summary>
    public const string KeyNone = "";
    public const string KeyCarry = "carry";
    public const string KeyHandOver = "hand_over";

    public long Id { get; init; }
    public string Uid { get; init; } = string.Empty;

    /// <summary>Id of the account that put this on the world.</summary>
    public string By { get; init; } = string.Empty;

    /// <summary>The whole JSON record, as kept: the board speaks it back.</summary>
    public JObject Body { get; init; } = new JObject();

    /// <summary>What the lock <i>is</i>: the prefab it belongs to.</summary>
    public string Prefab { get; init; } = string.Empty;

    /// <summary>The kind of thing it shuts: door, chest, stand or portal.</summary>
    public string Kind { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;
    public bool On { get; init; } = true;
    public bool Gone { get; init; }
    public Condition? Condition { get; init; }
    public long UpdatedMs { get; init; }

    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }

    /// <summary>What the lock needs from the player — an item id. Empty is no key at all.</summary>
    public string KeyItem { get; init; } = string.Empty;

    /// <summary>How many of it.</summary>
    public int KeyCount { get; init; } = 1;

    /// <summary>How the key is used: <see cref="KeyNone"/>, <see cref="KeyCarry"/> or <see cref="KeyHandOver"/>.</summary>
    public string KeyMode { get; init; } = "";

    /// <summary>Whether it opens once.</summary>
    public bool Once { get; init; } = true;

    /// <summary>The hours the lock keeps, or none.</summary>
    public LockHours? Hours { get; init; }

    public string Message { get; init; } = string.Empty;
    public bool LetOut { get; init; } = true;
    public string ClosedMessage { get; init; } = string.Empty;

    /// <summary>Where the player steps when it lets them through.</summary>
    public double? OutX { get; init; }
    public double? OutZ { get; init; }
    public bool ShutsItself { get; init; }

    /// <summary>
    /// A lock holds only while it is on and not gone.
    /// </summary>
    public bool Holds => On && !Gone;

    /// <summary>
    /// A key item counts only when a key mode is set too. An item with KeyNone needs nothing.
    /// </summary>
    public bool NeedsItem => KeyMode.Length > 0 && KeyItem.Length > 0;

    /// <summary>What a closed lock has to say.</summary>
    public string ShutMessage => Message.Length > 0 ? Message : "It is locked.";

    // Every lock has a name to be seen by: an unnamed one says what it is and where it stands.
    public string Name => Label.Length > 0 ? Label : KindWord(Kind) + " at "
        + checked((int)Math.Floor(X + 0.5)).ToString(CultureInfo.InvariantCulture) + ", " + checked((int)Math.Floor(Z + 0.5)).ToString(CultureInfo.InvariantCulture);

    /// <summary>The <c>kind</c> on the wire: 1 door · 2 chest · 3 stand · 4 portal, 0 neither.</summary>
    public static byte WireKind(string kind) => kind switch
    {
        "door" => 1, "chest" => 2, "stand" => 3, "portal" => 4, _ => 0
    };
    /// <summary>
    /// This is the inverse of WireKind for 1–4. Any other byte gives empty, so an unknown kind does
    /// not survive a round trip.
    /// </summary>
    public static string KindName(byte kind) => kind switch
    {
        1 => "door", 2 => "chest", 3 => "stand", 4 => "portal", _ => string.Empty
    };

    // What to call a lock that was never named.
    private static string KindWord(string kind) => kind switch
    {
        "door" => "Door", "chest" => "Chest", "stand" => "Item stand", "portal" => "Portal", _ => "Lock"
    };
}

/// <summary>A daily window of hours, and the city the lock keeps them by.</summary>
public sealed class LockHours
{
    /// <summary>
    /// From and To are the hours Within checks, and To is exclusive. With 22 to 6, hour 23 and hour
    /// 5 are inside, while 12 and 6 are not. When From equals To, no hour is inside.
    /// </summary>
    public double From { get; init; }
    public double To { get; init; }

    /// <summary><c>true</c> when <paramref name="hour"/> falls inside <c>from</c>–<c>to</c>, wrapping past midnight when
    /// <c>from</c> comes after <c>to</c>.</summary>
    public static bool Within(double from, double to, double hour)
        => from <= to ? hour >= from && hour < to : hour >= from || hour < to;

    public string Shop { get; init; } = string.Empty;
}

/// <summary>Notes the world carries about its records.</summary>
public static class WorldNotes
{
    /// <summary>Longest a note may be.</summary>
    public const int Most = 2000;

    /// <summary>
    /// The <c>notes</c> field: trailing whitespace trimmed, then length ≤ <see cref="Most"/>. Empty drops the key
    /// from the body; otherwise the cleaned string is kept. Returns false with <paramref name="problem"/> set when
    /// the cleaned string is too long.
    /// </summary>
    public static bool Carry(JObject? sent, JObject body, string who, out string problem)
    {
        problem = string.Empty;
        // With nothing sent or no body there is nothing to check, so the call succeeds and writes
        // nothing.
        if (sent is null || body is null) return true;
        // Only trailing whitespace is trimmed. Leading spaces stay and count toward the 2000,
        // which N0 prints as "2,000".
        string notes = sent["notes"]?.Type == JTokenType.String ? ((string)sent["notes"]!).TrimEnd() : string.Empty;
        // Whitespace-only notes remove any notes key already in the body instead of keeping an
        // empty one.
        if (notes.Trim().Length == 0) { body.Remove("notes"); return true; }
        if (notes.Length > Most) { problem = who + ": its notes are longer than " + Most.ToString("N0", CultureInfo.InvariantCulture) + " characters."; return false; }
        body["notes"] = notes;
        return true;
    }
}
