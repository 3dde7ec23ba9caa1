/*
 * Drives the game's own pause-menu Controls UI one step at a time to check the mod's building key
 * bindings. Each step returns a status string and throws InvalidOperationException on any
 * mismatch. Open reaches the Controls page. Probe checks the rows, the viewport fit and the two
 * mode toggles, then puts back the overrides and preferences it touched. Capture snapshots
 * settings into static fields and starts a rebind of the toggle row; Complete and Verify drive and
 * check that rebind, Defaults and ConfirmDefaults run the restore-all modal, and Restore reapplies
 * the snapshot, so Capture must come before the later steps.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Zorro.UI.Modal;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using TMPro;
using PeakFortnite.Core;
namespace PeakFortnite.Runtime;
static class LabBindingsUiCheck {
	/// <summary>
	/// _saved marks that Capture holds a snapshot. _prefs and _hadPrefs keep the "rebinds"
	/// preference, _own keeps the FortniteBuilding override JSON and _native keeps the serialized
	/// native overrides. _keyboard and _keyboardState record the keys that were held before
	/// synthetic input, and _queuedInput shows that such input was queued.
	/// </summary>
	static string _prefs,_own,_native;static bool _saved,_hadPrefs,_queuedInput;static Keyboard _keyboard;static KeyboardState _keyboardState;
	/// <summary>
	/// FindObjectsByType also returns inactive objects, so the activeInHierarchy filter picks the
	/// page that is actually shown; the result is null when none is open.
	/// </summary>
	static PauseMenuControlsPage Page()=>UnityEngine.Object.FindObjectsByType<PauseMenuControlsPage>(FindObjectsInactive.Include,FindObjectsSortMode.None).FirstOrDefault(p=>p.gameObject.activeInHierarchy);
	/// <summary>
	/// Searches inactive children too, and returns null when no Controls page is active or no row
	/// has that action name.
	/// </summary>
	static PauseMenuRebindButton ToggleRow(){var p=Page();return p==null?null:p.GetComponentsInChildren<PauseMenuRebindButton>(true).FirstOrDefault(r=>r.inputActionName=="Fortnite_ToggleBuild");}
	internal static string Open(){
		var ch=Character.localCharacter;var gui=GUIManager.instance;if(ch==null||gui==null||LoadingScreenHandler.loading)throw new InvalidOperationException("Load offline Airport first");
		// Opening the pause menu goes through the same flag and UpdatePaused call the game uses.
		// The method returns at once, and the page switch happens on a later call.
		if(!GUIManager.InPauseMenu){ch.input.pauseWasPressed=true;gui.UpdatePaused();return"Opened native pause menu; run bindui again after its first frame";}
		// pauseMenu is a non-public field, so it is read by reflection through Harmony's
		// AccessTools.
		var field=AccessTools.Field(typeof(GUIManager),"pauseMenu");var pauseObject=field.GetValue(gui)as GameObject;var handler=pauseObject?.GetComponentInChildren<PauseMenuHandler>(true);
		if(handler==null)throw new InvalidOperationException("Native pause handler unavailable");
		handler.TransistionToPage<PauseMenuControlsPage>();return"Opened native PEAK Controls page; run binduiprobe";
	}
	internal static string Probe(){
		// Switches the page to the building bindings before the rows are gathered.
		var page=Page();if(page==null)throw new InvalidOperationException("Native Controls page is not active");NativeBuildBindingsMenu.OpenBuildingPage(page);
		var rows=page.GetComponentsInChildren<PauseMenuRebindButton>(true).Where(row=>BuildBindings.IsOwnAction(row.inputActionName)).ToArray();
		// The own rows must equal the definition count, each must hold the same InputAction
		// instance that BuildBindings returns, and each label must be the upper-cased catalog
		// name; for example "Toggle build mode" must read "TOGGLE BUILD MODE".
		if(rows.Length!=BuildBindings.Definitions.Count||rows.Any(row=>row.GetInputAction()!=BuildBindings.GetAction(row.inputActionName)||row.inputDescriptionText.tmp.text!=BuildBindingCatalog.Find(row.inputActionName).DisplayName.ToUpperInvariant()))throw new InvalidOperationException("Own native rows/action labels mismatch; count="+rows.Length);
		// With a Screen Space Overlay canvas the camera stays null, which WorldToScreenPoint
		// treats as overlay; other modes use the canvas world camera.
		var canvas=page.GetComponentInParent<Canvas>();var camera=canvas!=null&&canvas.renderMode!=RenderMode.ScreenSpaceOverlay?canvas.worldCamera:null;
		var setting=page.GetComponentsInChildren<Button>(true).Single(button=>button.gameObject.name=="Fortnite Simple Build setting");
		// Each of the four world corners is projected to screen space, and any one outside
		// 0..width by 0..height fails; on a 1920x1080 screen, a corner at y=1100 throws.
		void CheckViewport(RectTransform rect,string name){var corners=new Vector3[4];rect.GetWorldCorners(corners);foreach(var corner in corners){var point=RectTransformUtility.WorldToScreenPoint(camera,corner);if(point.x<0||point.y<0||point.x>Screen.width||point.y>Screen.height)throw new InvalidOperationException(name+" outside viewport at "+point+"; "+NativeBuildBindingsMenu.DescribeGeometry(page));}}
		// Checks the mode flag first, then forces a canvas layout so that visibility and rects
		// reflect the toggle. Each row's active state must match the catalog's visibility for that
		// mode, and only visible rows are checked for fit.
		void CheckPage(bool simple){if(BuildBindings.SimpleBuildEnabled!=simple)throw new InvalidOperationException("The Simple Build setting did not change");Canvas.ForceUpdateCanvases();foreach(var row in rows){var visible=BuildBindingCatalog.IsVisible(BuildBindingCatalog.Find(row.inputActionName),simple);if(row.gameObject.activeInHierarchy!=visible)throw new InvalidOperationException("Incorrect binding row visibility for "+row.inputActionName);if(visible)CheckViewport((RectTransform)row.transform,row.inputActionName);}}
		if(!setting.gameObject.activeInHierarchy||!setting.interactable)throw new InvalidOperationException("The Simple Build setting is unavailable from building bindings");CheckViewport((RectTransform)setting.transform,"Simple Build setting");
		var editSetting=page.GetComponentsInChildren<Button>(true).Single(button=>button.gameObject.name=="Fortnite Simple Edit setting");
		// The Simple Edit flag and its button label must both match the expected state, and both
		// setting buttons must still fit after the layout change.
		void CheckEdit(bool expected){if(BuildBindings.SimpleEditEnabled!=expected||editSetting.GetComponentInChildren<TMP_Text>(true).text!=(expected?"SIMPLE EDIT: ON":"SIMPLE EDIT: OFF"))throw new InvalidOperationException("Simple Edit changed with the building mode or showed the wrong state");CheckViewport((RectTransform)setting.transform,"Simple Build setting");CheckViewport((RectTransform)editSetting.transform,"Simple Edit setting");}
		if(!editSetting.gameObject.activeInHierarchy||!editSetting.interactable)throw new InvalidOperationException("The Simple Edit setting is unavailable from building bindings");CheckViewport((RectTransform)editSetting.transform,"Simple Edit setting");
		// Snapshots both mode flags, whether each preference key existed, the old edit value and
		// the map's overrides, so the finally block can put them back.
		var wasSimpleBuild=BuildBindings.SimpleBuildEnabled;var wasSimpleEdit=BuildBindings.SimpleEditEnabled;bool hadBuildPref=PlayerPrefs.HasKey("vellavan.peak.fortnitebuilding.simpleBuild");bool hadEditPref=PlayerPrefs.HasKey("vellavan.peak.fortnitebuilding.simpleEdit");int oldEditPref=PlayerPrefs.GetInt("vellavan.peak.fortnitebuilding.simpleEdit",0);var map=InputSystem.actions.FindActionMap("FortniteBuilding",true);var oldOverrides=map.SaveBindingOverridesAsJson();
		// Temporary T and Y overrides are set, then edit, build, edit and build are each clicked
		// once. After every click only the clicked mode may change, and its preference must read 1
		// or 0; with wasSimpleEdit false, the first click must store 1. Two clicks per toggle
		// return both modes to their start, and the overrides must survive.
		try{var place=BuildBindings.GetAction("Fortnite_Place");var simple=BuildBindings.GetAction("Fortnite_SimpleTraversal");place.ApplyBindingOverride("<Keyboard>/t");simple.ApplyBindingOverride("<Keyboard>/y");CheckPage(wasSimpleBuild);CheckEdit(wasSimpleEdit);editSetting.onClick.Invoke();CheckPage(wasSimpleBuild);CheckEdit(!wasSimpleEdit);if(PlayerPrefs.GetInt("vellavan.peak.fortnitebuilding.simpleEdit",-1)!=(!wasSimpleEdit?1:0))throw new InvalidOperationException("The Simple Edit toggle did not persist its value");setting.onClick.Invoke();CheckPage(!wasSimpleBuild);CheckEdit(!wasSimpleEdit);if(PlayerPrefs.GetInt("vellavan.peak.fortnitebuilding.simpleBuild",-1)!=(!wasSimpleBuild?1:0))throw new InvalidOperationException("The Simple Build toggle did not persist its value");editSetting.onClick.Invoke();CheckPage(!wasSimpleBuild);CheckEdit(wasSimpleEdit);setting.onClick.Invoke();CheckPage(wasSimpleBuild);if(place.bindings[0].overridePath!="<Keyboard>/t"||simple.bindings[0].overridePath!="<Keyboard>/y")throw new InvalidOperationException("Switching building controls did not preserve independent overrides");}
		finally{map.LoadBindingOverridesFromJson(oldOverrides);if(BuildBindings.SimpleBuildEnabled!=wasSimpleBuild)setting.onClick.Invoke();if(BuildBindings.SimpleEditEnabled!=wasSimpleEdit)editSetting.onClick.Invoke();if(!hadBuildPref)PlayerPrefs.DeleteKey("vellavan.peak.fortnitebuilding.simpleBuild");if(hadEditPref)PlayerPrefs.SetInt("vellavan.peak.fortnitebuilding.simpleEdit",oldEditPref);else PlayerPrefs.DeleteKey("vellavan.peak.fortnitebuilding.simpleEdit");PlayerPrefs.Save();}
		// Back must leave the building page and show the entry button and both settings on the
		// plain Controls page, each within the viewport. The finally block reopens the building
		// page, which Defaults requires.
		try{page.backButton.onClick.Invoke();var restored=page.GetComponentsInChildren<Button>(true).Single(button=>button.gameObject.name=="Fortnite Building controls menu");if(NativeBuildBindingsMenu.IsBuildingPage(page)||!restored.gameObject.activeInHierarchy||!setting.gameObject.activeInHierarchy||!editSetting.gameObject.activeInHierarchy)throw new InvalidOperationException("The native Controls page did not restore all building settings");Canvas.ForceUpdateCanvases();CheckViewport((RectTransform)restored.transform,"Fortnite Building controls entry");CheckViewport((RectTransform)setting.transform,"Simple Build setting on Controls");CheckViewport((RectTransform)editSetting.transform,"Simple Edit setting on Controls");}
		finally{NativeBuildBindingsMenu.OpenBuildingPage(page);}
		// A ScrollRect verticalNormalizedPosition of 0 is the bottom of the scroll range.
		var scroll=page.controlsMenuButtonsParent.GetComponentInParent<ScrollRect>();if(scroll!=null)scroll.verticalNormalizedPosition=0f;
		return"PASS native Controls section: normal and Simple Build binding pages fit the viewport, native reset/rebind buttons are retained, and independent Simple Build and Simple Edit toggles persist without changing either mode's overrides.";
	}
	internal static string Capture(){
		// The _saved guard keeps a second Capture from overwriting a snapshot that Restore has not
		// yet applied.
		if(_saved)throw new InvalidOperationException("Restore prior UI fixture first");var row=ToggleRow();if(row==null)throw new InvalidOperationException("Own toggle row unavailable");
		// _hadPrefs is stored apart from the value because GetString returns an empty string both
		// for a missing key and for an empty one. After the snapshot, the rebind button is clicked
		// to start the game's capture.
		_hadPrefs=PlayerPrefs.HasKey("rebinds");_prefs=PlayerPrefs.GetString("rebinds","");_own=InputSystem.actions.FindActionMap("FortniteBuilding",true).SaveBindingOverridesAsJson();_native=NativeOverrides();_saved=true;row.rebindButton.onClick.Invoke();
		return"Native own-row rebind capture opened; run binduicomplete";
	}
	internal static string Complete(){
		var page=UnityEngine.Object.FindObjectsByType<PauseMenuRebindKeyPage>(FindObjectsInactive.Include,FindObjectsSortMode.None).FirstOrDefault(p=>p.gameObject.activeInHierarchy);
		// inputAction is read with a null target, so it is a static field; rebindOperation is read
		// from the page instance.
		var action=AccessTools.Field(typeof(PauseMenuRebindKeyPage),"inputAction").GetValue(null)as InputAction;
		var op=page!=null?AccessTools.Field(typeof(PauseMenuRebindKeyPage),"rebindOperation").GetValue(page)as InputActionRebindingExtensions.RebindingOperation:null;
		// Fails unless a started capture targets the own toggle action and that action is disabled
		// while capture runs.
		if(page==null||action!=BuildBindings.GetAction("Fortnite_ToggleBuild")||op==null||!op.started||action.enabled)throw new InvalidOperationException("Native capture not active for own toggle");
		if(!page.promptText.text.Contains("Toggle build mode"))throw new InvalidOperationException("Native own prompt label incorrect: "+page.promptText.text);
		// Records the keys held now, so RestoreKeyboard can put that state back later.
		_keyboard=Keyboard.current;if(_keyboard==null)throw new InvalidOperationException("Keyboard unavailable");_keyboardState=new KeyboardState(_keyboard.allKeys.Where(k=>k.isPressed).Select(k=>k.keyCode).ToArray());
		// A release of all keys is queued before T, each followed by Update, so T arrives as a new
		// press rather than a key already held.
		_queuedInput=true;InputSystem.QueueStateEvent(_keyboard,new KeyboardState());InputSystem.Update();InputSystem.QueueStateEvent(_keyboard,new KeyboardState(Key.T));InputSystem.Update();
		return"Queued in-game keyboard T for native capture; run binduiverify after native match timing";
	}
	internal static string Verify(){
		// The rebind counts as committed when the first binding resolves to T. detail describes
		// the capture state for the failure message.
		var own=BuildBindings.GetAction("Fortnite_ToggleBuild");bool committed=own.bindings[0].effectivePath=="<Keyboard>/t";var page=UnityEngine.Object.FindObjectsByType<PauseMenuRebindKeyPage>(FindObjectsInactive.Include,FindObjectsSortMode.None).FirstOrDefault(p=>p.gameObject.activeInHierarchy);var op=page!=null?AccessTools.Field(typeof(PauseMenuRebindKeyPage),"rebindOperation").GetValue(page)as InputActionRebindingExtensions.RebindingOperation:null;string detail=op!=null?" started="+op.started+" completed="+op.completed+" candidates="+op.candidates.Count:" capturepageclosed";
		// After a commit, a second release and press of T must make BuildBindings.Pressed report
		// the action under its new key.
		if(committed&&_keyboard!=null&&_keyboard.added){InputSystem.QueueStateEvent(_keyboard,new KeyboardState());InputSystem.Update();InputSystem.QueueStateEvent(_keyboard,new KeyboardState(Key.T));InputSystem.Update();if(!BuildBindings.Pressed("Fortnite_ToggleBuild"))throw new InvalidOperationException("Rebound action did not report the new key press");}
		// The keyboard is restored before the commit check can throw, so a failure still leaves
		// the device in its earlier state.
		RestoreKeyboard();if(!committed)throw new InvalidOperationException("Native T capture not committed: "+own.bindings[0].effectivePath+detail);
		// The saved "rebinds" string must contain the T path, which shows the rebind was
		// persisted.
		if(!PlayerPrefs.GetString("rebinds","").Contains("<Keyboard>/t"))throw new InvalidOperationException("Native capture did not save override");return"PASS native rebind flow: own-row button, correct prompt/capture, in-game T captured and saved; restore fixture next";
	}
	/// <summary>
	/// Serializes the id and override path, processors and interactions of every binding on non-own
	/// actions, one binding per line, so ConfirmDefaults can compare snapshots as plain strings.
	/// </summary>
	static string NativeOverrides()=>string.Join("\n",InputSystem.actions.Where(a=>!BuildBindings.IsOwnAction(a.name)).SelectMany(a=>a.bindings).Select(b=>b.id+"|"+b.overridePath+"|"+b.overrideProcessors+"|"+b.overrideInteractions));
	internal static string Defaults(){
		// Needs the Capture snapshot and the building page; restore-all must open a modal.
		if(!_saved)throw new InvalidOperationException("Capture fixture must snapshot settings first");var page=Page();if(page==null||!NativeBuildBindingsMenu.IsBuildingPage(page))throw new InvalidOperationException("Building controls not active after capture");page.restoreAllButton.onClick.Invoke();
		if(!Zorro.UI.Modal.Modal.IsOpen)throw new InvalidOperationException("Native defaults confirmation did not open");return"Native building defaults confirmation opened; run binduiconfirmdefaults";
	}
	internal static string ConfirmDefaults(){
		// Only active buttons outside the Controls page count, so the page's own restore button is
		// skipped and the modal's trimmed "RESTORE DEFAULTS" button is clicked.
		if(!_saved||!Zorro.UI.Modal.Modal.IsOpen)throw new InvalidOperationException("Defaults fixture not active");var buttons=UnityEngine.Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude,FindObjectsSortMode.None);var button=buttons.FirstOrDefault(b=>b.GetComponentInParent<PauseMenuControlsPage>()==null&&b.GetComponentsInChildren<TMP_Text>(true).Any(t=>t.text.Trim()=="RESTORE DEFAULTS"));if(button==null)throw new InvalidOperationException("Native modal restore button unavailable");button.onClick.Invoke();
		// After confirming, no binding on any own action may keep an override.
		if(BuildBindings.Definitions.Any(d=>BuildBindings.GetAction(d.ActionName).bindings.Any(b=>b.hasOverrides)))throw new InvalidOperationException("Own defaults retained overrides");
		// Native overrides must equal the Capture snapshot string exactly.
		if(NativeOverrides()!=_native)throw new InvalidOperationException("Own defaults changed native controls");return"PASS native building defaults confirmation/reset; all own overrides cleared, native controls preserved";
	}
	/// <summary>
	/// The recorded key state is reapplied only if synthetic input was queued and the device is
	/// still added; the flag and device reference are always cleared.
	/// </summary>
	static void RestoreKeyboard(){if(_queuedInput&&_keyboard!=null&&_keyboard.added){InputSystem.QueueStateEvent(_keyboard,_keyboardState);InputSystem.Update();}_queuedInput=false;_keyboard=null;}
	internal static string Restore(){
		// Without a snapshot this only reports and does nothing. It cancels any running own
		// capture, then resets the toggle row if it is shown.
		if(!_saved)return"No native keybind UI fixture to restore";RestoreKeyboard();BuildBindings.CancelOwnedCapture();var row=ToggleRow();if(row!=null)row.resetButton.onClick.Invoke();
		var map=InputSystem.actions.FindActionMap("FortniteBuilding",true);
		// The map is disabled while its overrides are loaded and enabled again only if it was
		// enabled before. "rebinds" is restored, or deleted if it did not exist at Capture.
		var enabled=map.enabled;map.Disable();map.LoadBindingOverridesFromJson(_own);if(enabled)map.Enable();if(_hadPrefs)PlayerPrefs.SetString("rebinds",_prefs);else PlayerPrefs.DeleteKey("rebinds");
		// Clearing _saved lets a new Capture run.
		PlayerPrefs.Save();_saved=false;return"Native keybind UI fixture restored original settings";
	}
}
