// Stand-in for the game engine's RectTransform (UnityEngine): a Transform with anchors/pivot/size and a computed rect; see README.
using System;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new(0.5f, 0.5f), m_AnchorMax = new(0.5f, 0.5f), m_AnchoredPosition, m_SizeDelta = new(100f, 100f), m_Pivot = new(0.5f, 0.5f);

        protected internal RectTransform() { }

        internal void CopyRectFrom(RectTransform s)
        {
            m_AnchorMin = s.m_AnchorMin; m_AnchorMax = s.m_AnchorMax; m_AnchoredPosition = s.m_AnchoredPosition; m_SizeDelta = s.m_SizeDelta; m_Pivot = s.m_Pivot;
        }

        /// <summary>
        /// Setting anchors, size or pivot here leaves localPosition unchanged until
        /// anchoredPosition or an offset is set again, whereas Unity moves the object right away.
        /// </summary>
        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 anchoredPosition
        {
            get => m_AnchoredPosition;
            set { m_AnchoredPosition = value; SyncLocalPosition(); }
        }
        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;
        void SyncLocalPosition()
        {
            // Local position = anchor reference point (relative to the parent's pivot) + anchoredPosition.
            Vector2 ps = ParentSize;
            Vector2 pp = parent is RectTransform p ? p.pivot : new Vector2(0.5f, 0.5f);
            Vector2 anchorRef = new((Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x) - pp.x) * ps.x, (Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y) - pp.y) * ps.y);
            localPosition = new Vector3(anchorRef.x + m_AnchoredPosition.x, anchorRef.y + m_AnchoredPosition.y, localPosition.z);
        }
        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize;
                Vector2 size = new((m_AnchorMax.x - m_AnchorMin.x) * ps.x + m_SizeDelta.x, (m_AnchorMax.y - m_AnchorMin.y) * ps.y + m_SizeDelta.y);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set { Vector2 d = value - offsetMin; m_SizeDelta -= d; m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot); SyncLocalPosition(); }
        }
        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set { Vector2 d = value - offsetMax; m_SizeDelta += d; m_AnchoredPosition += Vector2.Scale(d, m_Pivot); SyncLocalPosition(); }
        }
        void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        /// <summary>
        /// A null array or one with fewer than four elements throws here, while Unity logs an error
        /// and returns.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }
    }
}
