// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour, ScriptableObject) and for the engine's frame loop (Moteur), written
// from what the mod calls. There is no engine here: the host (example/ or the tests) drives frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool detruit;
        private static int prochainId = 1;
        private readonly int id = prochainId++;
        public virtual string name { get; set; } = "";

        public Object() { Moteur.Vivants.Add(this); }

        public int GetInstanceID() { return id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }
        public override bool Equals(object o) { return o is Object x ? this == x : o == null && !this; }
        public override int GetHashCode() { return id; }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.detruit; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static T Instantiate<T>(T original) where T : Object { return (T)Copie.Copier(original, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Copie.Copier(original, parent); }
        /// <summary>
        /// The worldPositionStays argument is ignored in this stub, whereas Unity uses it to decide
        /// whether the copy keeps its world placement or its local placement under the new parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Copie.Copier(original, parent); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original, position, rotation, null);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Copie.Copier(original, parent, t => { t.position = position; t.rotation = rotation; });
        }
        public static Object Instantiate(Object original) { return Copie.Copier(original, null); }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        /// <summary>
        /// With t at zero or below, this stub destroys the object at once, whereas Unity always
        /// delays the actual destruction until after the current Update loop. With a positive t,
        /// the object is destroyed in the first Frame whose time has reached Time.time + t.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            if (t > 0f) Moteur.Differes.Add((Time.time + t, obj));
            else Moteur.Detruire(obj);
        }
        public static void DestroyImmediate(Object obj) { Moteur.Detruire(obj); }
        /// <summary>
        /// The body is empty in this stub, which has no scene loading, while Unity marks the object
        /// to survive the loading of a new scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
        public static T FindAnyObjectByType<T>() where T : Object { return FindObjectOfType<T>(); }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Only objects that are live in the world (active components), as the engine answers.
            return Moteur.Vivants.OfType<T>().Where(o => o && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> composants = new List<Component>();
        internal bool actif = true;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type typeTransform = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            Component tr = (Component)Activator.CreateInstance(typeTransform);
            tr.gameObject = this;
            composants.Add(tr);
            foreach (Type t in components)
            {
                if (t != typeTransform) AddComponent(t);
            }
        }

        public Transform transform { get { return (Transform)composants[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return actif; } }
        /// <summary>A prefab asset: a root kept out of the scene (its copies are in it).</summary>
        public bool Modele;
        public bool activeInHierarchy { get { return actif && !Modele && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            if (actif == value) return;
            bool avant = activeInHierarchy;
            actif = value;
            if (!avant && activeInHierarchy) Moteur.Activer(this);
            else if (avant && !activeInHierarchy) Moteur.Desactiver(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            }
            Component c = (Component)Activator.CreateInstance(componentType);
            c.gameObject = this;
            composants.Add(c);
            if (activeInHierarchy) Moteur.Eveiller(c);
            return c;
        }

        public T GetComponent<T>() { return transform.GetComponent<T>(); }
        public Component GetComponent(Type type) { return transform.GetComponent(type); }
        public T GetComponentInChildren<T>() { return transform.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return transform.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return transform.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return transform.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { transform.GetComponentsInChildren(includeInactive, result); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }
    }

    public class Component : Object
    {
        private GameObject go;
        internal bool eveille, demarre;

        public GameObject gameObject { get { return go; } internal set { go = value; } }
        public Transform transform { get { return go == null ? null : go.transform; } }
        public override string name { get { return go == null ? base.name : go.name; } set { if (go != null) go.name = value; else base.name = value; } }

        public T GetComponent<T>() { return (T)(object)go.composants.FirstOrDefault(c => c is T && c); }
        public Component GetComponent(Type type) { return go.composants.FirstOrDefault(c => type.IsInstanceOfType(c) && c); }
        public T[] GetComponents<T>() { return go.composants.Where(c => c is T && c).Cast<T>().ToArray(); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Parcourir(transform, includeInactive, result);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> liste = new List<T>();
            Parcourir(transform, includeInactive, liste);
            return liste.ToArray();
        }
        private static void Parcourir<T>(Transform t, bool inactifs, List<T> liste)
        {
            if (!inactifs && !t.gameObject.activeInHierarchy) return;
            liste.AddRange(t.GetComponents<T>());
            foreach (Transform enfant in t.enfants.ToArray()) Parcourir(enfant, inactifs, liste);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }

    public class Behaviour : Component
    {
        private bool active = true;
        public bool enabled
        {
            get { return active; }
            set
            {
                if (active == value) return;
                active = value;
                if (eveille && gameObject.activeInHierarchy) Moteur.Message(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled { get { return active && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string methodName, float time)
        {
            Moteur.Appels.Add((Time.time + time, this, methodName));
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject o = (ScriptableObject)Activator.CreateInstance(type);
            Moteur.Message(o, "Awake");
            Moteur.Message(o, "OnEnable");
            return o;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
    /// <summary>
    /// This attribute takes one type only, while Unity's RequireComponent also has constructors for
    /// two and three required types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type type) { m_Type0 = type; } }

    /// <summary>
    /// The engine's loop: which objects live, waking components, and one frame at a time
    /// (FixedUpdate, Update, LateUpdate of enabled behaviours on active objects). The host calls
    /// Frame; tests and the example press keys with Input.Appuyer before a frame.
    /// </summary>
    public static class Moteur
    {
        internal static readonly List<Object> Vivants = new List<Object>();
        internal static readonly List<(float quand, Object obj)> Differes = new List<(float, Object)>();
        internal static readonly List<(float quand, MonoBehaviour cible, string methode)> Appels = new List<(float, MonoBehaviour, string)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methodes = new Dictionary<(Type, string), MethodInfo>();

        internal static void Message(object cible, string nom)
        {
            MethodInfo m = Methode(cible.GetType(), nom);
            if (m == null) return;
            try { m.Invoke(cible, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        private static MethodInfo Methode(Type type, string nom)
        {
            if (Methodes.TryGetValue((type, nom), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethod(nom, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            return Methodes[(type, nom)] = m;
        }

        internal static void Eveiller(Component c)
        {
            if (c.eveille || !c) return;
            c.eveille = true;
            if (c is Behaviour || c is MonoBehaviour) Message(c, "Awake");
            if (c && c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Message(c, "OnEnable");
        }

        internal static void Activer(GameObject go)
        {
            foreach (Component c in go.transform.GetComponentsInChildren<Component>(false))
            {
                if (!c.eveille) Eveiller(c);
                else if (c is Behaviour b && b.enabled) Message(c, "OnEnable");
            }
        }

        internal static void Desactiver(GameObject go)
        {
            foreach (Component c in go.transform.GetComponentsInChildren<Component>(true))
            {
                if (c.eveille && c is Behaviour b && b.enabled) Message(c, "OnDisable");
            }
        }

        internal static void Detruire(Object obj)
        {
            if (!obj) return;
            // Passing a Transform here destroys its whole GameObject, while Unity refuses to
            // destroy a Transform component and logs an error instead.
            if (obj is Transform) obj = ((Transform)obj).gameObject;
            if (obj is GameObject go)
            {
                foreach (Transform enfant in go.transform.enfants.ToArray()) Detruire(enfant.gameObject);
                foreach (Component c in go.composants.Skip(1).Reverse().ToArray()) Detruire(c);
                if (go.transform.parent != null) go.transform.parent.enfants.Remove(go.transform);
                go.transform.detruit = true;
                Vivants.Remove(go.transform);
            }
            else if (obj is Component c)
            {
                if (c.eveille && c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Message(c, "OnDisable");
                if (c.eveille) Message(c, "OnDestroy");
                c.gameObject.composants.Remove(c);
            }
            else
            {
                Message(obj, "OnDestroy");
            }
            obj.detruit = true;
            Vivants.Remove(obj);
        }

        /// <summary>Runs one frame of dt seconds of game time.</summary>
        public static void Frame(float dt = 1f / 50f)
        {
            Time.deltaTime = dt;
            Time.fixedDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.frameCount++;
            foreach ((float, Object) d in Differes.Where(d => d.quand <= Time.time).ToArray())
            {
                Differes.Remove(d);
                Detruire(d.Item2);
            }
            foreach ((float, MonoBehaviour cible, string methode) a in Appels.Where(a => a.quand <= Time.time).ToArray())
            {
                Appels.Remove(a);
                if (a.cible) Message(a.cible, a.methode);
            }
            MonoBehaviour[] actifs = Vivants.OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour b in actifs)
            {
                if (b && b.enabled && b.eveille && !b.demarre && b.gameObject.activeInHierarchy)
                {
                    b.demarre = true;
                    Message(b, "Start");
                }
            }
            // FixedUpdate runs exactly once per frame here, with fixedDeltaTime set to the frame's
            // dt, while Unity runs it on its own fixed timestep, which can be zero or several
            // times in one frame.
            foreach (string etape in new[] { "FixedUpdate", "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour b in actifs)
                {
                    if (b && b.enabled && b.demarre && b.gameObject.activeInHierarchy) Message(b, etape);
                }
                if (etape == "Update")
                {
                    foreach (Animator a in Vivants.OfType<Animator>().ToArray()) if (a && a.enabled && a.gameObject.activeInHierarchy) a.Evaluer();
                }
            }
            Input.Relacher();
        }

        /// <summary>Runs frames for the given seconds of game time.</summary>
        public static void Avancer(float secondes, float dt = 1f / 50f)
        {
            for (float t = 0f; t < secondes - 1e-4f; t += dt) Frame(dt);
        }
    }

    /// <summary>
    /// Instantiate's copy: the whole hierarchy, serialised data copied, references inside the
    /// hierarchy pointing at the copies, other Unity objects shared.
    /// </summary>
    internal static class Copie
    {
        internal static Object Copier(Object original, Transform parent, Action<Transform> placer = null)
        {
            Dictionary<object, object> table = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is GameObject || original is Component)
            {
                GameObject source = original is GameObject g ? g : ((Component)original).gameObject;
                GameObject copie = CopierObjet(source, table);
                foreach (KeyValuePair<object, object> p in table.ToArray())
                {
                    if (p.Key is Component c && !(c is Transform)) CopierChamps(c, p.Value, table);
                }
                Transform t = copie.transform;
                t.localPosition = source.transform.localPosition;
                t.localRotation = source.transform.localRotation;
                t.localScale = source.transform.localScale;
                if (parent != null) t.SetParentSansReveil(parent);
                placer?.Invoke(t);
                copie.name = source.name + "(Clone)";
                if (copie.activeInHierarchy) Moteur.Activer(copie);
                return (Object)table[original];
            }
            Object o = (Object)Activator.CreateInstance(original.GetType());
            table[original] = o;
            CopierChamps(original, o, table);
            o.name = original.name + "(Clone)";
            if (o is ScriptableObject) Moteur.Message(o, "Awake");
            return o;
        }

        private static GameObject CopierObjet(GameObject source, Dictionary<object, object> table)
        {
            GameObject copie = new GameObject(source.name, source.transform.GetType());
            copie.actif = source.actif;
            copie.layer = source.layer;
            table[source] = copie;
            table[source.transform] = copie.transform;
            CopierChamps(source.transform, copie.transform, table);
            foreach (Component c in source.composants.Skip(1))
            {
                Component n = (Component)Activator.CreateInstance(c.GetType());
                n.gameObject = copie;
                copie.composants.Add(n);
                table[c] = n;
                if (c is Behaviour b) ((Behaviour)n).enabled = b.enabled;
            }
            foreach (Transform enfant in source.transform.enfants)
            {
                GameObject e = CopierObjet(enfant.gameObject, table);
                e.transform.localPosition = enfant.localPosition;
                e.transform.localRotation = enfant.localRotation;
                e.transform.localScale = enfant.localScale;
                e.transform.SetParentSansReveil(copie.transform);
            }
            return copie;
        }

        private static IEnumerable<FieldInfo> Champs(Type type)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) yield return f;
                }
            }
        }

        private static void CopierChamps(object source, object cible, Dictionary<object, object> table)
        {
            foreach (FieldInfo f in Champs(source.GetType()))
            {
                f.SetValue(cible, Valeur(f.GetValue(source), table));
            }
        }

        private static object Valeur(object v, Dictionary<object, object> table)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object u) return table.TryGetValue(u, out object n) ? n : u;
            if (table.TryGetValue(v, out object deja)) return deja;
            Type type = v.GetType();
            if (v is Array a)
            {
                Array copie = Array.CreateInstance(type.GetElementType(), a.Length);
                table[v] = copie;
                for (int i = 0; i < a.Length; i++) copie.SetValue(Valeur(a.GetValue(i), table), i);
                return copie;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copie = (IList)Activator.CreateInstance(type);
                table[v] = copie;
                foreach (object e in (IList)v) copie.Add(Valeur(e, table));
                return copie;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
            {
                object copie = Activator.CreateInstance(type);
                table[v] = copie;
                CopierChamps(v, copie, table);
                return copie;
            }
            return v;
        }
    }
}
