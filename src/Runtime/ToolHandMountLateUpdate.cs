using System;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Sits on a held tool's root and reapplies its pose in LateUpdate, after animation has moved
    /// the bones and camera the tool hangs from.
    /// </summary>
    internal sealed class ToolHandMountLateUpdate : MonoBehaviour
    {
        internal Action ApplyPose;

        private void LateUpdate() => ApplyPose?.Invoke();

        /// <summary>
        /// Sets the local scale so the world scale is uniform at the given size whatever the
        /// parent's scale; a zero parent axis keeps the size as a local value.
        /// </summary>
        internal static void SetWorldScale(Transform target, float scale)
        {
            Vector3 parent = target.parent != null ? target.parent.lossyScale : Vector3.one;
            float Axis(float value) => Mathf.Abs(value) > 1e-6f ? scale / value : scale;
            target.localScale = new Vector3(Axis(parent.x), Axis(parent.y), Axis(parent.z));
        }
    }
}
