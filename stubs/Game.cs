// Stand-in for the game's own assembly (global namespace): the game manager and its scene transitions, the player's
// data, the Mist's scenes built from the plug-in's room catalog (src/rooms.json), the room's FSM run in the game's
// order, gates, silk spools and the save's persistent values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Constants
{
    public const string GAME_VERSION = "1.0.28324";
}

public sealed class PlayerData
{
    public static PlayerData instance;
    public int CorrectMazeDoorsEntered, IncorrectMazeDoorsEntered;
    public bool EnteredMazeRestScene, hasNeedolin;
    public string PreviousMazeScene = "", PreviousMazeDoor = "", PreviousMazeTargetDoor = "";
    public string MazeEntranceScene = "Dust_05", MazeEntranceDoor = "left1";
    public string MazeEntranceInitialScene = "Dust_05", MazeEntranceInitialDoor = "left1";
    internal bool DidEnterPreviousMazeDoor;
}

/// <summary>
/// The game's HeroController drives the player character; this stub only records itself in instance
/// on Awake and has no movement, input or state of its own.
/// </summary>
public sealed class HeroController : MonoBehaviour
{
    public static HeroController instance;
    void Awake() => instance = this;
}

/// <summary>
/// The game's HealthManager tracks and takes damage on an enemy's health; this stub has no members
/// at all and only marks the wraith clones that RunFsm spawns as enemies.
/// </summary>
public sealed class HealthManager : MonoBehaviour { }

/// <summary>Does nothing here: the stand-in's thick silk never goes away by chance.</summary>
public sealed class DeactivateRandomly : MonoBehaviour { }

public sealed class SceneLoad
{
    public GameManager.SceneLoadInfo SceneLoadInfo { get; }
    public SceneLoad(GameManager.SceneLoadInfo info) { SceneLoadInfo = info; }
}

public sealed class GameManager : MonoBehaviour
{
    public class SceneLoadInfo
    {
        public string SceneName;
        public string EntryGateName;
    }

    SceneLoadInfo pending;
    string entryGate;
    /// <summary>The save's PersistentBoolItem values, by scene and object path.</summary>
    internal readonly Dictionary<string, bool> SavedBools = new Dictionary<string, bool>();
    public static GameManager instance { get; private set; }
    public static GameManager UnsafeInstance => instance;
    public SceneLoad LastSceneLoad { get; private set; }
    public bool IsInSceneTransition { get; private set; }
    public System.Random SceneSeededRandom { get; private set; }

    void Awake() => instance = this;
    void OnDestroy() { instance = null; PlayerData.instance = null; HeroController.instance = null; }

    /// <summary>Stand-in member for the start: a game save is loaded, the player in the Mist entrance.</summary>
    public static void LoadSave()
    {
        GameManager game = instance ?? new GameObject("GameManager", SceneManager.Persistent).AddComponent<GameManager>();
        PlayerData.instance = new PlayerData();
        if (!HeroController.instance) new GameObject("Hero", SceneManager.Persistent).AddComponent<HeroController>();
        game.BeginSceneTransition(new SceneLoadInfo { SceneName = MistWorld.Entrance, EntryGateName = "left1" });
    }

    public string GetEntryGateName() => entryGate;

    /// <summary>The scene loads on a later frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginSceneTransition(SceneLoadInfo info)
    {
        LastSceneLoad = new SceneLoad(info);
        IsInSceneTransition = true;
        pending = info;
    }

    /// <summary>Stand-in member for the start: the player walks in through a gate from where they stand.</summary>
    public void WalkIn(string scene, string gate)
    {
        Scene here = SceneManager.GetActiveScene();
        TransitionPoint door = TransitionPoint.TransitionPoints.FirstOrDefault(t => t && t.gameObject.scene == here
            && t.name.StartsWith(MistWorld.Facing(gate) ?? "-", StringComparison.Ordinal));
        PlayerData.instance.PreviousMazeScene = here.name;
        PlayerData.instance.PreviousMazeDoor = door ? door.name : "";
        PlayerData.instance.PreviousMazeTargetDoor = gate;
        BeginSceneTransition(new SceneLoadInfo { SceneName = scene, EntryGateName = gate });
    }

    void Update()
    {
        if (pending == null) return;
        SceneLoadInfo info = pending;
        pending = null;
        SceneManager.LoadScene(info.SceneName);
        entryGate = info.EntryGateName;
        SceneSeededRandom = new System.Random(SceneManager.GetActiveScene().handle);
        MistWorld.Build(info.SceneName);
        IsInSceneTransition = false;
    }
}

