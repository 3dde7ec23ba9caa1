/*
 * Top-level shape of a chest source catalog: a version number and its chest entries.
 */
using System;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakFortnite.Runtime;

[Serializable] internal sealed class ChestSourceCatalog
{
    public int Version { get; set; }
    public ChestSourceDefinition[] Entries { get; set; }
}
