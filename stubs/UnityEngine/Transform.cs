// Stand-in for Unity's Transform and the engine's small static services (Time, Input, KeyCode,
// Debug, Resources, Physics, LayerMask, PlayerPrefs, Screen), written from what the
// mod calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> enfants = new List<Transform>();
        private Transform parentT;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentT; } set { SetParent(value); } }
        public Transform root { get { Transform t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount { get { return enfants.Count; } }
        public Transform GetChild(int index) { return enfants[index]; }
        public IEnumerator GetEnumerator() { return enfants.ToList().GetEnumerator(); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentT == null ? m : parentT.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
            set { localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
            set { localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale { get { return parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        public void LookAt(Vector3 cible) { Vector3 d = cible - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform cible) { LookAt(cible.position); }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            bool avant = gameObject.activeInHierarchy;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 echelle = lossyScale;
            SetParentSansReveil(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 s = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(s.x != 0f ? echelle.x / s.x : 0f, s.y != 0f ? echelle.y / s.y : 0f, s.z != 0f ? echelle.z / s.z : 0f);
            }
            bool apres = gameObject.activeInHierarchy;
            if (!avant && apres) Moteur.Activer(gameObject);
            else if (avant && !apres) Moteur.Desactiver(gameObject);
        }
        internal void SetParentSansReveil(Transform p)
        {
            parentT?.enfants.Remove(this);
            parentT = p;
            p?.enfants.Add(this);
        }

        public Transform Find(string n)
        {
            // A path "a/b" walks down the children by name.
            Transform t = this;
            foreach (string partie in n.Split('/'))
            {
                t = t.enfants.FirstOrDefault(e => e.name == partie);
                if (t == null) return null;
            }
            return t;
        }
        public int GetSiblingIndex() { return parentT == null ? 0 : parentT.enfants.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
            if (parentT == null) return;
            parentT.enfants.Remove(this);
            parentT.enfants.Insert(Mathf.Clamp(index, 0, parentT.enfants.Count), this);
        }
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Stays at 0.02 unless the host sets it, whereas Unity measures each frame.
        /// </summary>
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>Keys are pressed by the host (Appuyer) for the next frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> appuyees = new HashSet<KeyCode>();

        public static void Appuyer(KeyCode touche) { appuyees.Add(touche); }
        internal static void Relacher() { appuyees.Clear(); }

        public static bool GetKeyDown(KeyCode key) { return appuyees.Contains(key); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("[Warning] " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("[Error] " + message); }
        public static void LogException(Exception e) { Console.Error.WriteLine("[Exception] " + e); }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Moteur.Vivants.OfType<T>().Where(o => o).ToArray();
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    /// <summary>The world holds a flat ground at height Physics.Sol.</summary>
    public static class Physics
    {
        public static float Sol = 0f;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            direction = direction.normalized;
            // layerMask is ignored, so only the flat ground can be hit, and a ray parallel to it
            // never hits; Unity tests the scene's colliders on the masked layers instead.
            if (Math.Abs(direction.y) < 1e-6f) return false;
            float d = (Sol - origin.y) / direction.y;
            if (d < 0f || d > maxDistance) return false;
            hitInfo.point = origin + direction * d;
            hitInfo.normal = Vector3.up;
            hitInfo.distance = d;
            return true;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            return Raycast(origin, direction, out hitInfo, maxDistance, ~0);
        }
    }

    public struct LayerMask
    {
        private static readonly string[] Calques =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain",
            "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox",
            "Weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke"
        };
        public static int NameToLayer(string layerName) { return Array.IndexOf(Calques, layerName); }
        public static int GetMask(params string[] layerNames)
        {
            int masque = 0;
            foreach (string n in layerNames)
            {
                int i = NameToLayer(n);
                if (i >= 0) masque |= 1 << i;
            }
            return masque;
        }
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Always the default here, since nothing is stored, whereas Unity returns the value saved
        /// under the key.
        /// </summary>
        public static string GetString(string key, string defaultValue) { return defaultValue; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless set; in Unity these are read-only and follow the real
        /// window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
