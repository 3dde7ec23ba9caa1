using System;
using System.Linq;
using PeakFortnite.Example;
using PeakFortnite.Runtime;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PeakFortnite.Tests.Jobs
{
    /// <summary>Chest presentations from the placeholder data: attach on Awake, open, spill, search, burst and break.</summary>
    [Collection("Plugin")]
    public class ChestTests(PluginHost host)
    {
        static Character Scout => Character.localCharacter;

        /// <summary>
        /// A luggage as the game makes it: its kind (display name, tag or cursed type) is set before Awake, with its
        /// view, its body (renderer and collider) and one spawn spot filled with the loot prefab.
        /// </summary>
        static Luggage Make(string kind, Vector3 at, GameObject loot)
        {
            var root = new GameObject(kind + " luggage");
            root.SetActive(false);
            root.transform.position = at;
            if (kind == "Llama") root.tag = "ClownLuggage";
            PhotonNetwork.AllocateViewID(root.AddComponent<PhotonView>());
            var body = new GameObject("luggage");
            body.transform.SetParent(root.transform, false);
            body.AddComponent<MeshFilter>();
            body.AddComponent<MeshRenderer>();
            var box = body.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.35f, 0f);
            box.size = new Vector3(1f, 0.7f, 0.6f);
            var spot = new GameObject("Spawn spot").transform;
            spot.SetParent(root.transform, false);
            spot.localPosition = new Vector3(0f, 0.3f, 0f);
            var luggage = kind == "Ancient" ? root.AddComponent<LuggageCursed>() : root.AddComponent<Luggage>();
            luggage.displayName = kind switch { "Blue" => "Big Luggage", "Supply" => "Explorer's Luggage", _ => "Luggage" };
            luggage.spawnedObjectPrefab = loot;
            luggage.spawnSpots.Add(spot);
            root.SetActive(true);
            return luggage;
        }

        [Fact]
        public void Ready_chests_attach_open_spill_burst_and_break_while_gold_and_blue_stay_native()
        {
            var loot = new GameObject("Loot");
            loot.SetActive(false);
            loot.AddComponent<PhotonView>();
            loot.AddComponent<Rigidbody>();
            loot.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
            loot.AddComponent<Item>();
            Vector3 feet = Scout.transform.position;
            var made = new[] { "Ancient", "Supply", "Llama", "Gold", "Blue" }
                .Select((kind, i) => Make(kind, feet + new Vector3(-6f + 3f * i, 0f, i == 2 ? 1.5f : 6f), loot)).ToArray();
            var (ancient, supply, llama) = (made[0], made[1], made[2]);
            ChestPresentation View(Luggage chest) => chest.GetComponent<ChestPresentation>();
            try
            {
                Assert.Equal("source chests=3 catalog=3 ready source variants; incomplete variants retain native luggage", host.Send("chestprobe"));
                Assert.Equal(new[] { "Ancient", "Supply", "Llama" }, made.Take(3).Select(chest => View(chest)?.Kind));
                Assert.All(made.Take(3), chest => Assert.True(View(chest).ClosedActive && chest.GetComponentInChildren<MeshRenderer>().forceRenderingOff));
                Assert.All(made.Skip(3), chest => Assert.Null(View(chest)));
                Assert.False(made[3].GetComponentInChildren<MeshRenderer>().forceRenderingOff);

                // The Ancient chest: its cue, its lid swinging about the hinge, its loot arcing out to the ground.
                ancient.Interact_CastFinished(null); // no opener: the curse would otherwise stay on the shared character
                var spill = Object.FindObjectsByType<ChestLootSpill>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Single();
                Assert.True(View(ancient).OpeningStarts == 1 && View(ancient).OpeningActive && View(ancient).HingeOpeningActive);
                Assert.NotNull(spill.GetComponent<PhotonView>());
                LabHost.Step(30);
                var lid = ancient.GetComponentsInChildren<MeshFilter>().Single(filter => filter.sharedMesh?.name == "chest opening mesh");
                Assert.True(lid.sharedMesh.bounds.max.y > 0.9f); // the lid's front edge is up, half-way through the swing
                Assert.True(PluginHost.StepUntil(() => !View(ancient).HingeOpeningActive, 60));
                Assert.True(View(ancient).OpenedActive && !View(ancient).ClosedActive);
                Assert.True(PluginHost.StepUntil(() => (spill.transform.position - spill.Landing).sqrMagnitude < 1e-4f, 120));

                // The Supply crate: a 0.8 s search, then it bursts into its panels and chips and is gone.
                Assert.Equal(ChestReplacement.SupplySearchSeconds, supply.GetInteractTime(Scout));
                supply.Interact_CastFinished(Scout);
                Assert.Equal((1, true, false), (View(supply).OpeningStarts, View(supply).OpeningBurst != null, View(supply).ClosedActive));
                Assert.Equal(7, View(supply).OpeningBurst.GetComponentsInChildren<MeshRenderer>(true).Length);

                // The Llama: five pickaxe hits break it, and it opens with its cue.
                Assert.Equal("Pickaxe selected", host.Send("pickaxe"));
                PluginHost.LookAt(llama.transform.position + Vector3.up * 0.35f); // the over-shoulder camera moves with the look: settle it on the llama
                PluginHost.HoldLeftButton(true);
                Assert.True(PluginHost.StepUntil(() => llama.IsOpen, 600));
                PluginHost.HoldLeftButton(false);
                Assert.True(View(llama).Broken && View(llama).OpeningStarts == 1 && !View(llama).ClosedActive && !View(llama).OpenedActive);
            }
            finally
            {
                PluginHost.HoldLeftButton(false);
                host.Send("stow");
                Scout.data.lookValues = Vector2.zero;
                foreach (var item in Item.ALL_ITEMS.Where(item => item.name.StartsWith("Loot")).ToArray()) Object.DestroyImmediate(item.gameObject);
                foreach (var chest in made) Object.DestroyImmediate(chest.gameObject);
                Object.DestroyImmediate(loot);
            }
            Assert.StartsWith("source chests=0 ", host.Send("chestprobe"));
        }
    }
}
