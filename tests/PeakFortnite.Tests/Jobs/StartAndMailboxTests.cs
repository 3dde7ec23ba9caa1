using PeakFortnite.Runtime;
using Xunit;

namespace PeakFortnite.Tests.Jobs
{
    [Collection("Plugin")]
    public class StartAndMailboxTests(PluginHost host)
    {
        [Fact]
        public void The_plugin_starts_patched_with_its_mailbox_open()
        {
            Assert.Contains("PEAK Fortnite Building 1.1.0 ready. B opens builder.", host.Log);
            Assert.Contains("grid=True", host.Send("probe"));
        }

        [Fact]
        public void The_mailbox_answers_unknown_text()
        {
            Assert.Equal("Unknown lab command", host.Send("no such command"));
        }
    }
}
