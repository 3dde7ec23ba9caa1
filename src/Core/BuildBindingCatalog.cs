/*
 * Declares the input actions of the building controls as a fixed table of name, label, default
 * binding path and context bitmask, and answers queries over it. Find scans the table by exact
 * name. Overlaps uses Find to tell whether two actions share any context bit, and IsVisible
 * filters an action by the current build family using only the Build and SimpleBuild bits.
 * StableId turns a kind and a name into a repeatable Guid by hashing. The table is built once in a
 * static field and handed out only through a read-only wrapper.
 */
namespace PeakFortnite.Core
{
    using System.Collections.Generic;
    using System;
    using System.Text;
    using System.Security.Cryptography;

    /// <summary>Immutable input-action definition.</summary>
    public sealed class BuildBindingDefinition
    {
        /// <summary>
        /// Key that Find matches with ordinal string equality.
        /// </summary>
        public readonly string ActionName;
        public readonly string DisplayName;
        /// <summary>
        /// Binding path, written as a device name in angle brackets followed by a control name.
        /// </summary>
        public readonly string DefaultPath;
        /// <summary>Bitmask of <see cref="BuildBindingCatalog"/> context flags.</summary>
        public readonly int ContextMask;

        /// <summary>
        /// Stores the arguments as given, without validation.
        /// </summary>
        public BuildBindingDefinition(string name, string label, string path, int context)
        {
            ActionName = name;
            DisplayName = label;
            DefaultPath = path;
            ContextMask = context;
        }
    }
    /// <summary>Input action names, default bindings and context flags.</summary>
    public static class BuildBindingCatalog
    {
        public const string MapName = "FortniteBuilding";
        public const string ToggleBuilder = "Fortnite_ToggleBuild";
        public const string Pickaxe = "Fortnite_Pickaxe";
        public const string PickaxeAlt = "Fortnite_PickaxeAlternate";
        public const string Camera = "Fortnite_Camera";
        public const string Wall = "Fortnite_Wall";
        public const string WallAlt = "Fortnite_WallAlternate";
        public const string Floor = "Fortnite_Floor";
        public const string FloorAlt = "Fortnite_FloorAlternate";
        public const string Ramp = "Fortnite_Ramp";
        public const string RampAlt = "Fortnite_RampAlternate";
        public const string Roof = "Fortnite_Roof";
        public const string RoofAlt = "Fortnite_RoofAlternate";
        public const string Place = "Fortnite_Place";
        public const string Swing = "Fortnite_Swing";
        public const string Edit = "Fortnite_Edit";
        public const string ConfirmEdit = "Fortnite_ConfirmEdit";
        public const string EditSelect = "Fortnite_EditSelect";
        public const string ResetEdit = "Fortnite_ResetEdit";
        public const string CancelEdit = "Fortnite_CancelEdit";
        public const string Rotate = "Fortnite_Rotate";
        public const string Material = "Fortnite_Material";
        public const string Repair = "Fortnite_Repair";
        public const string Remove = "Fortnite_Remove";
        public const string SimpleTraversal = "Fortnite_SimpleTraversal";
        public const string SimpleWall = "Fortnite_SimpleWall";
        public const string SimpleMaterial = "Fortnite_SimpleMaterial";

        /// <summary>
        /// The context flags are distinct powers of two, so one mask can hold several contexts at
        /// once; All is 31.
        /// </summary>
        public const int Outside = 1;
        public const int Build = 2;
        public const int Editing = 4;
        public const int PickaxeMode = 8;
        public const int SimpleBuild = 16;
        /// <summary>
        /// BuildingModes (18) groups the two structure-building families that IsVisible chooses
        /// between.
        /// </summary>
        public const int BuildingModes = Build | SimpleBuild;
        public const int All = Outside | Build | Editing | PickaxeMode | SimpleBuild;

