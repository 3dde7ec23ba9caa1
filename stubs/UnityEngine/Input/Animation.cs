// Stand-in for the engine's animation components (Animator, UnityEngine.Animations.Rigging): they keep the values set on them and evaluate nothing; see README.
using UnityEngine;

namespace UnityEngine
{
    public class Animator : Behaviour { }
}

namespace UnityEngine.Animations.Rigging
{
    public class Rig : MonoBehaviour
    {
        float m_Weight = 1f;
        public float weight { get => m_Weight; set => m_Weight = Mathf.Clamp01(value); }
    }

    /// <summary>A constraint with a weight and its data (returned by reference, as the engine's package does).</summary>
    public class RigConstraint<TJob, TData, TBinder> : MonoBehaviour
        where TJob : struct where TData : struct where TBinder : new()
    {
        float m_Weight = 1f;
        protected TData m_Data;
        public float weight { get => m_Weight; set => m_Weight = Mathf.Clamp01(value); }
        public ref TData data => ref m_Data;
    }

    public struct TwoBoneIKConstraintJob { }
    public class TwoBoneIKConstraintJobBinder<T> where T : struct { }

    public struct TwoBoneIKConstraintData
    {
        public Transform root { get; set; }
        public Transform mid { get; set; }
        public Transform tip { get; set; }
        public Transform target { get; set; }
        public Transform hint { get; set; }
        public float targetPositionWeight { get; set; }
        public float targetRotationWeight { get; set; }
        public float hintWeight { get; set; }
        public bool maintainTargetPositionOffset { get; set; }
        public bool maintainTargetRotationOffset { get; set; }
    }

    public class TwoBoneIKConstraint : RigConstraint<TwoBoneIKConstraintJob, TwoBoneIKConstraintData, TwoBoneIKConstraintJobBinder<TwoBoneIKConstraintData>> { }
}
