using System;
using System.Collections.Generic;
using System.Globalization;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Life;
using ALIVE.Core.Protocol.Messages;
using UnityEngine;

namespace ALIVE.Client;

/// <summary>
/// What an NPC does all day, when this game carries them.
///
/// The world game says each one's day - where they are for every hour of it.
/// The game that owns the NPC walks them there and keeps them there: a bed, a
/// seat, a crafting station, a ring round a spot. They walk on the real terrain,
/// along the game's own paths, opening the doors on their way and shutting them
/// again behind them; where no way is found and the place is far, they appear there.
///
/// Every other game follows what the owner sends - where they are, which way
/// they face, and the pose they are in.
/// </summary>
internal sealed class AliveNpcLife : MonoBehaviour
{
    /// <summary>The key under which the owning game shares the pose the NPC is in.</summary>
    internal const string PoseKey = "alive_pose";

    /// <summary>The world time, in seconds, at which the owning game last carried this NPC's day.</summary>
    internal const string LivedKey = "alive_lived";

    /// <summary>The longest, in seconds, an NPC can have gone without being carried and still be walked rather than placed.</summary>
    private const long LeftAlone = 20;

    /// <summary>
    /// Metres per second, both walking and the cap on the walk animation's speed.
    /// </summary>
    private const float WalkSpeed = 1.6f;
    /// <summary>
    /// Seconds at the least between two position sends.
    /// </summary>
    private const float SendEvery = 0.12f;
    // How near a player has to be for the NPC to stop and turn to them.
    private const float Close = 3f;
    private const float DoorReach = 1.6f;
    /// <summary>
    /// Metres; beyond this, with no path found, they appear at the goal.
    /// </summary>
    private const float FarToWalk = 60f;
    /// <summary>
    /// Metres from the goal beyond which a first step places them; Follow compares it with a
    /// squared distance.
    /// </summary>
    private const float AppearAt = 25f;
    /// <summary>
    /// Metres from the goal within which the end of a path counts as arrived.
    /// </summary>
    private const float ShortOfGoal = 2.5f;
    /// <summary>
    /// New path searches from where a path ended short, per goal.
    /// </summary>
    private const int LookAgain = 3;
    /// <summary>
    /// Must stay well below LeftAlone, or a standing NPC would look uncarried and be placed rather
    /// than walked when another game takes them over.
    /// </summary>
    private const long StillLived = 5;
    /// <summary>
    /// Tries to shut a door before it is given up on.
    /// </summary>
    private const int ShutTries = 5;
    /// <summary>
    /// Radius in metres of the look for a door when a path ends short.
    /// </summary>
    private const float DoorSearch = 8f;
    /// <summary>
    /// Door hops per goal at most.
    /// </summary>
    private const int MostDoors = 3;
    /// <summary>
    /// Prefix of the shared pose that carries a crafting animation number.
    /// </summary>
    private const string Crafting = "crafting:";

    private readonly List<Vector3> _path = new();
    // The way, when there is more of one than one stretch of walk.
    private readonly List<Vector3> _via = new();
    // Every door this NPC opened that is not known to be shut again.
    private readonly List<(ZNetView, float, int)> _doors = new();
    private readonly Dictionary<string, AnimatorControllerParameterType> _params = new(StringComparer.Ordinal);
    private string _planText = string.Empty;
    private uint _readAt = uint.MaxValue;
    private string _name = "an NPC";
    /// <summary>
    /// +1 or -1: which way along the route they are going.
    /// </summary>
    private int _routeWay = 1;
    // The pose they take once they are there, where the place itself gives none.
    private string _poseThere = string.Empty;
    /// <summary>
    /// _pose is what this game wants shown; _shown is what the animator shows now.
    /// </summary>
    private string _pose = string.Empty;
    private string _shown = string.Empty;

    private static readonly string[] GroundLayers = ["Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"];
    private static readonly string[] PieceLayers = ["Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle"];

    // The gestures every NPC has, for a line said with a gesture but none named.
    private static readonly string[] Talking =
        ["point", "shrug", "comehere", "thumbsup", "nonono", "laugh", "wave"];

    private static bool _saidParams;

    private static readonly System.Random Dice = new();

    // Every NPC body there is in this game, so a bed or a stool can be known to be taken.
    private static readonly HashSet<AliveNpcLife> Bodies = new();

    private int _viaAt;
    private Vector3 _end;

    private ZNetView? _view;
    private AliveSentry? _sentry;
    private Animator? _animator;
    private LifePlan? _plan;
    private bool _broken;

    private bool _owned;
    private bool _begun;
    /// <summary>
    /// Which timetable entry is running; together with _step it tells when a new step begins.
    /// </summary>
    private int _index;
    private LifeStep? _step;
    private Doing _doing;
    private int _at;
    private Vector3 _goal;
    private Quaternion? _face;
    private Vector3 _middle;
    private float _nextAt;
    private int _tries;
    private int _repaths;
    private int _hops;
    private bool _afterDoor;
    private ZNetView? _lastDoor;
    private long _livedAt;
    private int _routeAt;
    private Transform? _attach;
    private Component? _piece;
    private float _seatAt;
    private float _doorsAt;
    private float _sentAt;
    private Vector3 _sentPos;
    private Quaternion _sentTurn;
    private float _faceRange;
    private Vector3 _last;
    private float _speed;

    private enum Doing
    {
        Idle = 0,
        Going = 1,
        There = 2,
        Waiting = 3,
    }

    /// <summary>True while this NPC has a day that this component carries out.</summary>
    internal bool Driving => _plan != null && !_broken;

    /// <summary>Shows what an NPC says over their head, with a gesture where one goes with it.</summary>
    internal static void Say(NpcSays says)
    {
        if (says == null || string.IsNullOrEmpty(says.Text))
        {
            return;
        }

        var body = Find(says.Uid);
        var chat = Chat.instance;
        if (body == null || chat == null)
        {
            if (DebugLog.Game.On(DebugArea.Npcs))
            {
                DebugLog.Game.Write(DebugArea.Npcs, "  NOT shown: " + (body == null
                    ? "no NPC object " + says.Uid + " is in this game now"
                    : "the game's chat is not ready"));
            }

            return;
        }

        var sentry = body.GetComponent<AliveSentry>();
        if (sentry != null && sentry.Hidden)
        {
            if (DebugLog.Game.On(DebugArea.Npcs))
            {
                DebugLog.Game.Write(DebugArea.Npcs, "  NOT shown: " + says.Uid + " is a sentry fighting, or down");
            }

            return;
        }

        if (DebugLog.Game.On(DebugArea.Npcs))
        {
            DebugLog.Game.Write(DebugArea.Npcs, "  shown over " + body.name + " (" + says.Uid + "), seen within "
                + (says.Named && says.Heard > 0 ? says.Heard : 20d).ToString(CultureInfo.InvariantCulture) + " m");
        }

        // Without a name, or with no range given, the line is seen within 20 m.
        float heard = says.Named && says.Heard > 0 ? says.Heard : 20f;
        // The seconds are cut to a whole number and then held between 2 and 30.
        chat.SetNpcText(body, Vector3.up * 2.6f, heard, (float)Mathf.Clamp((int)says.Seconds, 2, 30), string.Empty, says.Text, false);

        var gesture = says.Named ? says.GestureName : says.Gesture ? Talking[Dice.Next(Talking.Length)] : string.Empty;
        if (gesture.Length == 0)
        {
            return;
        }

        // Not while the body is in a pose of its day - a seat, a bed, a station.
        var life = body.GetComponent<AliveNpcLife>();
        // _shown is only set while a pose of the day is showing, which would override the gesture.
        if (life != null && life._shown.Length > 0)
        {
            return;
        }

        if (AliveProps.Log is { } log)
        {
            NpcGesture.Play(body, gesture, log);
        }
    }

