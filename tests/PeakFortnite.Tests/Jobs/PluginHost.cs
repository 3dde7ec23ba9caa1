using System;
using System.IO;
using System.Threading;
using PeakFortnite.Example;
using Xunit;

namespace PeakFortnite.Tests.Jobs
{
    /// <summary>
    /// Starts the plug-in once for the whole test run, the way the start (example/) does, with its
    /// mailbox in a fresh folder; the engine's state is static, so every job test shares it.
    /// </summary>
    public sealed class PluginHost : IDisposable
    {
        public readonly string RunDir = Path.Combine(Path.GetTempPath(), "peak-build-tests-" + Guid.NewGuid().ToString("N"));
        public string Mailbox => Path.Combine(RunDir, "lab");
        public string Log => File.ReadAllText(Path.Combine(RunDir, "BepInEx", "LogOutput.log"));

        public PluginHost()
        {
            Environment.SetEnvironmentVariable("PEAK_BUILD_LAB", Mailbox);
            // A user's config with a value out of its range: the plug-in clamps it in memory.
            Directory.CreateDirectory(Path.Combine(RunDir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(RunDir, "BepInEx", "config", "vellavan.peak.fortnitebuilding.cfg"), "[Tools]\nPickaxeScale = 5\n");
            LabHost.Start(RunDir);
            LabHost.Step(10);
        }

        /// <summary>
        /// Sends one mailbox command as a shell would (write, then move onto command.txt) and runs
        /// frames until its reply lands in result.txt; returns the reply without its time line.
        /// </summary>
        public string Send(string command, double timeoutSeconds = 30)
        {
            string result = Path.Combine(Mailbox, "result.txt");
            if (File.Exists(result)) File.Delete(result);
            string temporary = Path.Combine(Mailbox, "cmd.tmp");
            File.WriteAllText(temporary, command);
            File.Move(temporary, Path.Combine(Mailbox, "command.txt"), true);
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                LabHost.Step();
                if (File.Exists(result))
                {
                    string text = File.ReadAllText(result);
                    int newline = text.IndexOf('\n');
                    return newline < 0 ? text : text.Substring(newline + 1);
                }
                Thread.Sleep(5);
            }
            throw new TimeoutException("No reply to " + command);
        }

        /// <summary>Keys held as the player gives them, for a frame's input update (none: all released).</summary>
        public static void Hold(params UnityEngine.InputSystem.Key[] keys)
        {
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(UnityEngine.InputSystem.Keyboard.current, new UnityEngine.InputSystem.LowLevel.KeyboardState(keys));
            LabHost.Step(2);
        }

        /// <summary>One key press: down for a frame's input update, then up.</summary>
        public static void Press(params UnityEngine.InputSystem.Key[] keys) { Hold(keys); Hold(); }

        /// <summary>The left mouse button held or released, for a frame's input update.</summary>
        public static void HoldLeftButton(bool down)
        {
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(UnityEngine.InputSystem.Mouse.current,
                new UnityEngine.InputSystem.LowLevel.MouseState().WithButton(UnityEngine.InputSystem.MouseButton.Left, down));
            LabHost.Step(2);
        }

        /// <summary>Runs frames until the condition holds, at most the given number.</summary>
        public static bool StepUntil(Func<bool> done, int frames = 300)
        {
            for (int i = 0; i < frames; i++) { if (done()) return true; LabHost.Step(); }
            return done();
        }

        /// <summary>Runs frames in real time, which the world's clock follows, until the condition holds or the seconds pass.</summary>
        public static void RunUntil(Func<bool> done, double seconds = 10)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds) { LabHost.Step(); Thread.Sleep(5); }
        }

        /// <summary>Turns the local character's look (yaw, pitch) until the view's centre falls on the point.</summary>
        public static void LookAt(UnityEngine.Vector3 point)
        {
            for (int i = 0; i < 3; i++)
            {
                UnityEngine.Vector3 d = (point - MainCamera.instance.transform.position).normalized;
                Character.localCharacter.data.lookValues = new UnityEngine.Vector2(UnityEngine.Mathf.Atan2(d.x, d.z) * UnityEngine.Mathf.Rad2Deg, UnityEngine.Mathf.Asin(d.y) * UnityEngine.Mathf.Rad2Deg);
                LabHost.Step();
            }
        }

        public void Dispose() { }
    }

    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginHost> { }
}
