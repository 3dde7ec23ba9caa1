// Stand-in for the game's character components (input, items, movement, ragdoll, animations, balloons, body hider, interaction): plain state; see README.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

public partial class CharacterInput : MonoBehaviour
{
    public static InputAction action_move, action_look, action_jump, action_sprint, action_usePrimary, action_useSecondary,
        action_interact, action_drop, action_scroll, action_scrollBackward, action_scrollForward, action_selectSlotForward,
        action_selectSlotBackward, action_unselectSlot, action_selectBackpack, action_emote, action_ping, push_to_talk,
        action_crouch, action_crouchToggle, action_pause, action_sprintToggle;
    public static InputAction[] hotbarActions;

    public Vector2 movementInput, lookInput;
    public float scrollInput;
    public bool jumpWasPressed, jumpIsPressed, sprintIsPressed, sprintWasPressed, sprintToggleIsPressed, sprintToggleWasPressed;
    public bool usePrimaryIsPressed, usePrimaryWasPressed, usePrimaryWasReleased;
    public bool useSecondaryIsPressed, useSecondaryWasPressed, useSecondaryWasReleased;
    public bool interactIsPressed, interactWasPressed, interactWasReleased;
    public bool dropIsPressed, dropWasPressed, dropWasReleased;
    public bool scrollBackwardIsPressed, scrollBackwardWasPressed, scrollForwardIsPressed, scrollForwardWasPressed;
    public bool selectSlotForwardWasPressed, selectSlotBackwardWasPressed, unselectSlotWasPressed, selectBackpackWasPressed;
    public bool emoteIsPressed, pingWasPressed, pushToTalkPressed, crouchIsPressed, crouchWasPressed, crouchToggleWasPressed;
    public bool pauseWasPressed;
    public bool itemSwitchBlocked;

    /// <summary>The game's default keyboard and mouse controls, as the "Player" map of its input asset.</summary>
    private static readonly (string Name, string Type, string[] Paths)[] GameControls =
    {
        ("Move", "Value", null), ("Look", "Value", new[] { "<Mouse>/delta" }), ("Jump", "Button", new[] { "<Keyboard>/space" }),
        ("Sprint", "Button", new[] { "<Keyboard>/leftShift" }), ("SprintToggle", "Button", new[] { "<Keyboard>/capsLock" }), ("UsePrimary", "Button", new[] { "<Mouse>/leftButton" }),
        ("UseSecondary", "Button", new[] { "<Mouse>/rightButton" }), ("Interact", "Button", new[] { "<Keyboard>/e" }),
        ("Drop", "Button", new[] { "<Keyboard>/q" }), ("Scroll", "Value", new[] { "<Mouse>/scroll/y" }),
        ("ScrollBackward", "Button", new[] { "<Keyboard>/leftBracket" }), ("ScrollForward", "Button", new[] { "<Keyboard>/rightBracket" }),
        ("SelectSlotForward", "Button", new[] { "<Keyboard>/tab" }), ("SelectSlotBackward", "Button", new[] { "<Keyboard>/backquote" }),
        ("UnselectSlot", "Button", new[] { "<Keyboard>/x" }), ("SelectBackpack", "Button", new[] { "<Keyboard>/4" }),
        ("Emote", "Button", new[] { "<Keyboard>/r" }), ("Ping", "Button", new[] { "<Mouse>/middleButton" }),
        ("PushToTalk", "Button", new[] { "<Keyboard>/v" }), ("Crouch", "Button", new[] { "<Keyboard>/leftCtrl" }),
        ("CrouchToggle", "Button", new[] { "<Keyboard>/c" }), ("Pause", "Button", new[] { "<Keyboard>/escape" }),
        ("Hotbar1", "Button", new[] { "<Keyboard>/1" }), ("Hotbar2", "Button", new[] { "<Keyboard>/2" }), ("Hotbar3", "Button", new[] { "<Keyboard>/3" }),
    };

