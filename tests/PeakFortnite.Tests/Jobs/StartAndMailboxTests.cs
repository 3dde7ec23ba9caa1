using PeakFortnite.Runtime;
using Xunit;

namespace PeakFortnite.Tests.Jobs
{
    [Collection("Plugin")]
    public class StartAndMailboxTests(PluginHost host)
    {
        [Fact]
        public void The_plugin_starts_configured_patched_and_bound_with_its_mailbox_open()
        {
            Assert.Contains("PEAK Fortnite Building 1.1.0 ready. B opens builder.", host.Log);
            // Config read from the file, clamped in memory; the file keeps the user's value.
            Assert.Equal(3f, PickaxeTool.VisualScale);
            Assert.Contains("PickaxeScale = 5", System.IO.File.ReadAllText(System.IO.Path.Combine(host.RunDir, "BepInEx", "config", "vellavan.peak.fortnitebuilding.cfg")));
            Assert.Contains("StartingMaterials = 300", System.IO.File.ReadAllText(System.IO.Path.Combine(host.RunDir, "BepInEx", "config", "vellavan.peak.fortnitebuilding.cfg")));
            Assert.NotEmpty(HarmonyLib.Harmony.GetAllPatchedMethods());
            Assert.NotNull(UnityEngine.InputSystem.InputSystem.actions.FindActionMap(PeakFortnite.Core.BuildBindingCatalog.MapName));
            Assert.Contains("grid=True", host.Send("probe"));
        }

        [Fact]
        public void The_mailbox_answers_unknown_text_failures_and_unstarted_probes()
        {
            Assert.Equal("Unknown lab command", host.Send("no such command"));
            // Matching is exact: the known command in other case is unknown.
            Assert.Equal("Unknown lab command", host.Send("PROBE"));
            // The lab's audio gate is meant to refuse outside the author's lab; its throw is the FAIL reply.
            Assert.StartsWith("FAIL System.InvalidOperationException: Private batch audio output mute is not active", host.Send("labaudiocheck"));
            // A probe before its start is answered, and the mailbox goes on answering.
            Assert.Equal("FAIL passport material check was not started", host.Send("passportmaterialsprobe", 5));
            Assert.Contains("grid=True", host.Send("probe"));
        }
    }
}
