/*
 * Field-only message classes for build requests and their replies. Through BuildSerializer's
 * contract, each public field becomes a JSON key. Each class pairs a RequestId and PieceId with
 * Scene and epoch strings.
 */
using System;
using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    [Serializable]
    public sealed class BuildCommand
    {
        /// <summary>
        /// New instances start at 1. A received message that lacks this key also keeps 1, because
        /// the serializer leaves absent members at their constructed value.
        /// </summary>
        public int Protocol = 1;
        public string Op;
        public PieceSpec Spec;
        public int PieceId;
        public int Mask;
        public int EditCode;
        public Vector3 Point;
        public int ContainerViewId;
        public string HarvestTreeKey;
        public bool DoorOpen;
        /// <summary>
        /// Starts at 1 rather than 0 when a message carries no explicit direction.
        /// </summary>
        public int DoorDirection = 1;
        public int RequestId;
        public int ExpectedGeometryVersion;
        public string EditEpoch;
        public string Scene;
        public string PlacementEpoch;
        public PieceSpec ExpectedSpec;
    }

    [Serializable]
    public sealed class BuildEditResult
    {
        public int Protocol = 1;
        public int RequestId;
        public int PieceId;
        public int GeometryVersion;
        public string EditEpoch;
        public string Scene;
        public string Reason;
        public bool Accepted;
        public bool Stale;
        public PieceSpec CurrentSpec;
    }

    [Serializable]
    internal sealed class BuildPlacementResult
    {
        public int Protocol = 1;
        public int RequestId;
        public int PieceId;
        public string PlacementEpoch;
        public string Scene;
        public string Slot;
        public string Reason;
    }

}
