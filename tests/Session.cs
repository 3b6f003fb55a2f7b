using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The plug-in keeps static state and process-wide patches, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MistPractice.Tests
{
    /// <summary>The start (example/Host) on a config folder of its own, with what it printed.</summary>
    sealed class Session : IDisposable
    {
        readonly StringBuilder log = new StringBuilder();
        readonly string folder = Path.Combine(Path.GetTempPath(), "mist-" + Guid.NewGuid().ToString("N"));
        readonly Host host;

        public Session(string config = null, params Type[] plugins)
        {
            Directory.CreateDirectory(folder);
            if (config != null) File.WriteAllText(Path.Combine(folder, Plugin.Id + ".cfg"), config);
            host = new Host(folder, line => log.AppendLine(line), plugins.Length == 0 ? Host.AllPlugins : plugins);
        }

        public string Log => log.ToString();
        public string Config => File.ReadAllText(Path.Combine(folder, Plugin.Id + ".cfg"));

        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            int start = log.Length;
            foreach (string command in commands) host.Run(command);
            return log.ToString(start, log.Length - start);
        }

        public string Screen() => Run("screen");

        /// <summary>A save loaded (unless one is) and practice on, then the room entered with this plan for it.</summary>
        public Visit Enter(string room, Plan plan = null, string gate = "left1", bool practice = true)
        {
            if (PlayerData.instance == null) Run("load", "frame");
            if (plan != null) Plugin.Instance.Plans[room] = plan;
            if (practice) Run("keys LeftControl F7", "click Enable practice", "keys LeftControl F7");
            Run("enter " + room + " " + gate, "frame");
            return Plugin.Current();
        }

        /// <summary>The room as the player finds it: links, correct exits, spawned clones and every active object.</summary>
        public static string RoomState()
        {
            Scene scene = SceneManager.GetActiveScene();
            GameObject[] roots = scene.GetRootGameObjects();
            return string.Join(",", TransitionPoint.TransitionPoints.Where(t => t && t.gameObject.scene == scene)
                .Select(t => t.name + ">" + t.targetScene + "/" + t.entryPoint)
                .Concat(MazeController.NewestInstance.EnumerateCorrectDoors().Select(t => "correct " + t.name))
                .Concat(roots.Where(r => r.name.EndsWith("(Clone)")).Select(r => r.name + " " + r.transform.position.x))
                .Concat(roots.SelectMany(r => r.GetComponentsInChildren<Transform>(false)).Select(t => t.name)));
        }

        public static GameObject[] Roots(string name) =>
            SceneManager.GetActiveScene().GetRootGameObjects().Where(o => o.name == name).ToArray();

        public static TransitionPoint Gate(string name) =>
            TransitionPoint.TransitionPoints.Single(t => t && t.name == name && t.gameObject.scene == SceneManager.GetActiveScene());

        public static Breakable Spool(string name) => SceneManager.GetActiveScene().GetRootGameObjects()
            .SelectMany(r => r.GetComponentsInChildren<Breakable>(true)).Single(b => b.name == name);

        public static GameObject Find(string path) => SceneManager.GetActiveScene().GetRootGameObjects()
            .SelectMany(r => r.GetComponentsInChildren<Transform>(true)).Single(t => Catalog.PathOf(t) == path).gameObject;

        public static bool[] Children(string path)
        {
            Transform group = Find(path).transform;
            return Enumerable.Range(0, group.childCount).Select(i => group.GetChild(i).gameObject.activeSelf).ToArray();
        }

        public static (string, string) Link(string gate) => (Gate(gate).targetScene, Gate(gate).entryPoint);
        public static string[] Correct() => MazeController.NewestInstance.EnumerateCorrectDoors().Select(g => g.name).ToArray();

        public void Dispose()
        {
            host.Quit();
            Directory.Delete(folder, true);
            // An exception in any Unity message is logged as an error and must not pass unseen.
            Assert.DoesNotContain("[Error", Log);
        }
    }
}