    /// <summary>Has the day taken up afresh, from the hour it is, on the next frame.</summary>
    internal void Resume()
    {
        _begun = false;
    }

    /// <summary>The game object this game has for an NPC by their uid, or null.</summary>
    internal static GameObject? Object(string uid)
    {
        return Find(uid);
    }

    private void Awake()
    {
        Bodies.Add(this);
        _view = GetComponent<ZNetView>();
        _sentry = GetComponent<AliveSentry>();
        _animator = GetComponentInChildren<Animator>();
        if (_animator != null)
        {
            // The timetable moves the transform itself; root motion would add the animation's own
            // movement on top.
            _animator.applyRootMotion = false;
            foreach (var parameter in _animator.parameters)
            {
                // Kept so that Float, Bool and the pose code only set parameters this body has,
                // with the right type.
                _params[parameter.name] = parameter.type;
            }

            if (!_saidParams)
            {
                _saidParams = true;
                // Once, so the log says straight away what an NPC's body can be made to do.
                AliveProps.Log?.Info("ALIVE: an NPC's body knows "
                    + _params.Count.ToString(CultureInfo.InvariantCulture) + " animator settings (walk: "
                    + (_params.ContainsKey("forward_speed") ? "yes" : "no") + ", sit: "
                    + (_params.ContainsKey("attach_chair") ? "yes" : "no") + ", bed: "
                    + (_params.ContainsKey("attach_bed") ? "yes" : "no") + ", crafting: "
                    + (_params.ContainsKey("crafting") ? "yes" : "no") + ").");
            }
        }
    }

    private void Start()
    {
        _last = transform.position;
    }

    private void Update()
    {
        if (_broken || _view == null || !_view.IsValid())
        {
            return;
        }

        var zdo = _view.GetZDO();
        if (zdo == null)
        {
            return;
        }

        try
        {
            // _readAt starts at uint.MaxValue, so the first Update always reads.
            if (zdo.DataRevision != _readAt)
            {
                Read(zdo);
            }

            if (_plan == null)
            {
                // no day to carry out - left where placed
                return;
            }

            // One long frame moves them at most 0.25 s worth, so a hitch cannot throw them past a
            // door or a corner.
            var dt = Mathf.Min(Time.deltaTime, 0.25f);

            if (_view.IsOwner())
            {
                if (!_owned)
                {
                    _owned = true;
                    _begun = false; // takes it up from this hour, whatever whoever had it before was doing
                    if (DebugLog.Game.On(DebugArea.Npcs))
                    {
                        DebugLog.Game.Write(DebugArea.Npcs,
                            "'" + _name + "': this game carries out their day now");
                    }
                }

                if (DayClock.Hour is { } hour)
                {
                    Own(zdo, dt, hour);
                }
            }
            else
            {
                if (_owned)
                {
                    if (DebugLog.Game.On(DebugArea.Npcs))
                    {
                        DebugLog.Game.Write(DebugArea.Npcs,
                            "'" + _name + "': another game carries out their day now");
                    }
                }

                _owned = false;
                Follow(zdo, dt);
            }

            // Doors this NPC opened are shut again, whoever carries the day now.
            if (_doors.Count > 0)
            {
                CloseDoors(all: false);
            }

            Animate(zdo, dt);
        }
        catch (Exception error)
        {
            // From here on Update does nothing for this NPC until the object is made again.
            _broken = true;
            AliveProps.Log?.Warning("ALIVE: '" + zdo.GetString("alive_name", "an NPC")
                + "' stopped going about their day: " + error.Message);
        }
    }

    private void OnDestroy()
    {
        Bodies.Remove(this);

        // Only the doors this NPC knows it left open.
        foreach (var (door, _, _) in _doors)
        {
            Shut(door);
        }

        _doors.Clear();
    }

    private void Read(ZDO zdo)
    {
        _readAt = zdo.DataRevision;
        _name = zdo.GetString("alive_name", "an NPC");
        // Clamped to 0-20 m; 0 means they never turn to players when standing.
        var face = Mathf.Clamp(zdo.GetFloat("alive_face", 0f), 0f, 20f);
        if (!Mathf.Approximately(face, _faceRange) && DebugLog.Game.On(DebugArea.Npcs))
        {
            DebugLog.Game.Write(DebugArea.Npcs, "'" + zdo.GetString("alive_name", "an NPC")
                + "': standing still, " + (face > 0
                    ? "turns to a player within " + face.ToString("0.#", CultureInfo.InvariantCulture) + " m"
                    : "does not turn to players"));
        }

        _faceRange = face;

        // The newest form of the day there is wins, down to the plain one.
        var text = zdo.GetString("alive_life4", string.Empty);
        if (text.Length == 0)
        {
            text = zdo.GetString("alive_life3", string.Empty);
        }

        if (text.Length == 0)
        {
            text = zdo.GetString("alive_life2", string.Empty);
        }

        if (text.Length == 0)
        {
            text = zdo.GetString("alive_life", string.Empty);
        }

        // An unchanged text keeps the running day; only a new text starts the day again.
        if (string.Equals(text, _planText, StringComparison.Ordinal))
        {
            return;
        }

        _planText = text;
        // Null here means the text could not be read, and such an NPC is left standing like one
        // with no day.
        _plan = LifePlan.Parse(text);
        if (DebugLog.Game.On(DebugArea.Npcs))
        {
            DebugLog.Game.Write(DebugArea.Npcs,
                "'" + zdo.GetString("alive_name", "an NPC") + "' (" + zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture) + "): "
                + "day " + (text.Length == 0 ? "none (stays where placed)" : _plan == null ? "UNREADABLE: " + text : text)
                + (zdo.GetString("alive_life2", string.Empty).Length > 0 ? " (timetable)" : string.Empty));
        }

        // The day changed: start it all again, next frame round.
        _begun = false;