public sealed class TransitionPoint : MonoBehaviour
{
    public static readonly List<TransitionPoint> TransitionPoints = new List<TransitionPoint>();
    public string targetScene = "", entryPoint = "";

    void Awake() => TransitionPoints.Add(this);
    void OnDestroy() => TransitionPoints.Remove(this);
    public void SetTargetScene(string scene) => targetScene = scene;

    /// <summary>Stand-in member for the start: the player leaves through this gate, which scores it in a maze room.</summary>
    public void Leave()
    {
        PlayerData player = PlayerData.instance;
        MazeController controller = MazeController.NewestInstance;
        if (controller && controller.gameObject.scene == gameObject.scene)
        {
            if (controller.correctDoors.Contains(this)) player.CorrectMazeDoorsEntered++;
            else player.IncorrectMazeDoorsEntered++;
        }
        player.DidEnterPreviousMazeDoor = name == player.PreviousMazeTargetDoor;
        player.PreviousMazeScene = gameObject.scene.name;
        player.PreviousMazeDoor = name;
        player.PreviousMazeTargetDoor = entryPoint;
        GameManager.instance.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = targetScene, EntryGateName = entryPoint });
    }
}

public sealed class MazeController : MonoBehaviour
{
    internal bool isActive;
    internal List<TransitionPoint> correctDoors = new List<TransitionPoint>();
    public static MazeController NewestInstance { get; private set; }
    public bool IsDoorLinkComplete { get; private set; }
    public int CorrectDoorsLeft => Math.Max(0, 8 - PlayerData.instance.CorrectMazeDoorsEntered);
    public int IncorrectDoorsLeft => Math.Max(0, 3 - PlayerData.instance.IncorrectMazeDoorsEntered);
    public IEnumerable<TransitionPoint> EnumerateCorrectDoors() => correctDoors;

    void Awake() => NewestInstance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate() => isActive = true;

    /// <summary>
    /// The arrival gate leads back where the player came from; one other gate, drawn, is correct; every other gate
    /// leads to a drawn catalog room through a gate facing it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LinkDoors(IReadOnlyList<TransitionPoint> doors)
    {
        PlayerData player = PlayerData.instance;
        System.Random random = GameManager.instance.SceneSeededRandom;
        TransitionPoint arrival = doors.FirstOrDefault(d => d.name == player.PreviousMazeTargetDoor);
        TransitionPoint[] others = doors.Where(d => d != arrival).ToArray();
        correctDoors.Clear();
        if (others.Length > 0) correctDoors.Add(others[random.Next(others.Length)]);
        foreach (TransitionPoint door in doors)
        {
            bool back = door == arrival && player.PreviousMazeScene != "" && player.PreviousMazeDoor != "";
            door.SetTargetScene(back ? player.PreviousMazeScene : "");
            door.entryPoint = back ? player.PreviousMazeDoor : "";
            if (!back) MistWorld.Link(door, gameObject.scene.name, random);
        }
        IsDoorLinkComplete = true;
    }
}

public sealed class ActivateRandomChildren : MonoBehaviour
{
    internal int amountMin = 1, amountMax = 1;
    internal bool deparentAfterActivated;

    /// <summary>Two draws for one child: the amount, then which child.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnEnable()
    {
        System.Random random = GameManager.instance.SceneSeededRandom;
        Transform[] children = transform.children.ToArray();
        foreach (Transform child in children) child.gameObject.SetActive(false);
        int amount = random.Next(amountMin, amountMax + 1);
        for (int i = 0; i < amount && children.Length > 0; i++)
        {
            Transform pick = children[random.Next(0, children.Length)];
            pick.gameObject.SetActive(true);
            if (deparentAfterActivated) pick.SetParent(null, true);
        }
    }
}

public sealed class Breakable : MonoBehaviour
{
    internal int silkHits = 2, startSilkHits = 2, hitsToBreak = 3;
    internal GameObject silkDropsCondition, threadThinObject;
    internal PersistentBoolItem silkDropsPersistent;
    public bool IsBroken { get; private set; }
    public void SetHitsToBreak(int hits) => hitsToBreak = hits;

    /// <summary>Stand-in member for the start: one needle hit takes one silk; the last hit breaks the spool.</summary>
    public void Hit()
    {
        if (IsBroken) return;
        if (silkHits > 0) silkHits--;
        if (silkDropsCondition) silkDropsCondition.SetActive(silkHits == 2);
        if (threadThinObject) threadThinObject.SetActive(silkHits == 1);
        if (--hitsToBreak > 0) return;
        Break();
        silkDropsPersistent.SaveValue(true);
    }

