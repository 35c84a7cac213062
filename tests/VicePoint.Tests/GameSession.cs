/*
 * Builds a throwaway game folder under the temp directory from the built mod, LemonUI and the
 * textures, then loads the host in a new AppDomain through Proxy. Commands cross into that domain
 * one at a time via Proxy, which gathers the host's printed lines. Run returns each call's lines
 * and also appends them to Lines. Restart replaces the domain but keeps the folder; Dispose
 * unloads it and deletes the folder. The static helpers parse numbers out of "state" output and
 * handles out of spawn lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GameHost;
using Xunit;

namespace VicePoint.Tests
{
    /// <summary>
    /// Runs the stand-in host in a fresh application domain over a fresh game folder (scripts/ from
    /// the build, textures/), so every test starts the mod with its static state new.
    /// </summary>
    public sealed class GameSession : IDisposable
    {
        /// <summary>
        /// Found once when the class is first used, by walking up from the test's base directory to
        /// the folder holding VicePoint.sln.
        /// </summary>
        private static readonly string Repo = FindRepo();
        public readonly string GameDir;
        private AppDomain _domain;
        private Proxy _proxy;
        /// <summary>
        /// Every line printed since construction, across restarts, for Has to search.
        /// </summary>
        public readonly List<string> Lines = new List<string>();

        /// <summary>
        /// prepare runs after copying and before Start, so files it writes, such as VicePoint.ini,
        /// exist when the mod loads.
        /// </summary>
        public GameSession(Action<string> prepare = null)
        {
            // A GUID in the folder name gives each session its own game folder.
            GameDir = Path.Combine(Path.GetTempPath(), "vicegame-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(GameDir, "scripts"));
            foreach (var f in new[] { "VicePoint.dll", "LemonUI.SHVDN3.dll" })
                File.Copy(Path.Combine(Repo, "game", "scripts", f), Path.Combine(GameDir, "scripts", f));
            CopyDir(Path.Combine(Repo, "textures"), Path.Combine(GameDir, "textures"));
            prepare?.Invoke(GameDir);
            Start();
        }

        public void Start()
        {
            // The new domain shares the test's base directory so it can load the test assembly and
            // the host.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory };
            _domain = AppDomain.CreateDomain("game-" + Guid.NewGuid().ToString("N"), null, setup);
            // The Proxy object lives in the new domain; _proxy is a remoting reference, so calls
            // on it run there.
            _proxy = (Proxy)_domain.CreateInstanceAndUnwrap(typeof(Proxy).Assembly.FullName, typeof(Proxy).FullName);
            Lines.AddRange(_proxy.Start(GameDir));
        }

        /// <summary>Runs host command lines; returns what they printed.</summary>
        public List<string> Run(params string[] commands)
        {
            var outLines = new List<string>();
            // Each command's output is collected before the next one runs, so the returned list
            // keeps command order.
            foreach (var c in commands) outLines.AddRange(_proxy.Execute(c));
            Lines.AddRange(outLines);
            return outLines;
        }

        /// <summary>Quits the host and starts it again on the same game folder.</summary>
        public List<string> Restart()
        {
            var quit = Run("quit");
            // The old domain must be unloaded first; the new one then loads the mod with fresh
            // static state over the same files.
            Unload();
            Start();
            return quit;
        }

        public string State() => Text(Run("state"));
        public List<string> Screen() => Run("screen");

        public static int Money(string state, string name)
        {
            // Matches the name, a space, then an optional minus sign and digits, commas or dots.
            // Commas are removed, the number is parsed with the invariant culture and truncated,
            // so "vp 1,000" gives 1000 and "health 148.7" gives 148.
            var m = Regex.Match(state, name + @" (-?[\d,\.]+)");
            Assert.True(m.Success, $"'{name}' not in: {state}");
            return (int)double.Parse(m.Groups[1].Value.Replace(",", ""), System.Globalization.CultureInfo.InvariantCulture);
        }

        public int Get(string name) => Money(State(), name);

        /// <summary>The handle printed by a spawn command.</summary>
        public int Spawn(string args)
        {
            // First throws if the spawn printed no "[spawn]" line; the handle is the digits after
            // '#'.
            var line = Run("spawn " + args).First(l => l.StartsWith("[spawn]"));
            return int.Parse(Regex.Match(line, @"#(\d+)").Groups[1].Value);
        }

        public string Ini(string name) => File.ReadAllText(Path.Combine(GameDir, "scripts\\" + name));
        public bool Has(string text) => Shows(Lines, text);
        public static bool Shows(List<string> lines, string what) => lines.Any(l => l.Contains(what));
        public static string Text(List<string> lines) => string.Join("\n", lines);

        private void Unload()
        {
            // Null after the first unload, so Restart followed by Dispose unloads only once;
            // unload errors are ignored.
            if (_domain == null) return;
            try { AppDomain.Unload(_domain); } catch (Exception) { }
            _domain = null;
        }

        public void Dispose()
        {
            Unload();
            // Folder deletion errors are ignored so Dispose does not throw.
            try { Directory.Delete(GameDir, true); } catch (Exception) { }
        }

        private static string FindRepo()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "VicePoint.sln"))) d = d.Parent;
            return d?.FullName ?? throw new InvalidOperationException("VicePoint.sln not found");
        }

        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            // Copies files, then recurses into each subfolder to mirror the whole tree.
            foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        /// <summary>Lives in the test's domain: owns the host there.</summary>
        public sealed class Proxy : MarshalByRefObject
        {
            private Host _host;
            private readonly List<string> _out = new List<string>();

            public List<string> Start(string gameDir)
            {
                // The current directory is process-wide, so it is reset to this session's folder
                // before each call.
                Directory.SetCurrentDirectory(gameDir);
                // The callback locks _out, and Take locks it too, so lines added from another
                // thread are neither lost nor returned twice.
                _host = new Host(gameDir, line => { lock (_out) _out.Add(line); });
                _host.Start();
                return Take();
            }

            public List<string> Execute(string line)
            {
                Directory.SetCurrentDirectory(_host.GameDir);
                _host.Execute(line);
                return Take();
            }

            private List<string> Take()
            {
                // Copies and clears under one lock, so each line is handed out once.
                lock (_out) { var l = new List<string>(_out); _out.Clear(); return l; }
            }

            /// <summary>
            /// A null lease gives the remoting object unlimited lifetime, so it stays reachable
            /// through long waits.
            /// </summary>
            public override object InitializeLifetimeService() => null;
        }
    }
}
