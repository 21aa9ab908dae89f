/*
 * Checks a talk between NPCs written as JSON and builds an NpcTalkDefinition only if the check
 * finds nothing wrong. Read parses the text, reads the envelope, and then reads the speakers. It
 * then reads the lines, which needs the speakers to check who says each line, and after that the
 * "plays" options, "again_after" and "heard". Each helper keeps going past a problem, so one pass
 * reports every fault into the shared report, and it returns null when its part cannot be used.
 * Read builds the definition only if the report's error count has not risen since it started and
 * no part came back null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Json;
using ALIVE.Core.Content.Schema;
using ALIVE.Core.Content.Validation;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Npcs
{
    /// <summary>
    /// Reads a talk between NPCs from its JSON and reports every field that is wrong, so that
    /// a talk which would not play as written is not loaded.
    /// </summary>
    public static class NpcTalkReader
    {
        /// <summary>
        /// Passed as the impact text of almost every problem this reader reports.
        /// </summary>
        private const string Impact = "The talk would not play as written, so it would not load until this is fixed.";

        /// <summary>
        /// The top-level fields a talk may have besides the envelope's own; EnvelopeReader is given
        /// them when it checks the root's fields.
        /// </summary>
        private static readonly string[] KindFields =
        {
            "speakers", "plays", "again_after", "heard", "lines"
        };

        private static readonly string[] PlaysFields = { "when_they_meet", "when_a_player_comes_near", "when_started" };
        /// <summary>
        /// The two values "when_started" accepts; the first one is also its default.
        /// </summary>
        private static readonly string[] Started = { NpcTalkDefinition.ForThatPlayer, NpcTalkDefinition.AtOnce };
        private static readonly string[] LineFields = { "who", "say", "gesture", "pause" };

        public static NpcTalkDefinition Read(string pack, string file, string json, ValidationReport report)
        {
            if (pack == null) throw new ArgumentNullException(nameof(pack));
            if (file == null) throw new ArgumentNullException(nameof(file));
            if (json == null) throw new ArgumentNullException(nameof(json));
            if (report == null) throw new ArgumentNullException(nameof(report));

            // Taken before any parsing, so that the final check sees errors from this talk only,
            // even when the report already holds errors from other files.
            int before = report.ErrorCount;
            JObject root = ContentJson.Parse(json, pack, file, report);
            if (root == null) return null;

            var reader = new FieldReader(pack, file, "talk between NPCs", report,
                "they would not say it", "This talk would not load: nobody would hear it until it is fixed.");
            ContentEnvelope envelope = EnvelopeReader.Read(reader, root, AliveIdKind.NpcTalk, KindFields);

            // Who talks: two to six NPCs.
            List<AliveId> speakers = Speakers(reader, root);

            // Read after the speakers because each line's "who" is checked against them; if the
            // speakers failed, that check is skipped rather than giving every line a second error.
            List<NpcTalkLine> lines = Lines(reader, root, speakers);

            bool whenTheyMeet = false, whenNear = false, atOnce = false;
            JObject plays = reader.OptionalObject(root, "plays",
                "\"plays\": { \"when_they_meet\": true }");
            if (plays != null)
            {
                reader.UnknownFields(plays, PlaysFields, "\"plays\"");
                whenTheyMeet = reader.OptionalBool(plays, "when_they_meet", false);
                whenNear = reader.OptionalBool(plays, "when_a_player_comes_near", false);
                // Anything but "at_once", including a missing "when_started", leaves the talk
                // started for that player.
                atOnce = reader.Enum(plays, "when_started", Started, NpcTalkDefinition.ForThatPlayer,
                    false, Impact, "how it plays when the story starts it") == NpcTalkDefinition.AtOnce;
            }

            // Accepted from 60 to 86400; the default of 600 is used when the field is absent.
            int againAfter = reader.OptionalIntInRange(root, "again_after", 60, 86400,
                NpcTalkDefinition.DefaultAgainAfter, Impact);

            // With neither trigger set, the talk only plays when the story starts it, so a value
            // given for "again_after" has no effect and is pointed out.
            if (!whenTheyMeet && !whenNear)
            {
                JToken notPlayed = root["again_after"];
                if (notPlayed != null && notPlayed.Type != JTokenType.Null)
                    reader.Add("VE_S1-014", notPlayed,
                        "\"again_after\" is how long before it plays again when they meet or a player comes near, "
                        + "but it plays neither way.",
                        "It changes nothing.",
                        "Tick \"when_they_meet\" or \"when_a_player_comes_near\" in \"plays\", or remove \"again_after\".");
            }

            // Heard at 10-60 metres.
            int heard = reader.OptionalIntInRange(root, "heard", 10, 60,
                NpcTalkDefinition.DefaultHeard, Impact);

            // An error can be recorded while every part still comes back non-null, so the error
            // count is checked as well as the nulls.
            if (report.ErrorCount > before || envelope == null || speakers == null || lines == null)
                return null;

            return new NpcTalkDefinition(envelope, speakers, lines)
            {
                WhenTheyMeet = whenTheyMeet,
                WhenAPlayerComesNear = whenNear,
                StartedAtOnce = atOnce,
                AgainAfter = againAfter,
                Heard = heard
            };
        }

        private static List<AliveId> Speakers(FieldReader r, JObject root)
        {
            // An explicit JSON null counts as missing, the same as a field left out.
            if (root["speakers"] == null || root["speakers"].Type == JTokenType.Null)
            {
                r.Missing(root, "speakers", "who talks: two to six NPCs");
                return null;
            }

            int before = r.Report.ErrorCount;
            List<AliveId> speakers = r.RefList(root, "speakers", AliveIdKind.Npc,
                NpcTalkDefinition.MostSpeakers, Impact);
            // Any problem inside the list, such as a wrong reference or more than six entries,
            // makes the whole speaker list unusable.
            if (r.Report.ErrorCount > before) return null;

            // RefList caps the count at six but has no lower bound, so one speaker or an empty
            // list is caught here.
            if (speakers.Count < NpcTalkDefinition.LeastSpeakers)
            {
                r.Add("VE_S1-003", root["speakers"],
                    "A talk needs two to six NPCs in \"speakers\"; "
                    + "this has " + speakers.Count.ToString(CultureInfo.InvariantCulture) + ".",
                    Impact,
                    "Add who else talks, for example \"speakers\": [ "
                    + "\"alive:npc/greta\", \"alive:npc/bjorn\" ].");
                return null;
            }
            return speakers;
        }

        private static List<NpcTalkLine> Lines(FieldReader r, JObject root, List<AliveId> speakers)
        {
            // At least one line and at most 40 are allowed, and the field is required.
            JArray lines = r.Array(root, "lines", 1, NpcTalkDefinition.MostLines, true,
                "what they say",
                "\"lines\": [ { \"who\": \"alive:npc/greta\", \"say\": \"The boar were at the fences again.\" } ]",
                Impact);
            // Cleared as soon as any line fails, but the loop goes on so that every bad line is
            // reported in one pass.
            if (lines == null) return null;

            var result = new List<NpcTalkLine>();
            bool good = true;
            for (int i = 0; i < lines.Count; i++)
            {
                if (!(lines[i] is JObject line))
                {
                    r.WrongType(lines[i], "lines", "a list of lines, each with who says it and what",
                        "{ \"who\": \"alive:npc/greta\", \"say\": \"Well met.\" }");
                    good = false;
                    continue;
                }

                r.UnknownFields(line, LineFields, "a line of the talk");
                // Taken after the unknown-field check, so only the fields read below decide
                // whether this particular line is kept.
                int lineBefore = r.Report.ErrorCount;

                AliveId? who = r.Ref(line["who"], "who", AliveIdKind.Npc, Impact, line, "who says it");
                string say = r.RequiredText(line, "say", 250, false, "what they say");

                // An empty gesture is no gesture.
                string gesture = string.Empty;
                JToken gestureToken = line["gesture"];
                // A gesture that is absent, null or an empty string leaves the gesture empty
                // without being checked as an emote.
                if (gestureToken != null && gestureToken.Type != JTokenType.Null
                    && !(gestureToken.Type == JTokenType.String && FieldReader.Str(gestureToken).Length == 0))
                    gesture = Param.ReadEmoteValue(r, gestureToken, "gesture", Impact) ?? string.Empty;

                double? pause = null;
                JToken pauseToken = line["pause"];
                // A pause given must be from 1 to 30 seconds; with none, NpcTalkLine.Seconds works
                // out a time from the length of what is said.
                if (pauseToken != null && pauseToken.Type != JTokenType.Null)
                    pause = r.NumberInRange(pauseToken, "pause", 1,
                        NpcTalkLine.MostPause, false, Impact, line, "seconds until the next line");

                if (who.HasValue && speakers != null && !speakers.Contains(who.Value))
                    r.Add("VE_S2-046", line["who"],
                        "Line " + (i + 1).ToString(CultureInfo.InvariantCulture) + " is said by \""
                        + who.Value + "\", who is not one of the talk's \"speakers\".",
                        Impact,
                        "Add them to \"speakers\", or give the line to one of them.");

                if (r.Report.ErrorCount > lineBefore || !who.HasValue || say == null)
                {
                    good = false;
                    continue;
                }
                // The text is trimmed only after RequiredText has checked it against the
                // 250-character limit.
                result.Add(new NpcTalkLine(who.Value, say.Trim(), gesture, pause));
            }

            // All or nothing: one bad line discards the list, so no talk is built with a line
            // missing.
            return good ? result : null;
        }
    }
}