    /// <summary>Adds the game's "Player" map to the global input asset (made if there is none) and reads its actions.</summary>
    public static void EnsureGameActions()
    {
        InputActionAsset asset = InputSystem.actions;
        if (asset == null) InputSystem.actions = asset = ScriptableObject.CreateInstance<InputActionAsset>();
        InputActionMap map = asset.FindActionMap("Player");
        if (map == null)
        {
            var actions = new List<string>();
            var bindings = new List<string>();
            foreach (var (name, type, paths) in GameControls)
            {
                actions.Add("{\"name\":\"" + name + "\",\"type\":\"" + type + "\"}");
                if (paths != null) foreach (string path in paths) bindings.Add("{\"path\":\"" + path + "\",\"action\":\"" + name + "\"}");
            }
            bindings.Add("{\"name\":\"WASD\",\"path\":\"2DVector\",\"action\":\"Move\",\"isComposite\":true}");
            foreach (var (part, key) in new[] { ("up", "w"), ("down", "s"), ("left", "a"), ("right", "d") })
                bindings.Add("{\"name\":\"" + part + "\",\"path\":\"<Keyboard>/" + key + "\",\"action\":\"Move\",\"isPartOfComposite\":true}");
            string json = "{\"maps\":[{\"name\":\"Player\",\"actions\":[" + string.Join(",", actions) + "],\"bindings\":[" + string.Join(",", bindings) + "]}]}";
            map = InputActionMap.FromJson(json)[0];
            var enabled = new List<InputActionMap>();
            foreach (InputActionMap other in asset.actionMaps) if (other.enabled) { enabled.Add(other); other.Disable(); }
            asset.AddActionMap(map);
            foreach (InputActionMap other in enabled) other.Enable();
            map.Enable();
        }
        action_move = map.FindAction("Move"); action_look = map.FindAction("Look"); action_jump = map.FindAction("Jump");
        action_sprint = map.FindAction("Sprint"); action_usePrimary = map.FindAction("UsePrimary"); action_useSecondary = map.FindAction("UseSecondary");
        action_interact = map.FindAction("Interact"); action_drop = map.FindAction("Drop"); action_scroll = map.FindAction("Scroll");
        action_scrollBackward = map.FindAction("ScrollBackward"); action_scrollForward = map.FindAction("ScrollForward");
        action_selectSlotForward = map.FindAction("SelectSlotForward"); action_selectSlotBackward = map.FindAction("SelectSlotBackward");
        action_unselectSlot = map.FindAction("UnselectSlot"); action_selectBackpack = map.FindAction("SelectBackpack");
        action_emote = map.FindAction("Emote"); action_ping = map.FindAction("Ping"); push_to_talk = map.FindAction("PushToTalk");
        action_crouch = map.FindAction("Crouch"); action_crouchToggle = map.FindAction("CrouchToggle"); action_pause = map.FindAction("Pause");
        action_sprintToggle = map.FindAction("SprintToggle");
        hotbarActions = new[] { map.FindAction("Hotbar1"), map.FindAction("Hotbar2"), map.FindAction("Hotbar3") };
    }

    private void Awake() { if (action_move == null) EnsureGameActions(); }

    private void Update()
    {
        if (GetComponent<Character>() is { } character && character.IsLocal) Sample();
    }