        // Without a plan nothing here drives the animator any more, so a pose
        // still shown has to be let go of now, or the body keeps it for good.
        if (_plan == null)
        {
            Unpose(_shown);
            _shown = string.Empty;
            _pose = string.Empty;
            _attach = null;
        }
    }

    private void Own(ZDO zdo, float dt, double hour)
    {
        // A sentry fighting, or down: their day waits.
        if (_sentry != null && _sentry.Hidden)
        {
            // Even while waiting they shut doors already passed and keep sending, so the LivedKey
            // stamp keeps going out.
            CloseDoors(all: false);
            Send(zdo);
            return;
        }

        if (Held(dt))
        {
            CloseDoors(all: false);
            Send(zdo);
            return;
        }

        // Which hour of the timetable they are in.
        var index = _plan!.IndexAt(hour);
        var step = _plan.Timetable[index].Item2;
        // The step is compared by reference as well as by index, so a newly read plan with the
        // same hour layout still starts over.
        if (!_begun || index != _index || !ReferenceEquals(step, _step))
        {
            // Placing at once is only ever chosen for the first step after (re)starting, and only
            // when nobody carried the day lately; an hour changing while carried always walks.
            Begin(zdo, step, index, !_begun && LeftAloneSince(zdo));
        }

        var near = NearestPlayer(Close);
        switch (_doing)
        {
            case Doing.Going:
                // They stop and turn to a player close by, where the plan has them do so.
                if (near != null && _plan.StopForPlayers)
                {
                    TurnTo(near.transform.position, dt);
                }
                else
                {
                    Walk(dt);
                }

                break;
            case Doing.Waiting:
                if (Time.time >= _nextAt)
                {
                    Go(_goal);
                }

                break;
            case Doing.There:
                There(near, dt);
                break;
        }

        CloseDoors(all: false);
        Send(zdo);
    }

    /// <summary>True while something holds them - then they neither walk nor go about their day.</summary>
    private bool Held(float dt)
    {
        if (!NpcHolds.Holds(_view!, out var high))
        {
            return false;
        }

        if (_attach != null) // asleep or seated - kept where they are
        {
            // Kept pinned to the seat or bed each frame, so whatever holds them cannot slide them
            // off it.
            base.transform.SetPositionAndRotation(_attach.position, _attach.rotation);
            return true;
        }

        if (high is { } at)
        {
            TurnTo(at, dt);
        }

        return true;
    }

    private void Begin(ZDO zdo, LifeStep step, int index, bool first)
    {
        _begun = true;
        _index = index;
        _step = step;
        _repaths = 0;
        _hops = 0;
        _afterDoor = false;
        _lastDoor = null;
        _via.Clear();
        _viaAt = 0;

        // Leave comes before _piece is cleared and a goal worked out, since it steps them off the
        // front of a seat or bed they were on.
        Leave();
        _piece = null;
        _face = null;
        _poseThere = string.Empty;

        var home = new Vector3((float)_plan!.HomeX, (float)_plan.HomeY, (float)_plan.HomeZ);
        // With no home turn stored, the way they face now is kept.
        var turn = Quaternion.Euler(0f, zdo.GetFloat("alive_home_turn", base.transform.eulerAngles.y), 0f);

        Vector3 goal;
        if (step.Do == DayActivity.Gardens && step.Route.Count >= 2)
        {
            // A route is taken up at the point of it nearest to where they are.
            _routeAt = NearestPoint(step.Route);
            // Always sets off forwards from the nearest point, whichever way the route was walked
            // before.
            _routeWay = 1;
            goal = Point(step.Route[_routeAt], base.transform.position.y);
        }
        else if (!step.AtSpot)
        {
            goal = home;
            _middle = home;
            // A wanderer has no facing, so after each wander they keep facing the way they walked.
            _face = step.Do == DayActivity.Walks ? null : turn;
            if (step.Do == DayActivity.Sits)
            {
                _poseThere = "emote_sit"; // no seat: on the ground
            }
        }
        else
        {
            var spot = new Vector3((float)step.X, (float)step.Y, (float)step.Z);
            _middle = spot;
            goal = spot;
            if (step.Piece.Length > 0)
            {
                _piece = PieceAt(spot, step.Piece, step.Do);
            }

            // The guarded Works case has to stay before the plain Works case; the first one that
            // matches is taken, so a found station always wins over a stand spot.
            switch (step.Do)
            {
                case DayActivity.Sits:
                    if (_piece is Chair chair && chair.m_attachPoint != null)
                    {
                        // A free seat of the same piece where there is one - a bench has several.
                        var seat = FreeSeat(chair, null) ?? chair;
                        // _piece is set to the chosen seat at the start, so Headed keeps other
                        // NPCs off it while this one walks there.
                        _piece = seat;
                        // In front of the seat, where they sit down from.
                        goal = seat.m_attachPoint.position + seat.m_attachPoint.forward * 0.7f;
                    }
                    else
                    {
                        _poseThere = "emote_sit";
                    }

                    break;
                case DayActivity.Sleeps:
                    if (_piece is Bed bed && bed.m_spawnPoint != null)
                    {
                        goal = bed.m_spawnPoint.position;
                    }

                    break;
                case DayActivity.Works when _piece != null:
                {
                    // Stands where they can use it, turned square to it.
                    var center = _piece.transform.position;
                    var side = step.Stand is { } stand
                        ? new Vector3((float)stand.Item1, center.y, (float)stand.Item2) - center
                        : base.transform.position - center;
                    side.y = 0f;
                    // With a stand spot the reach is that spot's distance clamped to 0.8-3 m;
                    // without one it is 1.3 m on the side they come from, e.g. a spot 5 m away
                    // gives 3 m.
                    var reach = step.Stand.HasValue
                        ? Mathf.Clamp(side.magnitude, 0.8f, 3f)
                        : 1.3f;
                    // When the side is shorter than 0.1 m (0.01 squared) no direction can be had
                    // from it, so the piece's own forward is used.
                    goal = center + (side.sqrMagnitude > 0.01f ? side.normalized : _piece.transform.forward) * reach;
                    if (step.Stand.HasValue)
                    {
                        goal.y = Ground(goal, center.y);
                    }

                    _face = Quaternion.LookRotation(Flat(center - goal));
                    break;
                }
                case DayActivity.Works:
                case DayActivity.Stands:
                    // Where they were set to stand, facing the spot.
                    if (step.Stand is { } standAt)
                    {
                        goal = Point(standAt, spot.y);
                        if (Flat(spot - goal).sqrMagnitude > 0.01f)
                        {
                            _face = Quaternion.LookRotation(Flat(spot - goal));
                        }
                    }

                    break;
                case DayActivity.Gathers:
                    // Each in their own place on a ring round the spot, facing in.
                    var around = (float)(Math.PI * 2) * step.Ring / Math.Max(1, step.RingOf);
                    // A ring of one is the spot itself with no facing set; for two or three the
                    // 1.2 m floor applies (0.45 x 2 = 0.9 is raised to 1.2).
                    var far = step.RingOf <= 1 ? 0f : Mathf.Max(1.2f, 0.45f * step.RingOf);
                    goal = spot + new Vector3(Mathf.Sin(around) * far, 0f, Mathf.Cos(around) * far);
                    if (far > 0f)
                    {
                        _face = Quaternion.LookRotation(Flat(spot - goal));
                    }

                    break;
            }
        }

        _goal = goal;

        var distance = Flat(goal - base.transform.position).magnitude;
        // Over 25 m on a first step they appear there; nearer than that they walk even when nobody
        // carried them.
        var instantly = first && distance > AppearAt;

        if (DebugLog.Game.On(DebugArea.Npcs))
        {
            DebugLog.Game.Write(DebugArea.Npcs, "'" + _name + "': from "
                + Clock(_plan.Timetable[index].Item1) + ", " + Words(step)
                + "; " + (instantly ? "appears there at once (nobody carried out their day; " + Metres(distance) + " away)"
                    : distance < 0.4f ? "is there" : "goes there, " + Metres(distance)));
        }

        if (instantly)
        {
            Place(goal);
            Arrive();
            return;
        }

        if (step.Way.Count >= 2 && distance >= 0.4f)
        {
            var now = base.transform.position;
            foreach (var point in LifeWays.Along(step.Way, ((double)now.x, (double)now.z), ((double)goal.x, (double)goal.z)))
            {
                _via.Add(Point(point, now.y));
            }

            // Points within 1 m of where they stand or of the goal are dropped, so they never walk
            // a hop of under a metre.
            if (_via.Count > 0 && Flat(_via[0] - now).magnitude < 1f)
            {
                _via.RemoveAt(0);
            }

            if (_via.Count > 0 && Flat(_via[^1] - goal).magnitude < 1f)
            {
                _via.RemoveAt(_via.Count - 1);
            }

            if (_via.Count > 0)
            {
                // Go overwrites _goal with each point of the way, so the real goal is kept here
                // and is walked to after the last point.
                _end = goal;
                if (DebugLog.Game.On(DebugArea.Npcs))
                {
                    DebugLog.Game.Write(DebugArea.Npcs, "'" + _name + "': by their way there, "
                        + _via.Count.ToString(CultureInfo.InvariantCulture) + " point(s) of it");
                }

                Go(_via[0]);
                return;
            }
        }

        Go(goal);
    }

    private void Go(Vector3 goal)
    {
        _goal = goal;
        _path.Clear();

        var from = base.transform.position;
        // Under 0.4 m counts as there, without a path search.
        if (Flat(goal - from).magnitude < 0.4f)
        {
            Arrive();
            return;
        }

        var found = false;
        try
        {
            // Any exception from the game's path search is taken as no path found, not let through
            // to Update, where it would stop this NPC for good.
            found = Pathfinding.instance != null
                && Pathfinding.instance.GetPath(from, goal, _path, Pathfinding.AgentType.Humanoid, false, true, false)
                && _path.Count > 0;
        }
        catch (Exception)
        {
            found = false;
        }

        if (!found)
        {
            // More chances, in case this was somewhere the world had not finished
            // making yet, before anything else is done about it.
            _tries++;
            // Three failures wait 1.5 s each; the fourth either places them (over FarToWalk) or
            // walks straight, and the count goes back to 0 for the next goal.
            if (_tries < 4)
            {
                _doing = Doing.Waiting;
                _nextAt = Time.time + 1.5f;
                return;
            }

            _tries = 0;
            if (Flat(goal - from).magnitude > FarToWalk)
            {
                // Too far to walk, and the game cannot route to it: they appear there.
                if (DebugLog.Game.On(DebugArea.Npcs))
                {
                    DebugLog.Game.Write(DebugArea.Npcs,
                        "'" + _name + "': the game finds no way there, " + Metres(Flat(goal - from).magnitude) + "; appears there");
                }

                Place(goal);
                Arrive();
                return;
            }

            // No route round anything - they walk straight at it.
            if (DebugLog.Game.On(DebugArea.Npcs))
            {
                DebugLog.Game.Write(DebugArea.Npcs,
                    "'" + _name + "': the game finds no way there; walks straight, " + Metres(Flat(goal - from).magnitude));
            }

            _path.Clear();
            _path.Add(goal);
        }

        _tries = 0;
        _at = 0;
        _doing = Doing.Going;
    }

    private void Walk(float dt)
    {
        if (_at >= _path.Count)
        {
            EndOfPath();
            return;
        }

        var from = base.transform.position;
        var to = _path[_at];
        var direction = Flat(to - from);
        var left = direction.magnitude;

        // A path point within 0.25 m is taken as reached.
        if (left < 0.25f)
        {
            _at++;
            if (_at >= _path.Count)
            {
                EndOfPath();
            }

            return;
        }

        OpenDoors(from, direction);

        var step = Mathf.Min(left, WalkSpeed * dt);
        var at = from + direction / left * step;
        // Set onto the ground found under them, from a height blended between the two points, so
        // they follow slopes and steps.
        at.y = Ground(at, Mathf.Lerp(from.y, to.y, step / left));
        base.transform.position = at;
        base.transform.rotation = Quaternion.RotateTowards(
            base.transform.rotation, Quaternion.LookRotation(direction), 360f * dt);
    }

    private void EndOfPath()
    {
        var step = _step;
        var pos = base.transform.position;
        var left = Flat(_goal - pos).magnitude;

        // Through a door and still short of the goal: the way is looked for again from here.
        if (_afterDoor && left > ShortOfGoal)
        {
            _afterDoor = false;
            Go(_goal);
            return;
        }

        _afterDoor = false;

        // Close enough - or wandering, or walking a route, where any end of the way will do.
        if (step == null || step.Do == DayActivity.Walks || step.Do == DayActivity.Gardens
            || left <= ShortOfGoal)
        {
            Arrive();
            return;
        }

        // The route ran out before the place did - often a door shut across it.
        // Through the door in reach, a few times at most.
        if (_hops < MostDoors && ThroughADoor(pos, left))
        {
            return;
        }

        // Nothing in reach: one more look at the way, a second later.
        if (_repaths < LookAgain)
        {
            _repaths++;
            // Clearing the throttle time lets OpenDoors run now, even if it ran less than 0.25 s
            // ago.
            _doorsAt = 0f;
            OpenDoors(pos, Flat(_goal - pos));
            if (DebugLog.Game.On(DebugArea.Npcs))
            {
                DebugLog.Game.Write(DebugArea.Npcs, "'" + _name + "': the way ends " + Metres(left)
                    + " short, and no door near to go through; looks again");
            }

            _path.Clear();
            _doing = Doing.Waiting;
            _nextAt = Time.time + 1f;
            return;
        }

        // Walked in a straight line - better than never arriving.
        if (DebugLog.Game.On(DebugArea.Npcs))
        {
            DebugLog.Game.Write(DebugArea.Npcs, "'" + _name + "': still no way the last " + Metres(left)
                + "; walks it straight");
        }

        _path.Clear();
        _path.Add(_goal);
        _at = 0;
        _doing = Doing.Going;
    }

    /// <summary>
    /// Through the door that best leads on towards the goal, when the way ended short of it -
    /// opened where it is shut, and walked through from one side of it to the other.
    /// </summary>
    private bool ThroughADoor(Vector3 pos, float left)
    {
        Door? best = null;
        ZNetView? bestView = null;
        var bestCost = float.MaxValue;
        foreach (var hit in Physics.OverlapSphere(
                     pos + Vector3.up, DoorSearch, LayerMask.GetMask(PieceLayers), QueryTriggerInteraction.Collide))
        {
            var door = hit.GetComponentInParent<Door>();
            if (door == null)
            {
                continue;
            }

            var view = door.GetComponent<ZNetView>();
            // The door just gone through is skipped so they are not sent straight back through it.
            if (view == null || !view.IsValid() || view.GetZDO() == null || view == _lastDoor)
            {
                continue;
            }

            var center = door.transform.position;
            var across = Flat(door.transform.forward).normalized;
            var side = Vector3.Dot(across, Flat(pos - center)) >= 0f ? 1f : -1f;
            // Nearness to the door counts in full, and nearness of the far side to the goal a
            // quarter. E.g. a door 2 m away whose far side is 8 m from the goal costs 2 + 2 = 4.
            var cost = Flat(center - pos).magnitude
                + 0.25f * Flat(_goal - (center - across * side * 1.5f)).magnitude;
            if (cost < bestCost)
            {
                best = door;
                bestView = view;
                bestCost = cost;
            }
        }

        if (best == null || bestView == null)
        {
            return false;
        }

        var at = best.transform.position;
        var forward = Flat(best.transform.forward).normalized;
        var sideOfSwing = Vector3.Dot(forward, Flat(pos - at)) >= 0f ? 1f : -1f;
        // They are walked from 1 m on their own side to 1.5 m on the other side, each point set
        // down on the ground.
        var outside = at + forward * sideOfSwing * 1f;
        var beyond = at - forward * sideOfSwing * 1.5f;
        outside.y = Ground(outside, at.y);
        beyond.y = Ground(beyond, at.y);

        // A state of 0 is shut; any other value is taken as open.
        if (bestView.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
        {
            // Shut: swung away from the side they are on, as the game's own would.
            var sideOfFrame = Vector3.Dot(best.transform.forward, (pos - at).normalized) < 0f;
            bestView.InvokeRPC("UseDoor", sideOfFrame);
            if (DebugLog.Game.On(DebugArea.Npcs))
            {
                DebugLog.Game.Write(DebugArea.Npcs, "'" + _name + "': opens the door at " + Where(at));
            }
        }

        // Remembered, so that it is shut again once they are clear of it.
        if (!_doors.Exists(d => d.Item1 == bestView))
        {
            _doors.Add((bestView, Time.time, 0));
        }

        _hops++;
        _lastDoor = bestView;
        _afterDoor = true;
        if (DebugLog.Game.On(DebugArea.Npcs))
        {
            DebugLog.Game.Write(DebugArea.Npcs, "'" + _name + "': the way ends " + Metres(left)
                + " short; goes through the door at " + Where(at));
        }

        _path.Clear();
        _path.Add(outside);
        _path.Add(beyond);
        _at = 0;
        _doing = Doing.Going;
        return true;
    }

    private void Arrive()
    {
        // Where there are stretches of way yet to walk, the next is walked to first.
        if (_viaAt < _via.Count)
        {
            _viaAt++;
            _repaths = 0;
            _hops = 0;
            _afterDoor = false;
            Go(_viaAt < _via.Count ? _via[_viaAt] : _end);
            return;
        }

        _doing = Doing.There;
        _path.Clear();

        var step = _step;
        if (step == null)
        {
            return;
        }

        switch (step.Do)
        {
            case DayActivity.Sits:
                if (_piece is Chair chair && chair.m_attachPoint != null)
                {
                    // Checked again on arrival, since a player or an NPC may have sat down on the
                    // way.
                    var seat = Taken(chair.m_attachPoint.position) ? FreeSeat(chair, chair) : chair;
                    if (seat == null)
                    {
                        StandBy(chair);
                    }
                    else
                    {
                        Sit(seat);
                    }

                    return;
                }

                break;

            case DayActivity.Sleeps:
                if (_piece is Bed bed && bed.m_spawnPoint != null)
                {
                    if (Taken(bed.m_spawnPoint.position))
                    {
                        // _pose stays empty, so they stand beside the bed.
                        return; // someone already has this bed - they stand by it
                    }

                    Attach(bed.m_spawnPoint, "attach_bed");
                    return;
                }

                break;

            case DayActivity.Works:
                if (_piece != null)
                {
                    var crafting = UseAnimation(_piece);
                    _pose = crafting > 0 ? Crafting + crafting.ToString(CultureInfo.InvariantCulture) : string.Empty;
                    return;
                }

                break;

            case DayActivity.Walks:
                // A while before the next wander.
                _nextAt = Time.time + 4f + (float)Dice.NextDouble() * 8f;
                return;

            case DayActivity.Gardens:
                // On to the next point of the route, shortly.
                _nextAt = Time.time + 0.3f;
                return;
        }

        _pose = _poseThere;
    }

    private void There(Player? near, float dt)
    {
        var step = _step;
        if (step == null)
        {
            return;
        }

        if (_attach != null)
        {
            base.transform.SetPositionAndRotation(_attach.position, _attach.rotation);
            if (step.Do == DayActivity.Sits && Time.time >= _seatAt)
            {
                _seatAt = Time.time + 2f; // whether someone else sits on the same seat, every couple of seconds
                // The seat can be given up here, which clears _attach, so the bed and pose
                // handling below must not run.
                SeatAgain();
                if (_attach == null)
                {
                    return;
                }
            }

            // Only in a bed of their own (_poseThere is empty); a ground sit has emote_sit set in
            // _poseThere and keeps it.
            if (_poseThere.Length == 0 && step.Do == DayActivity.Sleeps)
            {
                // In bed, they sit up while a player is near.
                _pose = near != null ? "emote_sit" : "attach_bed";
            }

            return;
        }

        // Standing, they turn to a player within their range - otherwise the way the day has them face.
        var turn = _pose.Length == 0 && _faceRange > 0f ? NearestPlayer(_faceRange) : null;
        if (turn != null)
        {
            TurnTo(turn.transform.position, dt);
        }
        else if (_face.HasValue)
        {
            base.transform.rotation = Quaternion.RotateTowards(base.transform.rotation, _face.Value, 180f * dt);
        }

        // A player close by holds them where they are.
        if (near != null && _pose.Length == 0 && (_plan == null || _plan.StopForPlayers))
        {
            return;
        }

        if (Time.time < _nextAt)
        {
            return;
        }

        if (step.Do == DayActivity.Walks)
        {
            var angle = (float)Dice.NextDouble() * 2f * (float)Math.PI;
            // A distance between 1 m and Wander from the middle, e.g. Wander 5 gives 1-5 m; a
            // Wander of 1 or less always gives 1 m.
            var reach = 1f + (float)Dice.NextDouble() * Mathf.Max(0f, (float)step.Wander - 1f);
            var to = _middle + new Vector3(Mathf.Cos(angle) * reach, 0f, Mathf.Sin(angle) * reach);
            to.y = Ground(to, _middle.y);
            Go(to);
            return;
        }

        if (step.Do == DayActivity.Gardens && step.Route.Count >= 2)
        {
            // Route order: one way and back goes 0,1,2,3,2,1,0,1...; round goes 0,1,2,3,0,1... A
            // two-point route always goes back and forth, even when marked round.
            var next = _routeAt + _routeWay;
            if (next >= step.Route.Count)
            {
                if (step.Round && step.Route.Count > 2)
                {
                    next = 0; // round - back to the first point
                }
                else
                {
                    _routeWay = -1; // one way and back
                    next = step.Route.Count - 2;
                }
            }
            else if (next < 0)
            {
                _routeWay = 1;
                next = 1;
            }

            _routeAt = next;
            Go(Point(step.Route[next], base.transform.position.y));
        }
    }

    private void Attach(Transform at, string pose)
    {
        _attach = at;
        _pose = pose;
        base.transform.SetPositionAndRotation(at.position, at.rotation);
    }

    private void Leave()
    {
        if (_attach != null)
        {
            // Off the front of what they were on: a bed, a seat.
            var spot = base.transform.position + base.transform.forward * 0.6f;
            spot.y = Ground(spot, base.transform.position.y);
            base.transform.position = spot;
        }

        _attach = null;
        _pose = string.Empty;
        _doing = Doing.Idle;
    }

    private void Place(Vector3 at)
    {
        at.y = Ground(at, at.y);
        base.transform.position = at;
        if (_face.HasValue)
        {
            base.transform.rotation = _face.Value;
        }
    }

    private void TurnTo(Vector3 at, float dt)
    {
        var direction = Flat(at - base.transform.position);
        if (direction.sqrMagnitude > 0.01f)
        {
            base.transform.rotation = Quaternion.RotateTowards(
                base.transform.rotation, Quaternion.LookRotation(direction), 220f * dt);
        }
    }

    private void Send(ZDO zdo)
    {
        // The pose goes out on every call, before the SendEvery throttle, so other games never see
        // a sit or bed pose arrive late.
        if (!string.Equals(zdo.GetString(PoseKey, string.Empty), _pose, StringComparison.Ordinal))
        {
            zdo.Set(PoseKey, _pose);
        }

        if (Time.time - _sentAt < SendEvery)
        {
            return;
        }

        var pos = base.transform.position;
        var turn = base.transform.rotation;
        var now = ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
        // Under 5 cm moved (0.0025 squared) and under 2 degrees turned counts as standing still,
        // so no position is sent.
        if ((pos - _sentPos).sqrMagnitude < 0.0025f && Quaternion.Angle(turn, _sentTurn) < 2f)
        {
            // Standing still: only now and then that their day is still carried.
            if (now > 0 && now - _livedAt >= StillLived)
            {
                _livedAt = now;
                zdo.Set(LivedKey, now);
            }

            return;
        }

        _sentAt = Time.time;
        _sentPos = pos;
        _sentTurn = turn;
        zdo.SetPosition(pos);
        zdo.SetRotation(turn);

        if (now > 0)
        {
            _livedAt = now;
            zdo.Set(LivedKey, now);
        }
    }

    /// <summary>
    /// True where no game has carried this NPC's day for a while - then they are placed, not walked.
    /// </summary>
    private static bool LeftAloneSince(ZDO zdo)
    {
        if (ZNet.instance == null)
        {
            return true;
        }

        var lived = zdo.GetLong(LivedKey, 0);
        // The owner stamps LivedKey at least every StillLived (5 s) while it carries the day, so a
        // gap of more than LeftAlone (20 s) means nobody carried it.
        return lived <= 0 || (long)ZNet.instance.GetTimeSeconds() - lived > LeftAlone;
    }

    /// <summary>
    /// Opens any shut door on the way ahead, and remembers it - and an open one close by - so
    /// that it is shut again once they are clear of it.
    /// </summary>
    private void OpenDoors(Vector3 pos, Vector3 way)
    {
        // At most four checks a second.
        if (Time.time - _doorsAt < 0.25f) // a few times a second is enough
        {
            return;
        }

        _doorsAt = Time.time;
        var ahead = pos + way.normalized * 1f + Vector3.up * 1f;
        // The check is centred 1 m ahead and 1 m up, with a 1.6 m radius, so only doors right on
        // the way are touched.
        foreach (var hit in Physics.OverlapSphere(ahead, DoorReach, LayerMask.GetMask(PieceLayers),
                     QueryTriggerInteraction.Collide))
        {
            var door = hit.GetComponentInParent<Door>();
            if (door == null)
            {
                continue;
            }

            var view = door.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                continue;
            }

            if (view.GetZDO().GetInt(ZDOVars.s_state, 0) != 0)
            {
                // open already: remembered where they pass right through it
                if (Flat(door.transform.position - pos).magnitude < 1.5f
                    && !_doors.Exists(d => d.Item1 == view))
                {
                    _doors.Add((view, Time.time, 0));
                }

                continue;
            }

            // Swung away from the side they are on - as the game's own would do.
            var sideOfFrame = Vector3.Dot(door.transform.forward, (pos - door.transform.position).normalized) < 0f;
            // The argument says which side of the frame they are on, so the door swings away from
            // them.
            view.InvokeRPC("UseDoor", sideOfFrame);
            if (!_doors.Exists(d => d.Item1 == view))
            {
                _doors.Add((view, Time.time, 0));
            }

            if (DebugLog.Game.On(DebugArea.Npcs))
            {
                DebugLog.Game.Write(DebugArea.Npcs, "'" + _name + "': opens the door at " + Where(door.transform.position));
            }
        }
    }

    /// <summary>
    /// Shuts the doors this NPC has opened once they are clear of them and no player stands in them,
    /// giving up on one that will not shut after a few tries.
    /// </summary>
    /// <param name="all">Every one still open, at once.</param>
    private void CloseDoors(bool all)
    {
        // Walked from the end, so RemoveAt does not skip the entry after the one taken out.
        for (var i = _doors.Count - 1; i >= 0; i--)
        {
            var (view, at, tried) = _doors[i];
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                _doors.RemoveAt(i); // gone
                continue;
            }

            if (all)
            {
                Shut(view);
                _doors.RemoveAt(i);
                continue;
            }

            // Give it time to swing.
            if (Time.time - at < 1.5f)
            {
                continue;
            }

            // Still next to it, or a player is in it - it stays as it is for now.
            if (Flat(view.transform.position - base.transform.position).magnitude < 2.2f
                || PlayerNear(view.transform.position, 1.5f) != null)
            {
                continue;
            }

            if (view.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
            {
                if (tried > 0 && DebugLog.Game.On(DebugArea.Npcs))
                {
                    DebugLog.Game.Write(DebugArea.Npcs,
                        "'" + _name + "': shut the door at " + Where(view.transform.position));
                }

                _doors.RemoveAt(i);
            }
            else if (tried >= ShutTries)
            {
                if (DebugLog.Game.On(DebugArea.Npcs))
                {
                    DebugLog.Game.Write(DebugArea.Npcs, "'" + _name + "': the door at "
                        + Where(view.transform.position) + " would not shut (tried "
                        + tried.ToString(CultureInfo.InvariantCulture) + " times)");
                }

                _doors.RemoveAt(i);
            }
            else
            {
                Shut(view);
                _doors[i] = (view, Time.time, tried + 1);
            }
        }
    }

    private static string Where(Vector3 at)
    {
        return at.x.ToString("0", CultureInfo.InvariantCulture) + ", " + at.z.ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shuts <paramref name="door"/> - nothing where it is already shut.
    /// </summary>
    private static void Shut(ZNetView? door)
    {
        if (door == null || !door.IsValid() || door.GetZDO() == null)
        {
            return;
        }

        if (door.GetZDO().GetInt(ZDOVars.s_state, 0) != 0)
        {
            // Only an open door is used, since the same call would open a shut one.
            door.InvokeRPC("UseDoor", true);
        }
    }

    /// <summary>Carried elsewhere - eased towards where the owner says they are.</summary>
    private void Follow(ZDO zdo, float dt)
    {
        var at = zdo.GetPosition();
        var pos = base.transform.position;
        // The square of the distance is set against AppearAt, so anything more than 5 m (25 square
        // metres) off jumps, and nearer than that is eased.
        if ((at - pos).sqrMagnitude > AppearAt)
        {
            base.transform.position = at; // too far off to ease: there at once
        }
        else
        {
            // Exponential easing at rate 10 that does not depend on frame rate: at 60 fps about
            // 15% of the gap closes per frame, and about 63% in a tenth of a second.
            base.transform.position = Vector3.Lerp(pos, at, 1f - Mathf.Exp(-10f * dt));
        }

        base.transform.rotation = Quaternion.Slerp(
            base.transform.rotation, zdo.GetRotation(), 1f - Mathf.Exp(-10f * dt));
        _pose = zdo.GetString(PoseKey, string.Empty);
    }

    /// <summary>
    /// Tells the animator how fast they walk and which pose they are in.
    /// </summary>
    private void Animate(ZDO zdo, float dt)
    {
        var pos = base.transform.position;
        var moved = new Vector2(pos.x - _last.x, pos.z - _last.z).magnitude;
        var instant = moved / Mathf.Max(dt, 0.0001f);
        _last = pos;
        // Speed is smoothed at rate 8, so one large frame step or a snap does not flash a run.
        _speed = Mathf.Lerp(_speed, instant, 1f - Mathf.Exp(-8f * dt));

        // The owner walks only while Going; a follower, which has no _doing of its own, walks
        // whenever no pose is shown.
        var walking = _speed > 0.2f && _attach == null
            && (_owned ? _doing == Doing.Going : _pose.Length == 0);
        // The game's own walk, never faster.
        var walkSpeed = walking ? Mathf.Min(_speed, WalkSpeed) : 0f;
        Float("forward_speed", walkSpeed);
        Bool("onGround", true);
        Bool("inWater", false);

        // The pose - this game's own where it carries them, the owner's otherwise.
        var now = _owned ? _pose : zdo.GetString(PoseKey, string.Empty);
        if (string.Equals(now, _shown, StringComparison.Ordinal))
        {
            return;
        }

        // The old pose is let go before the new one, since two attach or emote bools set at once
        // would fight.
        Unpose(_shown);
        Pose(now);
        _shown = now;
    }

    private void Pose(string pose)
    {
        if (pose.Length == 0 || _animator == null)
        {
            return;
        }

        if (pose.StartsWith(Crafting, StringComparison.Ordinal))
        {
            // NumberStyles.None takes no sign, so a negative crafting number is never applied.
            if (int.TryParse(pose.AsSpan(Crafting.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var anim)
                && _params.TryGetValue("crafting", out var type) && type == AnimatorControllerParameterType.Int)
            {
                _animator.SetInteger("crafting", anim);
            }

            return;
        }

        // A stop left over from the last pose would end this one straight away.
        if (_params.TryGetValue("emote_stop", out var stop) && stop == AnimatorControllerParameterType.Trigger)
        {
            _animator.ResetTrigger("emote_stop");
        }

        Bool(pose, true);
    }

    private void Unpose(string pose)
    {
        if (pose.Length == 0 || _animator == null)
        {
            return;
        }

        if (pose.StartsWith(Crafting, StringComparison.Ordinal))
        {
            if (_params.TryGetValue("crafting", out var type) && type == AnimatorControllerParameterType.Int)
            {
                _animator.SetInteger("crafting", 0);
            }

            return;
        }

        Bool(pose, false);
        if (pose.StartsWith("emote_", StringComparison.Ordinal)
            && _params.TryGetValue("emote_stop", out var stop) && stop == AnimatorControllerParameterType.Trigger)
        {
            // Setting emote_stop as well as clearing the bool ends an emote still playing; Pose
            // resets it again before the next one.
            _animator.SetTrigger("emote_stop");
        }
    }

    private void Float(string name, float value)
    {
        if (_animator != null && _params.TryGetValue(name, out var type) && type == AnimatorControllerParameterType.Float)
        {
            _animator.SetFloat(name, value);
        }
    }

    /// <summary>
    /// Sets a bool of the animator - only where the body has a bool of that name.
    /// </summary>
    private void Bool(string name, bool value)
    {
        if (_animator != null && _params.TryGetValue(name, out var type) && type == AnimatorControllerParameterType.Bool)
        {
            _animator.SetBool(name, value);
        }
    }

    private static string Clock(double hour)
    {
        // Rounded to the minute and wrapped at 1440: 7.5 gives 07:30, and 23.999 rounds to 1440,
        // which shows as 00:00.
        var total = (int)Math.Floor(hour * 60 + 0.5) % 1440;
        return (total / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (total % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    private static string Metres(float metres)
    {
        return metres.ToString("0", CultureInfo.InvariantCulture) + " m";
    }

    private string Words(LifeStep step)
    {
        var verb = step.Do switch
        {
            DayActivity.Sits => "sits",
            DayActivity.Sleeps => "sleeps",
            DayActivity.Works => "works",
            DayActivity.Walks => "wanders",
            DayActivity.Gardens => "walks a route",
            DayActivity.Gathers => "gathers",
            _ => "stands",
        };

        if (step.Do == DayActivity.Gardens)
        {
            return verb;
        }

        if (!step.AtSpot)
        {
            return verb + " where placed";
        }

        return verb
            + (step.Piece.Length > 0 ? " at " + step.Piece + (_piece == null ? " (NOT FOUND there)" : string.Empty) : string.Empty)
            + " by " + step.X.ToString("0.0", CultureInfo.InvariantCulture) + ", " + step.Z.ToString("0.0", CultureInfo.InvariantCulture);
    }

    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    private static Vector3 Point((double X, double Z) p, float y)
    {
        var at = new Vector3((float)p.X, y, (float)p.Z);
        at.y = Ground(at, y);
        return at;
    }

    /// <summary>The route's nearest point to where this NPC is.</summary>
    private int NearestPoint(IReadOnlyList<(double X, double Z)> route)
    {
        var best = 0;
        var bestDistance = float.MaxValue;
        var at = base.transform.position;
        for (var i = 0; i < route.Count; i++)
        {
            var dx = (float)route[i].X - at.x;
            var dz = (float)route[i].Z - at.z;
            var distance = dx * dx + dz * dz;
            if (distance < bestDistance)
            {
                best = i;
                bestDistance = distance;
            }
        }

        return best;
    }

    /// <summary>
    /// The height of the ground under <paramref name="at"/> - <paramref name="near"/>, where none is found.
    /// </summary>
    private static float Ground(Vector3 at, float near)
    {
        var top = new Vector3(at.x, near + 1.6f, at.z);
        return Physics.Raycast(top, Vector3.down, out var hit, 5f, LayerMask.GetMask(GroundLayers),
            QueryTriggerInteraction.Ignore)
            ? hit.point.y
            : near;
    }

    /// <summary>The nearest player to <paramref name="from"/> within <paramref name="within"/>, or null.</summary>
    private static Player? PlayerNear(Vector3 from, float within)
    {
        Player? nearest = null;
        // The bound shrinks to each closer player, so the nearest is returned; a player exactly at
        // the limit counts.
        var bound = within * within;
        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null)
            {
                continue;
            }

            var distance = (from - player.transform.position).sqrMagnitude;
            if (distance <= bound)
            {
                nearest = player;
                bound = distance;
            }
        }

        return nearest;
    }

    private Player? NearestPlayer(float within) => PlayerNear(base.transform.position, within);

    /// <summary>True where a player or another NPC's body is already at this spot.</summary>
    private bool Taken(Vector3 at)
    {
        foreach (var player in Player.GetAllPlayers())
        {
            // Within 0.5 m (0.25 squared) of the spot counts as taken.
            if (player != null && (player.transform.position - at).sqrMagnitude < 0.25f)
            {
                return true;
            }
        }

        foreach (var body in Bodies)
        {
            if (body != null && body != this && (body.transform.position - at).sqrMagnitude < 0.25f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Every seat of the same piece as this one - it may be a bench.</summary>
    private static List<Chair> Seats(Chair any)
    {
        var root = any.GetComponentInParent<ZNetView>();
        var found = new List<Chair>();
        // Searched from the piece's network root, inactive children included, so every seat of a
        // bench is found from any one of them.
        foreach (var seat in (root != null ? root.gameObject : any.gameObject).GetComponentsInChildren<Chair>(true))
        {
            if (seat != null && seat.m_attachPoint != null)
            {
                found.Add(seat);
            }
        }

        return found;
    }

    /// <summary>A seat of the same piece, other than <paramref name="not"/>, that nobody is on or heading for.</summary>
    private Chair? FreeSeat(Chair any, Chair? not)
    {
        foreach (var seat in Seats(any))
        {
            if (seat != not && !Taken(seat.m_attachPoint.position) && !Headed(seat))
            {
                return seat;
            }
        }

        return null;
    }

    /// <summary>Whether another NPC this game carries is making for this seat.</summary>
    private bool Headed(Chair seat)
    {
        foreach (var body in Bodies)
        {
            // Only NPCs this game carries are known to be heading for a seat, because _piece is
            // only set where the day is carried.
            if (body != null && body != this && body._owned && ReferenceEquals(body._piece, seat))
            {
                return true;
            }
        }

        return false;
    }

    private void Sit(Chair seat)
    {
        _piece = seat;
        Attach(seat.m_attachPoint, string.IsNullOrEmpty(seat.m_attachAnimation) ? "attach_chair" : seat.m_attachAnimation);

        if (DebugLog.Game.On(DebugArea.Npcs))
        {
            var seats = Seats(seat);
            DebugLog.Game.Write(DebugArea.Npcs, "'" + _name + "': sits on seat "
                + (seats.IndexOf(seat) + 1).ToString(CultureInfo.InvariantCulture) + " of " + seats.Count.ToString(CultureInfo.InvariantCulture)
                + " at " + Utils.GetPrefabName(seat.gameObject));
        }
    }

    /// <summary>
    /// Where every seat of the piece is taken - they stand in front of it, facing the way it faces.
    /// </summary>
    private void StandBy(Chair chair)
    {
        var spot = chair.m_attachPoint.position + chair.m_attachPoint.forward * 0.7f;
        // Only when already seated are they moved; one arriving stands where they walked to.
        if (_attach != null)
        {
            _attach = null;
            Place(spot);
        }

        _pose = string.Empty;
        var look = Flat(chair.m_attachPoint.forward);
        if (look.sqrMagnitude > 0.0001f)
        {
            _face = Quaternion.LookRotation(look);
        }

        if (DebugLog.Game.On(DebugArea.Npcs))
        {
            DebugLog.Game.Write(DebugArea.Npcs, "'" + _name + "': every seat at "
                + Utils.GetPrefabName(chair.gameObject) + " is taken; stands by it");
        }
    }

    /// <summary>
    /// Where another NPC sits on the same seat, the one whose id comes first keeps it;
    /// this one moves to another free seat, or stands by.
    /// </summary>
    private void SeatAgain()
    {
        if (_piece is not Chair at || _attach == null || _view == null || !_view.IsValid())
        {
            return;
        }

        var mine = _view.GetZDO().m_uid;
        foreach (var body in Bodies)
        {
            // Another body within 0.5 m (0.25 squared) of this seat's attach point counts as
            // sitting on the same seat.
            if (body == null || body == this || (body.transform.position - _attach.position).sqrMagnitude >= 0.25f)
            {
                continue;
            }

            // A body with no valid view is never taken to come first.
            var theirs = body._view != null && body._view.IsValid() ? body._view.GetZDO().m_uid : ZDOID.None;
            // Exactly one of two sitters gives way: the lower UserID keeps the seat, then the
            // lower ID, as Before orders them.
            if (!theirs.IsNone() && Before(theirs, mine))
            {
                if (FreeSeat(at, at) is { } other)
                {
                    Sit(other);
                }
                else
                {
                    StandBy(at);
                }

                return;
            }
        }
    }

    private static bool Before(ZDOID a, ZDOID b)
    {
        return a.UserID < b.UserID || (a.UserID == b.UserID && a.ID < b.ID);
    }

    /// <summary>The piece of that prefab at the spot that the activity uses - a seat, a bed, a station.</summary>
    private static Component? PieceAt(Vector3 at, string prefab, DayActivity what)
    {
        // The first collider within 1.5 m whose root prefab name matches exactly decides it; a
        // match without the component for the activity is passed over.
        foreach (var hit in Physics.OverlapSphere(at, 1.5f, LayerMask.GetMask(PieceLayers), QueryTriggerInteraction.Collide))
        {
            var view = hit.GetComponentInParent<ZNetView>();
            if (view == null || !string.Equals(Utils.GetPrefabName(view.gameObject), prefab, StringComparison.Ordinal))
            {
                continue;
            }

            Component? found;
            switch (what)
            {
                case DayActivity.Sits:
                    found = view.gameObject.GetComponentInChildren<Chair>(true);
                    break;
                case DayActivity.Sleeps:
                    found = view.gameObject.GetComponentInChildren<Bed>(true);
                    break;
                default:
                    // Crafting station first, then cooking station, smelter, fermenter: on a piece
                    // with more than one, the earlier one is used.
                    found = (Component?)view.gameObject.GetComponentInChildren<CraftingStation>(true)
                        ?? view.gameObject.GetComponentInChildren<CookingStation>(true)
                        ?? (Component?)view.gameObject.GetComponentInChildren<Smelter>(true)
                        ?? view.gameObject.GetComponentInChildren<Fermenter>(true);
                    break;
            }

            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>The game's own pose number for whatever this piece is used as - 0 where it has none.</summary>
    private static int UseAnimation(Component piece) => piece is CraftingStation station ? station.m_useAnimation : 0;

    /// <summary>The game object this game has for an NPC by their uid, in <paramref name="uid"/>.</summary>
    private static GameObject? Find(string uid)
    {
        if (string.IsNullOrEmpty(uid))
        {
            return null;
        }

        var colon = uid.IndexOf(':');
        // A uid is "user:id"; a colon first or last, or none at all, gives null.
        if (colon <= 0 || colon == uid.Length - 1)
        {
            return null;
        }

        // The user part may be signed and the id may not, matching long and uint.
        if (!long.TryParse(uid.AsSpan(0, colon), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var user)
            || !uint.TryParse(uid.AsSpan(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var id))
        {
            return null;
        }

        var zdo = ZDOMan.instance?.GetZDO(new ZDOID(user, id));
        if (zdo == null || ZNetScene.instance == null)
        {
            return null;
        }

        var view = ZNetScene.instance.FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }
}