    internal void Break()
    {
        IsBroken = true;
        gameObject.SetActive(false);
    }
}

public sealed class PersistentBoolItem : MonoBehaviour
{
    string Key => gameObject.scene.name + "/" + MistWorld.PathOf(transform);

    void Start()
    {
        if (TryGetValue(out bool broken) && broken) GetComponent<Breakable>().Break();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetValue(out bool value) => GameManager.instance.SavedBools.TryGetValue(Key, out value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveValue(bool value) => GameManager.instance.SavedBools[Key] = value;
}

/// <summary>The Mist's scenes: the catalog rooms, and the plain scenes (entrance, crossing, last hall, cleared room).</summary>
internal static class MistWorld
{
    internal const string Entrance = "Dust_Maze_09_entrance";
    static readonly string[] Plain = { Entrance, "Dust_Maze_crossing", "Dust_Maze_Last_Hall", "Dust_Maze_08_completed" };

    internal sealed class SpotData { public string Name; public float X, Y; }
    internal sealed class GroupData { public string Path; public SpotData[] Children; public bool Extra; }
    internal sealed class RoomData { public string Name; public string[] Gates; public SpotData[][] Nodes; public GroupData[] Groups; public SpotData[] SilkSpools = new SpotData[0]; }

    static readonly RoomData[] Rooms = Read();

    static RoomData[] Read()
    {
        using (var reader = new StreamReader(typeof(MistWorld).Assembly.GetManifestResourceStream("rooms.json")))
            return JsonConvert.DeserializeObject<RoomData[]>(reader.ReadToEnd());
    }

    internal static string Facing(string gate)
    {
        foreach (var pair in new[] { ("left", "right"), ("right", "left"), ("top", "bot"), ("bot", "top") })
            if (gate.StartsWith(pair.Item1, StringComparison.Ordinal)) return pair.Item2;
        return null;
    }

    internal static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;

    /// <summary>A gate leads to a drawn catalog room, other than this one, through its first gate facing this one.</summary>
    internal static void Link(TransitionPoint door, string here, System.Random random)
    {
        string facing = Facing(door.name);
        RoomData[] candidates = Rooms.Where(r => r.Name != here && r.Gates.Any(g => facing != null && g.StartsWith(facing, StringComparison.Ordinal))).ToArray();
        if (candidates.Length == 0) return;
        RoomData room = candidates[random.Next(candidates.Length)];
        door.SetTargetScene(room.Name);
        door.entryPoint = room.Gates.First(g => g.StartsWith(facing, StringComparison.Ordinal));
    }

    static GameObject Make(string name, Transform parent, float x = 0, float y = 0, bool active = true)
    {
        var obj = new GameObject(name);
        obj.transform.position = new Vector3(x, y);
        obj.SetActive(active);
        if (parent) obj.transform.SetParent(parent, true);
        return obj;
    }

    /// <summary>The object at a path, made with any parents it needs.</summary>
    static GameObject At(string path)
    {
        Transform parent = null;
        foreach (string part in path.Split('/'))
        {
            Transform[] level = parent ? parent.children.ToArray()
                : SceneManager.GetActiveScene().GetRootGameObjects().Select(o => o.transform).ToArray();
            parent = level.FirstOrDefault(t => t.name == part) ?? Make(part, parent).transform;
        }
        return parent.gameObject;
    }

    static GameObject Group(string name, Transform parent, GroupData group)
    {
        GameObject obj = Make(name, parent, active: false);
        // Each variant is a trap with its hitbox, a trigger that isn't solid terrain.
        foreach (SpotData child in group.Children) Make(child.Name, obj.transform, child.X, child.Y).AddComponent<Collider2D>().isTrigger = true;
        obj.AddComponent<ActivateRandomChildren>();
        return obj;
    }

    internal static void Build(string scene)
    {
        RoomData room = Rooms.FirstOrDefault(r => r.Name == scene);
        if (room == null)
        {
            if (!Plain.Contains(scene)) return;
            if (scene == "Dust_Maze_crossing") PlayerData.instance.EnteredMazeRestScene = true;
            foreach (string gate in new[] { "left1", "right1" })
                Link(Make(gate, null).AddComponent<TransitionPoint>(), scene, GameManager.instance.SceneSeededRandom);
            return;
        }
        GameObject controllerObject = Make("Mist Maze Controller", null);
        foreach (GroupData extra in room.Groups.Where(g => g.Extra))
            Group(extra.Path.Split('/').Last(), controllerObject.transform, extra);
        var pools = new GameObject[3];
        string[] poolNames = { "Silkfly Spawns", "Wraith Spawns", "Trap Sets" };
        for (int c = 0; c < 3; c++)
        {
            pools[c] = Make(poolNames[c], null);
            foreach (SpotData node in room.Nodes[c])
            {
                GroupData group = c == 2 ? room.Groups.FirstOrDefault(g => g.Path == "Trap Sets/" + node.Name) : null;
                GameObject entry = group != null ? Group(node.Name, pools[c].transform, group) : Make(node.Name, pools[c].transform, node.X, node.Y, c < 2);
                entry.transform.position = new Vector3(node.X, node.Y);
            }
        }
        foreach (SpotData spot in room.SilkSpools)
        {
            GameObject spool = At(spot.Name);
            spool.transform.position = new Vector3(spot.X, spot.Y);
            Breakable breakable = spool.AddComponent<Breakable>();
            breakable.silkDropsPersistent = spool.AddComponent<PersistentBoolItem>();
            breakable.silkDropsCondition = Make("Silk Thick", spool.transform, spot.X, spot.Y);
            breakable.silkDropsCondition.AddComponent<DeactivateRandomly>();
            breakable.threadThinObject = Make("Silk Thin", spool.transform, spot.X, spot.Y, false);
        }
        TransitionPoint[] doors = room.Gates.Select((g, i) => Make(g, null, i * 20).AddComponent<TransitionPoint>()).ToArray();
        MazeController controller = controllerObject.AddComponent<MazeController>();
        RunFsm(controller, pools, doors);
    }

    /// <summary>The FSM "mist_maze_controller", action by action in its order.</summary>
    static void RunFsm(MazeController controller, GameObject[] pools, TransitionPoint[] doors)
    {
        int score = PlayerData.instance.CorrectMazeDoorsEntered;
        var fsm = new Fsm { Name = "mist_maze_controller", Owner = controller.gameObject };
        fsm.Variables.IntVariables = new[] { new FsmInt { Name = "Silkflies", Value = 3 }, new FsmInt { Name = "Wraith Count", Value = 2 }, new FsmInt { Name = "Trap Count", Value = 2 } };
        fsm.Variables.FloatVariables = new[] { new FsmFloat { Name = "Wraith Multiplier", Value = score * 0.5f }, new FsmFloat { Name = "Trap Multiplier", Value = 1 + score * 0.25f } };
        controller.Activate();
        controller.LinkDoors(doors);
        Spawn(fsm, "Set Silkflies", null, pools[0], "Silkflies", null, o => Make("Silkfly Mistmaze(Clone)", null, o.transform.position.x, o.transform.position.y));
        Spawn(fsm, "Set Wraiths", "Get Wraith Count", pools[1], "Wraith Count", "Wraith Multiplier",
            o => Make("Wraith(Clone)", null, o.transform.position.x, o.transform.position.y).AddComponent<HealthManager>());
        Spawn(fsm, "Set Traps", "Get Trap Count", pools[2], "Trap Count", "Trap Multiplier", o => o.SetActive(true));
        new ActivateAllChildren { Fsm = fsm, State = new FsmState("Check Music Level"), gameObject = new FsmGameObject { Value = controller.gameObject } }.OnEnter();
    }

    static void Spawn(Fsm fsm, string state, string countState, GameObject pool, string count, string multiplier, Action<GameObject> spawn)
    {
        var check = new GameObjectIsNull { Fsm = fsm, State = new FsmState(state), gameObject = new FsmGameObject { Value = pool }, isNull = new FsmEvent("isNull") };
        fsm.LastEvent = null;
        check.DoIsGameObjectNull();
        if (fsm.LastEvent == check.isNull) return;
        int amount = fsm.Variables.FindFsmInt(count).Value;
        if (multiplier != null)
        {
            var multiply = new MultiplyIntByFloat { Fsm = fsm, State = new FsmState(countState), intVariable = fsm.Variables.FindFsmInt(count), multiplyBy = fsm.Variables.FindFsmFloat(multiplier) };
            multiply.DoMultiply();
            amount = multiply.storeResult.Value;
        }
        var pick = new GetRandomChildSceneSeed { Fsm = fsm, State = new FsmState(state), gameObject = new FsmGameObject { Value = pool } };
        for (int i = 0; i < Math.Min(amount, pool.transform.childCount); i++)
        {
            pick.DoGetRandomChild();
            spawn(pick.StoreResult.Value);
        }
    }
}
