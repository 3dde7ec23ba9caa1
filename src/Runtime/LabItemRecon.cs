/*
 * Builds plain-text diagnostic reports of Unity objects found among all loaded instances,
 * including inactive ones and assets. World counts campfires and respawn chests and passes each to
 * Show, which dumps its position, colliders and renderers. Run reports matching items with their
 * renderer offsets. Both entry points call LabAudioSilence.Validate first and add
 * LabMedMistCheck.Describe output per object.
 */
using UnityEngine;
using System.Linq;

namespace PeakFortnite.Runtime {
internal static class LabItemRecon {
 internal static string World() {
  LabAudioSilence.Validate();
  // FindObjectsOfTypeAll also returns inactive objects and assets, so these counts can include
  // objects in no scene.
  Campfire[] fires=Resources.FindObjectsOfTypeAll<Campfire>();
  RespawnChest[] chests=Resources.FindObjectsOfTypeAll<RespawnChest>();
  return "WORLD campfires="+fires.Length+" revival statues="+chests.Length+"\n"+string.Join("\n",fires.Select(Show))+"\n"+string.Join("\n",chests.Select(Show));
 }
 internal static string Run() {
  LabAudioSilence.Validate();
  // An invalid scene keeps only items in no scene, skipping copies placed in a loaded scene;
  // "energy" matches case-insensitively on the object name or GetName.
  var items=Resources.FindObjectsOfTypeAll<Item>().Where(i=>!i.gameObject.scene.IsValid()&&
   (i.GetComponent<Parasol>()!=null||i.GetComponent<Flare>()!=null||i.GetComponent<ScoutEffigy>()!=null||
    i.name.IndexOf("energy",System.StringComparison.OrdinalIgnoreCase)>=0||
    i.GetName().IndexOf("energy",System.StringComparison.OrdinalIgnoreCase)>=0));
  return string.Join("\n",items.Select(i=>$"ITEM {i.name} id={i.itemID} display={i.GetName()} hold={i.defaultPos:F4}\n"+
    LabMedMistCheck.Describe(i.gameObject)+"\n"+
   string.Join("\n",i.GetComponentsInChildren<Renderer>(true).Select(r=>$"surface {r.name} local={i.transform.InverseTransformPoint(r.transform.position):F4} bounds={r.localBounds}"))));
 }
 /// <summary>
 /// A collider counts as active only when enabled and its GameObject is active in the hierarchy;
 /// renderer positions are given in this component's local space.
 /// </summary>
 internal static string Show(Component value)=>value.GetType().Name+" "+value.name+" scene="+value.gameObject.scene.name+" position="+value.transform.position.ToString("F3")+"\n"+
  LabMedMistCheck.Describe(value.gameObject)+"\n"+
  string.Join("\n",value.GetComponentsInChildren<Collider>(true).Select(c=>$"COLLIDER {c.name} {c.GetType().Name} active={c.enabled && c.gameObject.activeInHierarchy} trigger={c.isTrigger} layer={c.gameObject.layer} mesh={(c as MeshCollider)?.sharedMesh?.name} bounds={c.bounds}"))+"\n"+
  string.Join("\n",value.GetComponentsInChildren<Renderer>(true).Select(r=>$"RENDERER {r.name} {r.GetType().Name} enabled={r.enabled} active={r.gameObject.activeInHierarchy} local={value.transform.InverseTransformPoint(r.transform.position):F3} worldBounds={r.bounds}"));
}}