    /// <summary>Reads this frame's values from the game's input actions.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample()
    {
        movementInput = Read2(action_move);
        lookInput = Read2(action_look);
        scrollInput = action_scroll != null ? action_scroll.ReadValue<float>() : 0f;
        jumpIsPressed = Held(action_jump); jumpWasPressed = Pressed(action_jump);
        sprintIsPressed = Held(action_sprint); sprintWasPressed = Pressed(action_sprint);
        sprintToggleIsPressed = Held(action_sprintToggle); sprintToggleWasPressed = Pressed(action_sprintToggle);
        usePrimaryIsPressed = Held(action_usePrimary); usePrimaryWasPressed = Pressed(action_usePrimary); usePrimaryWasReleased = Released(action_usePrimary);
        useSecondaryIsPressed = Held(action_useSecondary); useSecondaryWasPressed = Pressed(action_useSecondary); useSecondaryWasReleased = Released(action_useSecondary);
        interactIsPressed = Held(action_interact); interactWasPressed = Pressed(action_interact); interactWasReleased = Released(action_interact);
        dropIsPressed = Held(action_drop); dropWasPressed = Pressed(action_drop); dropWasReleased = Released(action_drop);
        scrollBackwardIsPressed = Held(action_scrollBackward); scrollBackwardWasPressed = Pressed(action_scrollBackward);
        scrollForwardIsPressed = Held(action_scrollForward); scrollForwardWasPressed = Pressed(action_scrollForward);
        selectSlotForwardWasPressed = Pressed(action_selectSlotForward);
        selectSlotBackwardWasPressed = Pressed(action_selectSlotBackward);
        unselectSlotWasPressed = Pressed(action_unselectSlot);
        selectBackpackWasPressed = Pressed(action_selectBackpack);
        emoteIsPressed = Held(action_emote); pingWasPressed = Pressed(action_ping);
        pushToTalkPressed = Held(push_to_talk);
        crouchIsPressed = Held(action_crouch); crouchWasPressed = Pressed(action_crouch);
        crouchToggleWasPressed = Pressed(action_crouchToggle);
        pauseWasPressed = Pressed(action_pause);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HotbarKeyWasPressed(int index) => hotbarActions != null && index >= 0 && index < hotbarActions.Length && Pressed(hotbarActions[index]);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HotbarKeyIsPressed(int index) => hotbarActions != null && index >= 0 && index < hotbarActions.Length && Held(hotbarActions[index]);

    private static Vector2 Read2(InputAction action) => action != null ? action.ReadValue<Vector2>() : Vector2.zero;
    private static bool Held(InputAction action) => action != null && action.IsPressed();
    private static bool Pressed(InputAction action) => action != null && action.WasPressedThisFrame();
    private static bool Released(InputAction action) => action != null && action.WasReleasedThisFrame();
}

public partial class CharacterItems : MonoBehaviourPun
{
    private Character character;
    private bool pressedDrop;
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None;
    public float lastEquippedSlotTime;
    public float throwChargeLevel;
    public bool isChargingThrow;
    public float maxThrowForce = 20f;

    private void Awake() => character = GetComponent<Character>();

    private void Update()
    {
        if (character == null || !character.IsLocal) return;
        DoSwitching();
        DoUsing();
        DoDropping();
        UpdateClimbingSpikeUse();
    }

    /// <summary>Hotbar keys select their slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoSwitching()
    {
        var input = character.input;
        if (input == null || input.itemSwitchBlocked) return;
        for (int i = 0; CharacterInput.hotbarActions != null && i < CharacterInput.hotbarActions.Length; i++)
            if (input.HotbarKeyWasPressed(i)) EquipSlot(Optionable<byte>.Some((byte)i));
        if (input.unselectSlotWasPressed) EquipSlot(Optionable<byte>.None);
    }

    /// <summary>Primary and secondary use of the held item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoUsing()
    {
        Item item = character.data.currentItem;
        if (item == null || character.input == null) return;
        if (character.input.usePrimaryWasPressed) item.StartUsePrimary();
        if (character.input.usePrimaryWasReleased) item.CancelUsePrimary();
        if (character.input.useSecondaryWasPressed) item.StartUseSecondary();
        if (character.input.useSecondaryWasReleased) item.CancelUseSecondary();
    }