        /// <summary>
        /// Several actions share a key or button. Left mouse is used in Build, SimpleBuild,
        /// PickaxeMode and Editing; right mouse in SimpleBuild and Editing; r for ResetEdit and
        /// Rotate; and v for Roof and SimpleMaterial. The masks within each shared group are
        /// disjoint, so one input maps to one action per context.
        /// </summary>
        private static readonly BuildBindingDefinition[] Items =
        {
            new BuildBindingDefinition(ToggleBuilder, "Toggle build mode", "<Keyboard>/b", All),
            new BuildBindingDefinition(Pickaxe, "Equip pickaxe", "<Keyboard>/5", All),
            new BuildBindingDefinition(PickaxeAlt, "Equip pickaxe (alternate)", "<Keyboard>/p", All),
            new BuildBindingDefinition(Camera, "Toggle tool camera", "<Keyboard>/f5", Build | Editing | PickaxeMode | SimpleBuild),
            new BuildBindingDefinition(Wall, "Wall", "<Keyboard>/z", Build),
            new BuildBindingDefinition(WallAlt, "Wall (alternate)", "<Keyboard>/1", Build),
            new BuildBindingDefinition(Floor, "Floor", "<Keyboard>/x", Build),
            new BuildBindingDefinition(FloorAlt, "Floor (alternate)", "<Keyboard>/2", Build),
            new BuildBindingDefinition(Ramp, "Ramp", "<Keyboard>/c", Build),
            new BuildBindingDefinition(RampAlt, "Ramp (alternate)", "<Keyboard>/3", Build),
            new BuildBindingDefinition(Roof, "Cone", "<Keyboard>/v", Build),
            new BuildBindingDefinition(RoofAlt, "Cone (alternate)", "<Keyboard>/4", Build),
            new BuildBindingDefinition(Place, "Place structure", "<Mouse>/leftButton", Build),
            new BuildBindingDefinition(SimpleTraversal, "Place ramp or floor", "<Mouse>/leftButton", SimpleBuild),
            new BuildBindingDefinition(SimpleWall, "Place wall", "<Mouse>/rightButton", SimpleBuild),
            new BuildBindingDefinition(Swing, "Swing pickaxe", "<Mouse>/leftButton", PickaxeMode),
            new BuildBindingDefinition(Edit, "Edit / confirm edit", "<Keyboard>/f", All),
            new BuildBindingDefinition(ConfirmEdit, "Confirm edit (alternate)", "<Keyboard>/enter", Editing),
            new BuildBindingDefinition(EditSelect, "Select edit cells", "<Mouse>/leftButton", Editing),
            new BuildBindingDefinition(ResetEdit, "Reset edit", "<Keyboard>/r", Editing),
            new BuildBindingDefinition(CancelEdit, "Cancel edit", "<Mouse>/rightButton", Editing),
            new BuildBindingDefinition(Rotate, "Rotate structure", "<Keyboard>/r", BuildingModes),
            new BuildBindingDefinition(Material, "Change material", "<Keyboard>/m", Build),
            new BuildBindingDefinition(SimpleMaterial, "Change material", "<Keyboard>/v", SimpleBuild),
            new BuildBindingDefinition(Repair, "Repair structure", "<Keyboard>/h", BuildingModes),
            new BuildBindingDefinition(Remove, "Remove structure (creative)", "<Keyboard>/delete", BuildingModes)
        };

        /// <summary>
        /// Array.AsReadOnly wraps the same private array, so callers can read entries but not
        /// replace them.
        /// </summary>
        public static IReadOnlyList<BuildBindingDefinition> Definitions { get; } =
            Array.AsReadOnly(Items);

        /// <summary>Deterministic identity derived from a kind and a name.</summary>
        public static Guid StableId(string kind, string name)
        {
            // Hashes the UTF-8 text of a fixed prefix, the kind and the name, joined by slashes,
            // with SHA-256. The same pair always yields the same Guid across runs.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] value = sha.ComputeHash(
                    Encoding.UTF8.GetBytes("vellavan.peak.fortnitebuilding.bind.v1/" + kind + "/" + name));
                byte[] half = new byte[16];
                // Only the first 16 of the 32 digest bytes are kept, and they are handed to the
                // Guid constructor in order.
                Array.Copy(value, half, 16);
                return new Guid(half);
            }
        }

        public static BuildBindingDefinition Find(string name)
        {
            // Linear scan in table order: the first match wins, and null means the name is
            // unknown.
            foreach (BuildBindingDefinition item in Items)
            {
                if (item.ActionName == name) { return item; }
            }
            return null;
        }

        /// <summary>Returns whether a definition belongs to the current build family.</summary>
        public static bool IsVisible(BuildBindingDefinition action, bool simpleBuild)
        {
            // Only the Build and SimpleBuild bits matter here. Actions with neither bit, such as
            // ConfirmEdit (mask 4), show in both families.
            int structureModes = action.ContextMask & BuildingModes;
            // Otherwise the action must carry the current family's bit. Wall (2) shows only when
            // simpleBuild is false, SimpleWall (16) only when it is true, and Rotate (18) in both.
            return structureModes == 0 || (structureModes & (simpleBuild ? SimpleBuild : Build)) != 0;
        }

        public static bool Overlaps(string a, string b)
        {
            BuildBindingDefinition left = Find(a);
            BuildBindingDefinition right = Find(b);
            // Unknown names give false. For example, Place (2) and Swing (8) share the left mouse
            // button but no context, so they do not overlap, while Edit (31) overlaps every action
            // in the table.
            return left != null && right != null && (left.ContextMask & right.ContextMask) != 0;
        }
    }
}
