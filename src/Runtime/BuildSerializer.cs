/*
 * Turns values into compact JSON and reads them back using one shared set of Newtonsoft settings,
 * whether the source is a string or a file on disk. A custom contract resolver puts only public
 * instance fields in the contract. For build pieces and harvest patches it also drops fields that
 * hold a stated default value, and it renames four repair fields to two-letter keys. Type-name and
 * metadata properties are not honored, nesting is capped at 32 levels, and any content after the
 * root value is an error. Unknown keys are ignored, and a field whose key is absent keeps the
 * value the object was constructed with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    public static class BuildSerializer
    {
        /// <summary>
        /// Shared by every call here, including the streamed file path. InvariantCulture keeps
        /// number text independent of the machine locale. DateParseHandling.None leaves date-like
        /// strings as strings. Replace builds fresh collections on read instead of adding to ones
        /// set by a constructor.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new PublicFieldResolver(),
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MaxDepth = 32,
            CheckAdditionalContent = true,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            DefaultValueHandling = DefaultValueHandling.Include,
            NullValueHandling = NullValueHandling.Include,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Culture = CultureInfo.InvariantCulture
        };

        public static string Serialize<T>(T value)
        {
            return JsonConvert.SerializeObject(value, Formatting.None, Settings);
        }

        public static T Deserialize<T>(string json)
        {
            // Null, empty and whitespace-only input is rejected here, before the parser sees it.
            // It fails with the same exception type that Json.NET uses for bad content.
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new JsonSerializationException("Building JSON is empty.");
            }

            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        /// <summary>
        /// Streams the file through a reader instead of loading it into one string, using the same
        /// settings. The empty-input check in Deserialize is not applied on this path.
        /// </summary>
        internal static T DeserializeFile<T>(string path)
        {
            using (StreamReader reader = File.OpenText(path))
            using (JsonTextReader jsonReader = new JsonTextReader(reader))
            {
                return JsonSerializer.CreateDefault(Settings).Deserialize<T>(jsonReader);
            }
        }

        /// <summary>
        /// Produces the per-type list of JSON members. Declared properties never appear, and a few
        /// fields get renames or omission rules.
        /// </summary>
        private sealed class PublicFieldResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                List<JsonProperty> properties = new List<JsonProperty>();
                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
                for (int index = 0; index < fields.Length; index++)
                {
                    FieldInfo field = fields[index];
                    // Fields marked NonSerialized are left out of the contract entirely.
                    if (field.IsStatic || field.IsDefined(typeof(NonSerializedAttribute), false))
                    {
                        continue;
                    }

                    // The member is built in field mode, and Ignored is then forced off. Every
                    // remaining field is therefore written whatever attributes the base resolver
                    // read, while readonly fields are written but never assigned on read.
                    JsonProperty property = base.CreateProperty(field, MemberSerialization.Fields);
                    property.Ignored = false;
                    property.Readable = true;
                    property.Writable = !field.IsInitOnly;
                    if (type == typeof(BuildPiece))
                    {
                        string shortName = null;
                        switch (field.Name)
                        {
                            case "RepairStartedAt": shortName = "rs"; break;
                            case "RepairDuration": shortName = "rd"; break;
                            case "RepairHealthBudget": shortName = "rb"; break;
                            case "RepairBaseHealth": shortName = "rh"; break;
                        }
                        // With Ignore and no DefaultValue given, the omission test uses the field
                        // type's own default. For example, a RepairDuration of 0 writes no "rd"
                        // key, while 2.5 writes "rd":2.5.
                        if (shortName != null)
                        {
                            property.PropertyName = shortName;
                            property.DefaultValueHandling = DefaultValueHandling.Ignore;
                        }
                        else
                        {
                            switch (field.Name)
                            {
                                case "GeometryVersion":
                                case "ConstructionCode":
                                    // Each value given here is the one that suppresses the key. A
                                    // DoorDirection of 1 is left out, while 0 or -1 is written. A
                                    // CollapseOrder of -1 is left out, while 0 is written.
                                    OmitDefault(property, 0);
                                    break;
                                case "DoorOpen": OmitDefault(property, false); break;
                                case "DoorDirection": OmitDefault(property, 1); break;
                                case "ConstructionStartedAt":
                                case "ConstructionHealthRemainder":
                                    OmitDefault(property, 0.0);
                                    break;
                                case "ConstructionDuration":
                                case "ConstructionHealthBudget":
                                case "ConstructionHealthGranted":
                                    OmitDefault(property, 0f);
                                    break;
                                case "ConstructionProgress": OmitDefault(property, 1f); break;
                                case "ConstructionMask":
                                case "CollapseOrder":
                                    OmitDefault(property, -1);
                                    break;
                                case "CollapseDueTime": OmitDefault(property, -1.0); break;
                            }
                        }
                    }
                    else if (type == typeof(HarvestPatch))
                    {
                        // Material is left out only when it is Wood. Used, TreeLocator and
                        // TreeDamage are left out when they hold their type's default.
                        switch (field.Name)
                        {
                            case "Material": OmitDefault(property, BuildMaterial.Wood); break;
                            case "Used":
                            case "TreeLocator":
                            case "TreeDamage":
                                property.DefaultValueHandling = DefaultValueHandling.Ignore;
                                break;
                        }
                    }
                    properties.Add(property);
                }

                return properties;
            }

            /// <summary>
            /// Setting DefaultValue together with Ignore is what makes the comparison use this
            /// value instead of the type default.
            /// </summary>
            private static void OmitDefault(JsonProperty property, object value)
            {
                property.DefaultValue = value;
                property.DefaultValueHandling = DefaultValueHandling.Ignore;
            }
        }
    }
}