    /// <summary>Holding drop charges a throw; releasing it drops the held item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoDropping()
    {
        var input = character.input;
        if (input == null) return;
        if (input.dropWasPressed && character.data.currentItem != null) { pressedDrop = true; isChargingThrow = true; throwChargeLevel = 0f; }
        if (pressedDrop && input.dropIsPressed) throwChargeLevel = Mathf.Clamp01(throwChargeLevel + Time.deltaTime);
        if (!pressedDrop || !input.dropWasReleased) return;
        pressedDrop = false; isChargingThrow = false;
        Item item = character.data.currentItem;
        if (item != null && currentSelectedSlot.IsSome && character.player != null)
        {
            ItemSlot slot = character.player.GetItemSlot(currentSelectedSlot.Value);
            photonView.RPC(nameof(DropItemRpc), RpcTarget.All, throwChargeLevel, currentSelectedSlot.Value,
                item.transform.position, Vector3.zero, item.transform.rotation, slot?.data, false);
        }
        throwChargeLevel = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateClimbingSpikeUse() { }

    /// <summary>Selects a slot: the held item is put away and the slot's item, if any, is spawned in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipSlot(Optionable<byte> slotID)
    {
        currentSelectedSlot = slotID;
        lastEquippedSlotTime = Time.time;
        Unequip();
        ItemSlot slot = slotID.IsSome && character.player != null ? character.player.GetItemSlot(slotID.Value) : null;
        if (slot == null || slot.IsEmpty()) return;
        GameObject held = Item.NetworkClone(slot.prefab.gameObject, character.Center, character.transform.rotation);
        Item item = held.GetComponent<Item>();
        item.data = slot.data;
        item.SetState(ItemState.Held, character);
        character.data.currentItem = item;
    }

    [PunRPC]
    public void EquipSlotRpc(int slotID, int objectViewID)
    {
        if (slotID < 0) { Unequip(); return; }
        currentSelectedSlot = Optionable<byte>.Some((byte)slotID);
    }

    private void Unequip()
    {
        Item current = character.data.currentItem;
        character.data.currentItem = null;
        if (current != null) { current.SetState(ItemState.Inactive, null); Destroy(current.gameObject); }
    }

    /// <summary>Drops the item of a slot into the world at spawnPos with the given velocity and throw charge.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItemRpc(float throwCharge, byte slotID, Vector3 spawnPos, Vector3 velocity, Quaternion rotation, ItemInstanceData itemInstanceData, bool cacheToDroppedItems)
    {
        ItemSlot slot = character.player != null ? character.player.GetItemSlot(slotID) : null;
        if (slot == null || slot.IsEmpty()) return;
        Item prefab = slot.prefab;
        if (currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID) { Unequip(); currentSelectedSlot = Optionable<byte>.None; }
        character.player.EmptySlot(Optionable<byte>.Some(slotID), true);
        Item dropped = Item.NetworkClone(prefab.gameObject, spawnPos, rotation).GetComponent<Item>();
        dropped.lastThrownCharacter = character;
        dropped.lastThrownTime = Time.time;
        dropped.SetState(ItemState.Ground, null);
        if (dropped.rig != null)
            dropped.rig.linearVelocity = velocity + character.data.lookDirection * (throwCharge * maxThrowForce);
        dropped.SetItemInstanceDataRPC(itemInstanceData ?? new ItemInstanceData(Guid.NewGuid()));
        if (throwCharge > 0f) foreach (Peak.WarpOnThrow warp in dropped.GetComponents<Peak.WarpOnThrow>()) warp.OnItemThrown();
    }

    /// <summary>Drops the item of a slot at spawnPosition without a throw.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItemFromSlotRPC(byte slotID, Vector3 spawnPosition)
    {
        ItemSlot slot = character.player != null ? character.player.GetItemSlot(slotID) : null;
        if (slot == null || slot.IsEmpty()) return;
        DropItemRpc(0f, slotID, spawnPosition, Vector3.zero, Quaternion.identity, slot.data, false);
    }

    /// <summary>The master accepted a pickup into slotID; an empty hand equips it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPickupAccepted(byte slotID)
    {
        if (character.data.currentItem == null && slotID != 3) EquipSlot(Optionable<byte>.Some(slotID));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetItemHoldForward(Item item) => character.data.lookDirection;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetItemHoldUp(Item item) => character.data.lookDirection_Up;

    [PunRPC]
    public void RefreshAllCharacterCarryWeightRPC() { }

    public void DeleteMyBackpack() { if (character.player != null) character.player.backpackSlot.EmptyOut(); }
}

/// <summary>Walks the character on the colliders below it: input moves it along its yaw, gravity pulls it down to the ground it stands on.</summary>
public partial class CharacterMovement : MonoBehaviour
{
    private Character character;
    public float movementSpeed = 4f, jumpImpulse = 5f, groundReach = 0.05f;
    private float _verticalVelocity;
    private readonly RaycastHit[] _hits = new RaycastHit[32];
    public float balloonFloatMultiplier;
    public bool rocketLit, rocketActive;
    public float rocketTime;

    private void Awake() => character = GetComponent<Character>();

    private void FixedUpdate()
    {
        CharacterData data = character != null ? character.data : null;
        if (data == null || character.warping || data.dead || data.isKinecmatic) return;
        float dt = Time.fixedDeltaTime;
        Vector3 before = transform.position;
        Vector2 move = character.input != null && !data.passedOut ? character.input.movementInput : Vector2.zero;
        if (move.sqrMagnitude > 1f) move = move.normalized;
        Quaternion yaw = Quaternion.Euler(0f, data.lookValues.x, 0f);
        Vector3 step = yaw * new Vector3(move.x, 0f, move.y) * (movementSpeed * dt);
        if (data.isGrounded && character.input != null && character.input.jumpWasPressed && data.jumpsRemaining > 0)
        {
            _verticalVelocity = jumpImpulse; data.isJumping = true; data.sinceJump = 0f; data.jumpsRemaining--;
        }
        _verticalVelocity += Physics.gravity.y * (1f - balloonFloatMultiplier) * dt;
        Vector3 next = before + step + Vector3.up * (_verticalVelocity * dt);
        // The ground is the nearest solid collider under the feet that is not part of this character.
        bool grounded = false;
        float reach = Mathf.Max(0f, -_verticalVelocity * dt) + groundReach;
        Vector3 origin = next + Vector3.up * CharacterBody.CenterHeight;
        int count = Physics.RaycastNonAlloc(new Ray(origin, Vector3.down), _hits, CharacterBody.CenterHeight + reach, ~(1 << LayerNames.Character), QueryTriggerInteraction.Ignore);
        float best = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
            if (_hits[i].collider != null && !_hits[i].collider.transform.IsChildOf(transform) && _hits[i].distance < best) best = _hits[i].distance;
        if (_verticalVelocity <= 0f && best < float.PositiveInfinity)
        {
            next.y = origin.y - best;
            grounded = true;
            _verticalVelocity = 0f;
        }
        transform.position = next;
        Jetpack(dt);
        data.isGrounded = grounded;
        if (grounded) { data.sinceGrounded = 0f; data.isJumping = false; data.jumpsRemaining = 1; data.fallSeconds = 0f; }
        else { data.sinceGrounded += dt; if (_verticalVelocity < 0f) data.fallSeconds += dt; }
        data.sinceJump += dt;
        Vector3 velocity = (next - before) / dt;
        data.avarageVelocity = Vector3.Lerp(data.avarageVelocity, velocity, 0.5f);
    }

    /// <summary>
    /// A worn jetpack (not the one in hand) thrusts while jump is held and fuel is left: the fuel drains, the
    /// character climbs, and every client is told the fuel left; on release the thrust stops.
    /// </summary>
    private void Jetpack(float dt)
    {
        BackpackSlot slot = character.player != null ? character.player.backpackSlot : null;
        Peak.Jetpack jetpack = character.refs.backpackHandler != null ? character.refs.backpackHandler.jetpack : null;
        Zorro.Core.Optionable<byte> selected = character.refs.items.currentSelectedSlot;
        if (jetpack == null || slot == null || slot.IsEmpty() || slot.backpackType != BackpackSlot.BackpackType.Jetpack
            || (selected.IsSome && selected.Value == slot.itemSlotID) || character.input == null) return;
        if (!slot.data.TryGetDataEntry(DataEntryKey.FuelInventory, out FloatItemData fuel)) return;
        if (character.input.jumpIsPressed && fuel.Value > 0f)
        {
            fuel.Value = Mathf.Max(0f, fuel.Value - jetpackDrain * dt);
            _verticalVelocity = jetpackSpeed;
            character.photonView.RPC(nameof(JetpackRPC), RpcTarget.All, fuel.Value);
        }
        else jetpack.SetThrust(false);
    }
    public float jetpackDrain = 10f, jetpackSpeed = 3f;

    /// <summary>The worn jetpack thrusts while it has fuel.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JetpackRPC(float fuel)
    {
        Peak.Jetpack jetpack = character?.refs.backpackHandler != null ? character.refs.backpackHandler.jetpack : null;
        if (jetpack != null) jetpack.SetThrust(fuel > 0f);
    }

    public void ApplyParasolDrag(float amount, float xzDrag, bool fromRPC) { }
}

public partial class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new List<Bodypart>();
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();

    internal void Collect()
    {
        partList.Clear(); partDict.Clear();
        foreach (Bodypart part in GetComponentsInChildren<Bodypart>(true))
        {
            partList.Add(part);
            partDict.TryAdd(part.partType, part);
        }
    }

    private static readonly Dictionary<Collider, Character> ColliderOwners = new Dictionary<Collider, Character>();

    /// <summary>The character whose body part owns the collider.</summary>
    public static bool TryGetCharacterFromCollider(Collider collider, out Character character)
    {
        character = null;
        if (collider == null) return false;
        if (!ColliderOwners.TryGetValue(collider, out character) || character == null)
        {
            Bodypart part = collider.GetComponentInParent<Bodypart>();
            character = part != null ? part.GetComponentInParent<Character>() : null;
            if (character != null) ColliderOwners[collider] = character;
        }
        return character != null;
    }

    private void LateUpdate() => RotateCharacter();

    /// <summary>Turns the body to the look yaw.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RotateCharacter()
    {
        Character character = GetComponent<Character>();
        if (character?.data == null) return;
        transform.rotation = Quaternion.Euler(0f, character.data.lookValues.x, 0f);
    }

    public void MoveAllRigsInDirection(Vector3 delta)
    {
        foreach (Bodypart part in partList) if (part != null && part.Rig != null) part.Rig.position += delta;
    }

    public void HaltBodyVelocity(bool includeAngular = true)
    {
        foreach (Bodypart part in partList)
        {
            if (part == null || part.Rig == null) continue;
            part.Rig.linearVelocity = Vector3.zero;
            if (includeAngular) part.Rig.angularVelocity = Vector3.zero;
        }
    }
}

public partial class CharacterAnimations : MonoBehaviour
{
    private void Update() { ConfigureIK(); HandleIK(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ConfigureIK() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleIK() { }
}

public partial class CharacterBalloons : MonoBehaviour
{
    public SFX_Instance[] balloonTie = new SFX_Instance[0];
    public float balloonFloatAmount = 0.25f, extraFloatUpwardMultiplier = 1f, lowGravFloatAmount = 0.25f;
    public int currentBalloonCount => tiedBalloons.Count;
    public GameObject popParticle;
    private List<TiedBalloon> tiedBalloons = new List<TiedBalloon>();

    public void TieBalloon(TiedBalloon balloon) { if (!tiedBalloons.Contains(balloon)) tiedBalloons.Add(balloon); }

    /// <summary>Unties a balloon: the pop effect spawns where it was and the balloon is destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveBalloon(TiedBalloon balloon)
    {
        tiedBalloons.Remove(balloon);
        if (balloon == null) return;
        if (popParticle != null) Instantiate(popParticle, balloon.transform.position, Quaternion.identity);
        Destroy(balloon.gameObject);
    }
}

public partial class HideTheBody : MonoBehaviour
{
    private bool isShowing = true;
    public SkinnedMeshRenderer body;
    public Renderer headRend, sash, medal;
    public Renderer[] costumes = new Renderer[0];
    public GameObject face, shadowCaster, shadowCasterHat;
    public CustomizationRefs refs;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    private void Toggle(bool show)
    {
        isShowing = show;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = show;
    }
}

public partial class Interaction : MonoBehaviour
{
    public static Interaction instance;
    public IInteractible currentHovered;
    public IInteractible currentHeldInteractible;
    public float distance = 3f;
    public float currentConstantInteractableTime, currentInteractableHeldTime;

    private void Awake() => instance = this;

    /// <summary>The interactible that the main camera's forward ray hits within distance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoInteractableRaycasts(out IInteractible interactableResult, float distance = 3f, bool checkValidity = true)
    {
        interactableResult = null;
        if (MainCamera.instance == null) return;
        Transform cam = MainCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, distance, ~0, QueryTriggerInteraction.Collide)) return;
        interactableResult = hit.collider.GetComponentInParent<IInteractible>();
    }

    /// <summary>Interacts with the given interactible as the local character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoInteraction(IInteractible interactable)
    {
        if (interactable != null && Character.localCharacter != null) interactable.Interact(Character.localCharacter);
    }
}
