using UnityEngine;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Keeps the first-person pickaxe inside the camera's view. The bounds are the tool's own
    /// unscaled local bounds, posed at an origin with the source weapon rotation and a scale.
    /// </summary>
    internal readonly struct PickaxeViewFit
    {
        // Viewport margin on every side and the smallest depth past the near plane, so the tool
        // stays fully in frame rather than touching its edges.
        private const float Margin = .02f;
        private const float NearMargin = .02f;
        private const int RaySteps = 48;
        private static readonly Vector3[] Corners =
        {
            new Vector3(-1, -1, -1), new Vector3(1, -1, -1), new Vector3(-1, 1, -1), new Vector3(1, 1, -1),
            new Vector3(-1, -1, 1), new Vector3(1, -1, 1), new Vector3(-1, 1, 1), new Vector3(1, 1, 1)
        };
        private readonly Vector3 _eye;
        private readonly Quaternion _view;
        private readonly float _tanHeight, _tanWidth, _near;
        private readonly Bounds _bounds;
        private readonly Quaternion _weapon;

        internal PickaxeViewFit(Camera camera, Bounds bounds, Quaternion sourceWeapon)
        {
            _eye = camera.transform.position;
            _view = camera.transform.rotation;
            _tanHeight = Mathf.Tan(camera.fieldOfView * .5f * Mathf.Deg2Rad);
            _tanWidth = _tanHeight * camera.aspect;
            _near = camera.nearClipPlane + NearMargin;
            _bounds = bounds;
            _weapon = sourceWeapon;
        }

        /// <summary>
        /// The world offset that brings every bounds corner inside the view; zero when already
        /// inside. When the tool is wider than the view on an axis, the offset centres it there.
        /// </summary>
        internal Vector3 Correction(Vector3 origin, float scale)
        {
            float rightMin = float.NegativeInfinity, rightMax = float.PositiveInfinity;
            float upMin = float.NegativeInfinity, upMax = float.PositiveInfinity, forward = 0f;
            Quaternion toView = Quaternion.Inverse(_view);
            foreach (Vector3 corner in Corners)
            {
                Vector3 local = toView * (origin + _weapon * ((_bounds.center + Vector3.Scale(_bounds.extents, corner)) * scale) - _eye);
                // A corner behind the near margin must move forward; the sideways limits are
                // measured at the depth it will have after that move.
                forward = Mathf.Max(forward, _near - local.z);
                float depth = Mathf.Max(local.z, _near);
                float halfWidth = depth * _tanWidth * (1f - 2f * Margin), halfHeight = depth * _tanHeight * (1f - 2f * Margin);
                // Each corner allows shifts that keep it within [-half, half] on both axes.
                rightMin = Mathf.Max(rightMin, -halfWidth - local.x);
                rightMax = Mathf.Min(rightMax, halfWidth - local.x);
                upMin = Mathf.Max(upMin, -halfHeight - local.y);
                upMax = Mathf.Min(upMax, halfHeight - local.y);
            }
            float Shift(float min, float max) => min > max ? (min + max) * .5f : min > 0f ? min : max < 0f ? max : 0f;
            return _view * new Vector3(Shift(rightMin, rightMax), Shift(upMin, upMax), forward);
        }

        /// <summary>
        /// Looks along the view ray through a viewport point for an origin that both hands can
        /// reach and that keeps the tool in view, choosing the one nearest the current origin.
        /// left and right are the origins that would put each handle on its shoulder.
        /// </summary>
        internal bool TryViewRay(Vector2 viewportNormal, float scale, Vector3 left, Vector3 right,
            float leftReach, float rightReach, Vector3 origin, out Vector3 rayOrigin)
        {
            rayOrigin = origin;
            Vector3 direction = _view * new Vector3((viewportNormal.x * 2f - 1f) * _tanWidth,
                (viewportNormal.y * 2f - 1f) * _tanHeight, 1f);
            // The search runs from the near plane to just past the farther shoulder reach.
            float far = Mathf.Max(Vector3.Distance(_eye, left) + leftReach, Vector3.Distance(_eye, right) + rightReach);
            Vector3 centre = _weapon * (_bounds.center * scale);
            bool found = false;
            float best = float.PositiveInfinity;
            for (int step = 0; step <= RaySteps; step++)
            {
                float depth = Mathf.Lerp(_near, far, step / (float)RaySteps);
                Vector3 candidate = _eye + direction * depth - centre;
                if ((candidate - left).sqrMagnitude > leftReach * leftReach
                    || (candidate - right).sqrMagnitude > rightReach * rightReach
                    || Correction(candidate, scale).sqrMagnitude > .000001f) continue;
                float distance = (candidate - origin).sqrMagnitude;
                if (distance >= best) continue;
                best = distance;
                rayOrigin = candidate;
                found = true;
            }
            return found;
        }
    }
}
