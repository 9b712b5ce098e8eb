// Stand-in for the Unity engine (core): not Unity's code. Written from the toolkit's calls; the scene graph: local/world pose and children.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only Self exists here, so it is 0, while Unity's Space has World as 0 and Self as 1.
    /// </summary>
    public enum Space { Self }

    public partial class Transform : Component, IEnumerable
    {
        internal Vector3 pos, scl = Vector3.one;
        internal Quaternion rot = Quaternion.identity;
        internal Transform par;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get => pos; set => pos = value; }
        public Quaternion localRotation { get => rot; set => rot = value; }
        public Vector3 localScale { get => scl; set => scl = value; }
        /// <summary>
        /// This is read-only in this stub, unlike Unity, where localEulerAngles can also be set.
        /// </summary>
        public Vector3 localEulerAngles => rot.eulerAngles;

        public Vector3 position
        {
            get => par is null ? pos : par.localToWorldMatrix.MultiplyPoint3x4(pos);
            set => pos = par is null ? value : par.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => par is null ? rot : par.rotation * rot;
            set => rot = par is null ? value : Quaternion.Inverse(par.rotation) * value;
        }

        /// <summary>
        /// This is read-only here too, while Unity's eulerAngles has a setter.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;
        /// <summary>
        /// Multiplies scales axis by axis and ignores parent rotation, so under a rotated,
        /// non-uniformly scaled parent it can differ from Unity, which derives lossyScale from the
        /// world matrix.
        /// </summary>
        public Vector3 lossyScale => par is null ? scl : Scale(par.lossyScale, scl, false);
        public Matrix4x4 localToWorldMatrix => par is null ? Local : par.localToWorldMatrix * Local;
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        Matrix4x4 Local => Matrix4x4.TRS(pos, rot, scl);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        /// <summary>
        /// There is no setter, unlike Unity's parent property, so reparenting goes through
        /// SetParent.
        /// </summary>
        public Transform parent => par;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, par)) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            Unlink();
            if (!(parent is null)) { par = parent; parent.children.Add(this); }
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                scl = par is null ? s : Scale(s, par.lossyScale, true);
            }
            if (wasActive != gameObject.activeInHierarchy) PlayerLoop.Sync(gameObject);
        }

        static Vector3 Scale(Vector3 a, Vector3 b, bool divide) => divide
            ? new Vector3(b.x == 0f ? a.x : a.x / b.x, b.y == 0f ? a.y : a.y / b.y, b.z == 0f ? a.z : a.z / b.z)
            : new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        internal void Unlink()
        {
            par?.children.Remove(this);
            par = null;
        }

        /// Takes the place of the object's old transform (AddComponent of a RectTransform).
        internal Transform Replace(Transform old)
        {
            gameObject.components.Remove(this);
            gameObject.components[gameObject.components.IndexOf(old)] = this;
            pos = old.pos; rot = old.rot; scl = old.scl; par = old.par;
            if (!(par is null)) par.children[par.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform c in children) c.par = this;
            old.destroyed = true;
            return this;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => rot *= Quaternion.Euler(xAngle, yAngle, zAngle);

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
                if ((t = t.children.Find(c => c.name == part)) is null) return null;
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !(t is null); t = t.par) if (t == parent) return true;
            return false;
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < children.Count; i++) yield return children[i];
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }
}
