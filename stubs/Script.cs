// Stand-in for the host: a person at the keyboard, read from a file (--script FILE). One step a line; '#' starts a
// comment and blank lines are skipped. Before each frame the step at hand is tried; a step that waits for something
// waits up to 30 s of frames, then the run stops and says which step could not be done and why.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ALIVE.Stubs
{
    public static class Script
    {
        public const int WaitFrames = 30 * 30;

        /// <summary>One step: its text after the step's word; true once done, false while it waits (saying why in
        /// Why); a ScriptException when it cannot be done at all.</summary>
        public delegate bool Step(string text, StepRun run);

        /// <summary>The steps by their word. Each part of the stand-in adds its own.</summary>
        public static readonly Dictionary<string, Step> Steps = new Dictionary<string, Step>(StringComparer.OrdinalIgnoreCase)
        {
            ["wait"] = (text, run) =>
            {
                run.Limit = int.MaxValue;
                return run.Frame >= (int)(float.Parse(text, System.Globalization.CultureInfo.InvariantCulture) * 30f);
            },
            ["say"] = (text, run) =>
            {
                Debug.Log("[script] " + text);
                return true;
            },
            ["quit"] = (text, run) =>
            {
                Application.Quit();
                return true;
            },
        };

        private static readonly Queue<(int line, string word, string text)> _steps = new Queue<(int, string, string)>();
        private static StepRun _run;

        /// <summary>The failure that ended the run, if one did.</summary>
        public static string Failure { get; private set; }

        public static void Load(string path)
        {
            var lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                int space = line.IndexOf(' ');
                string word = space < 0 ? line : line.Substring(0, space);
                if (!Steps.ContainsKey(word)) throw new ScriptException("line " + (i + 1) + ": no step '" + word + "'");
                _steps.Enqueue((i + 1, word, space < 0 ? string.Empty : line.Substring(space + 1).Trim()));
            }
        }

        /// <summary>Before each frame: tries the step at hand (and the ones after it that are done at once). False once
        /// a step has failed.</summary>
        public static bool Tick()
        {
            while (Failure == null && _steps.Count > 0)
            {
                var (line, word, text) = _steps.Peek();
                _run ??= new StepRun();
                bool done;
                try
                {
                    done = Steps[word](text, _run);
                }
                catch (Exception e) when (e is ScriptException || e is FormatException)
                {
                    return Fail(line, word, text, e.Message);
                }
                if (!done)
                {
                    if (++_run.Frame > _run.Limit) return Fail(line, word, text, _run.Why ?? "it was still waiting after 30 s");
                    return true;
                }
                _steps.Dequeue();
                _run = null;
            }
            return Failure == null;
        }

        /// <summary>The live object nearest the local player (or the world's centre) whose name, prefab or hover text
        /// contains the name (case aside) and that has a T; null when there is none.</summary>
        public static T Nearest<T>(string name) where T : Component
        {
            var from = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
            return Engine.Live.OfType<T>()
                .Where(c => c && c.gameObject && c.gameObject.activeInHierarchy && c.gameObject != (Player.m_localPlayer ? Player.m_localPlayer.gameObject : null))
                .Where(c => Names(c.gameObject).Any(n => n != null && n.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(c => Vector3.Distance(c.transform.position, from))
                .FirstOrDefault();
        }

        private static IEnumerable<string> Names(GameObject go)
        {
            yield return go.name;
            var view = go.GetComponentInParent<ZNetView>();
            if (view != null && view.GetZDO() != null) yield return ZNetScene.instance?.GetPrefab(view.GetZDO().GetPrefab())?.name;
            foreach (var hover in go.GetComponentsInParent<Hoverable>())
            {
                yield return hover.GetHoverName();
                yield return hover.GetHoverText();
            }
        }

        private static bool Fail(int line, string word, string text, string why)
        {
            Failure = "Script line " + line + " (" + word + " " + text + ") could not be done: " + why;
            System.Console.Error.WriteLine(Failure);
            return false;
        }
    }

    /// <summary>One step's run: the frames it has waited, what it waits for, and what it keeps between frames.</summary>
    public sealed class StepRun
    {
        public int Frame;
        /// <summary>The frames it may wait: 30 s, unless the step itself is the waiting.</summary>
        public int Limit = Script.WaitFrames;
        public string Why;
        public object State;
    }

    public sealed class ScriptException : Exception
    {
        public ScriptException(string message) : base(message) { }
    }
}
