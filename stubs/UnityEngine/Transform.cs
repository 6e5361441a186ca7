// Stand-in for UnityEngine.Transform and RectTransform: the parent/child hierarchy with local
// position, rotation and scale, and the layout fields of a RectTransform held as plain data.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            // World position here adds each parent's position and scale but not its rotation,
            // unlike Unity, which also rotates the local offset by every parent's rotation.
            get => _parent == null ? localPosition : _parent.position + Vector3.Scale(_parent.lossyScale, localPosition);
            set => localPosition = _parent == null ? value : Vector3.Scale(value - _parent.position, Inverse(_parent.lossyScale));
        }

        /// <summary>
        /// Rotation here is only the local rotation, while Unity composes it with all parent
        /// rotations.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        public Vector3 eulerAngles { get => localEulerAngles; set => localEulerAngles = value; }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        private static Vector3 Inverse(Vector3 v) => new(v.x == 0 ? 0 : 1 / v.x, v.y == 0 ? 0 : 1 / v.y, v.z == 0 ? 0 : 1 / v.z);

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (_parent == p) return;
            bool was = gameObject != null && gameObject.activeInHierarchy;
            var world = position;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = world;
            gameObject?.OnHierarchyActiveChanged(was);
        }

        internal void TakeHierarchyFrom(Transform old)
        {
            CopyLocalState(old);
            _parent = old._parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(old)] = this;
            Children.AddRange(old.Children);
            foreach (var c in Children) c._parent = this;
            old.Children.Clear();
            old._parent = null;
        }

        internal virtual void CopyLocalState(Transform other)
        {
            localPosition = other.localPosition;
            localScale = other.localScale;
            localRotation = other.localRotation;
        }

        public Transform GetChild(int index) => Children[index];

        /// <summary>Finds a descendant by a path of child names, such as "Header/Title".</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.Children)
                    if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p) => this == p || (_parent != null && _parent.IsChildOf(p));
        public int GetSiblingIndex() => _parent?.Children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            // A root transform keeps sibling index 0 and ignores a new index here, while Unity
            // orders root objects within their scene.
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(System.Math.Clamp(index, 0, _parent.Children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public IEnumerator GetEnumerator() => new List<Transform>(Children).GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        /// <summary>The size from sizeDelta; anchors are not resolved against the parent.</summary>
        public Rect rect => new(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);

        /// <summary>
        /// Sets sizeDelta to the size as given; Unity subtracts the parent's size times the anchor
        /// spread, so the two agree only when the anchors coincide on that axis.
        /// </summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);

        public enum Axis { Horizontal, Vertical }

        internal override void CopyLocalState(Transform other)
        {
            base.CopyLocalState(other);
            if (other is not RectTransform r) return;
            anchorMin = r.anchorMin;
            anchorMax = r.anchorMax;
            pivot = r.pivot;
            anchoredPosition = r.anchoredPosition;
            sizeDelta = r.sizeDelta;
            offsetMin = r.offsetMin;
            offsetMax = r.offsetMax;
        }
    }
}
