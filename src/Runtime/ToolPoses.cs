/*
 * Serializable data for arm clips taken from a source rig, collected in a versioned catalog. Each
 * clip stores per-frame values as flat float arrays for the left and right sides, plus body and
 * hip tracks.
 */
using System;
using UnityEngine;

namespace PeakFortnite.Runtime {
    // Source-rig arm clips stored as per-frame float tracks.
    [Serializable]
    public sealed class SourceArmClip {
        public string Name;
        public string SourceFile;
        public string SourceSha256;
        public int Frames;
        public float FrameRate;
        /// <summary>
        /// For example, 120 frames at 60 fps gives 2 seconds.
        /// </summary>
        public float Duration => Frames / FrameRate;
        public float LeftSourceArmLength;
        public float RightSourceArmLength;
        public float[] LeftHand, RightHand;
        public float[] LeftElbow, RightElbow;
        public float[] LeftRotation, RightRotation;
        public float[] LeftGripPosition, RightGripPosition;
        public float[] LeftGripRotation, RightGripRotation;
        public float[] LeftReferenceRotation, RightReferenceRotation;
        public float[] LeftWeaponPosition, RightWeaponPosition;
        public float[] LeftWeaponRotation, RightWeaponRotation;
        public float[] BodyRotation, HipRotation, HipTranslation;
        /// <summary>
        /// NonSerialized, so it is not stored with the clip and is null on a freshly deserialized
        /// one.
        /// </summary>
        [NonSerialized] internal Quaternion[] FirstPersonWeapon;
    }
    [Serializable]
    public sealed class SourceArmCatalog {
        public int Version;
        public string SourceBuild;
        public string CoordinateContract;
        public SourceArmClip[] Clips;
    }
}
