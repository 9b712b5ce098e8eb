// Stand-in for the Unity engine (core): not Unity's code. Written from the toolkit's calls; objects, fake null, Instantiate, Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        internal static readonly List<Object> all = new List<Object>();
        static readonly List<Object> pending = new List<Object>();
        static int lastId;
        internal int id;
        internal bool destroyed;
        string objectName = "";

        public Object() { id = ++lastId; all.Add(this); }

        public string name
        {
            get => this is Component c && c.gameObject is GameObject g ? g.name : objectName;
            set { if (this is Component c && c.gameObject is GameObject g) g.name = value; else objectName = value; }
        }

        public override bool Equals(object other) => other == null ? destroyed : other is Object o && this == o;
        public override int GetHashCode() => id;

        static bool Alive(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object x, Object y) => Alive(x) && Alive(y) ? ReferenceEquals(x, y) : Alive(x) == Alive(y);
        public static bool operator !=(Object x, Object y) => !(x == y);

        /// All objects not destroyed, in creation order (components on inactive objects too).
        internal static IEnumerable<T> Live<T>() where T : Object
        {
            for (int i = 0; i < all.Count; i++) if (all[i] is T t && !t.destroyed) yield return t;
        }

        public static T FindAnyObjectByType<T>() where T : Object =>
            Live<T>().FirstOrDefault(o => o is Component c ? c.gameObject.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy);

        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            // Outside a frame the object goes at once; Unity always delays Destroy until after the
            // current Update loop.
            if (PlayerLoop.InFrame) pending.Add(obj); else DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            // Destroying a Transform is silently ignored here, where Unity logs an error that the
            // Transform component can't be destroyed.
            if (obj is GameObject go) { if (!go.dying) PlayerLoop.Kill(go); }
            else if (obj is Component c) { if (!(c is Transform)) PlayerLoop.Kill(c); }
            else obj.destroyed = true;
        }

        internal static void DestroyPending()
        {
            while (pending.Count > 0)
            {
                Object[] list = pending.ToArray();
                pending.Clear();
                foreach (Object o in list) DestroyImmediate(o);
            }
            all.RemoveAll(o => o.destroyed);
        }

        internal static void DestroyAll()
        {
            pending.Clear();
            foreach (GameObject g in Live<GameObject>().ToList()) DestroyImmediate(g);
            foreach (Object o in all) o.destroyed = true;
            all.Clear();
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            Clone(original, parent, false, new Pose(position, rotation));

        static T Clone<T>(T original, Transform parent, bool stays, Pose? pose) where T : Object
        {
            // Only a GameObject can be cloned here, and any other original throws
            // InvalidCastException; Unity also accepts a component, clones its whole object and
            // returns the copied component.
            var src = (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            var comps = new List<Component>();
            GameObject root = CopyTree(src, map, comps);
            foreach (Component c in comps) CopyFields(c, (Component)map[c], map);
            root.name = src.name + "(Clone)";
            root.self = false;
            Transform t = root.transform, s = src.transform;
            if (stays) { t.pos = s.position; t.rot = s.rotation; t.scl = s.lossyScale; }
            t.SetParent(parent, stays);
            if (pose != null) t.SetPositionAndRotation(pose.Value.position, pose.Value.rotation);
            root.SetActive(src.self);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, List<Component> comps)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, self = src.self };
            if (src.transform is RectTransform) go.AddComponent<RectTransform>();
            map[src] = go;
            go.transform.pos = src.transform.pos;
            go.transform.rot = src.transform.rot;
            go.transform.scl = src.transform.scl;
            foreach (Component c in src.components)
            {
                map[c] = c is Transform ? go.transform : go.Create(c.GetType());
                comps.Add(c);
            }
            foreach (Transform child in src.transform.children) CopyTree(child.gameObject, map, comps).transform.SetParent(go.transform, false);
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).isOn = b.isOn;
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
            {
                bool standIn = t.Assembly == typeof(Object).Assembly;
                // For types outside this assembly the filter looks only at attributes, so a public
                // field of a type Unity cannot serialize, such as a Dictionary, is still copied;
                // in Unity the clone keeps the value its own initializers give.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (standIn || (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly)
                        f.SetValue(to, Remap(f.GetValue(from), map));
            }
        }

        /// <summary>
        /// Values other than Objects, arrays and List&lt;T&gt; are shared by reference, so an
        /// instance of a plain serializable class ends up in both copies; Unity gives the clone its
        /// own deep copy.
        /// </summary>
        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array a)
            {
                a = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType) for (int i = 0; i < a.Length; i++) a.SetValue(Remap(a.GetValue(i), map), i);
                return a;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var c = (IList)Activator.CreateInstance(v.GetType());
                foreach (object x in l) c.Add(Remap(x, map));
                return c;
            }
            return v;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
