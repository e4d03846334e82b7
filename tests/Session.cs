using System;
using System.IO;
using System.Linq;
using RollOfTheScout;
using RollOfTheScoutPandora.Example;
using Xunit;

// The host's world is static: the tests run one at a time, each from a cleared world.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RollOfTheScoutPandora.Tests
{
    /// <summary>Plays a session through the example host, as a user does, and reads what it prints.</summary>
    public abstract class Session : IDisposable
    {
        // A run on level 1 with three players, a 5 s preparation.
        protected const string Run = "set Enabled启用 true\nset PreparationSeconds准备期时长 5\nroom\njoin Alice\njoin Bob\njoin Carol\n"
            + "scene Airport\nscene Level_1\n";

        // The same run once the preparation and its invincibility are over: three live Pandora.
        protected const string Fight = Run + "wait 10.1\n";

        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "pandora-tests-" + Guid.NewGuid().ToString("N"));
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        private Host _host;

        protected Session() => Console.SetOut(_output);

        /// <summary>Starts the host, as the loader would, in this test's game folder.</summary>
        protected void Start() => _host = new Host(Folder);

        /// <summary>Runs the commands, one a line, and gives what they printed.</summary>
        protected string Play(string commands)
        {
            if (_host == null) Start();
            int from = _output.GetStringBuilder().Length;
            foreach (string line in commands.Split('\n')) _host.Execute(line);
            return _output.ToString().Substring(from);
        }

        protected static Character Of(string name) => Character.AllCharacters.Single(c => c.characterName == name);

        protected static ClassType ClassOf(string name) => HostClassManager.Instance.GetClassOf(Of(name));

        protected static float Distance(string a, string b) => Distance(Of(a).Center, Of(b).Center);

        protected static float Distance(UnityEngine.Vector3 a, UnityEngine.Vector3 b) => MathF.Sqrt((a - b).sqrMagnitude);

        public void Dispose()
        {
            Console.SetOut(_console);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
