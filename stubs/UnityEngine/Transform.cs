// A plain stand-in of the Unity engine's Transform: a parent/child hierarchy with local and world position, rotation and scale that agree.
using System.Collections;
using System.Collections.Generic;
namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        Vector3 lp, ls = Vector3.one; Quaternion lr = Quaternion.identity;
        Transform par; readonly List<Transform> children = new List<Transform>();
        // Contract with Core.cs: GameObject creates its Transform with this constructor and sets its owner.
        internal Transform() { }
        // Contract with Core.cs: a destroyed GameObject leaves its parent's child list, nothing else changes.
        internal void DetachFromParentInternal() { par?.children.Remove(this); par = null; }

        public bool hasChanged { get; set; } = true;
        void Changed() => hasChanged = true;
        public Vector3 localPosition { get => lp; set { lp = value; Changed(); } }
        public Quaternion localRotation { get => lr; set { lr = Quaternion.Normalize(value); Changed(); } }
        public Vector3 localScale { get => ls; set { ls = value; Changed(); } }
        public Vector3 position { get => par is null ? lp : par.TransformPoint(lp); set => localPosition = par is null ? value : par.InverseTransformPoint(value); }
        public Quaternion rotation { get => par is null ? lr : par.rotation * lr; set => localRotation = par is null ? value : Quaternion.Inverse(par.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale { get { Matrix4x4 m = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix; return new Vector3(m.m00, m.m11, m.m22); } }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix { get { Matrix4x4 m = Matrix4x4.TRS(lp, lr, ls); return par is null ? m : par.localToWorldMatrix * m; } }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { lp = localPosition; this.localRotation = localRotation; }

        static float Inv(float s) => s == 0 ? 0 : 1 / s;
        public Vector3 TransformPoint(Vector3 p) { p = lp + lr * Vector3.Scale(ls, p); return par is null ? p : par.TransformPoint(p); }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) { if (par is not null) p = par.InverseTransformPoint(p); return Vector3.Scale(new Vector3(Inv(ls.x), Inv(ls.y), Inv(ls.z)), Quaternion.Inverse(lr) * (p - lp)); }
        public Vector3 TransformVector(Vector3 v) { v = lr * Vector3.Scale(ls, v); return par is null ? v : par.TransformVector(v); }
        public Vector3 InverseTransformVector(Vector3 v) { if (par is not null) v = par.InverseTransformVector(v); return Vector3.Scale(new Vector3(Inv(ls.x), Inv(ls.y), Inv(ls.z)), Quaternion.Inverse(lr) * v); }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void Translate(Vector3 translation, Space relativeTo = Space.Self) => position += relativeTo == Space.World ? translation : TransformDirection(translation);
        public void Translate(float x, float y, float z, Space relativeTo = Space.Self) => Translate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) { Quaternion q = Quaternion.Euler(eulers); if (relativeTo == Space.Self) localRotation = lr * q; else rotation = q * rotation; }
        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) { Quaternion q = Quaternion.AngleAxis(angle, axis); if (relativeTo == Space.Self) localRotation = lr * q; else rotation = q * rotation; }
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { Vector3 f = worldPosition - position; if (f != Vector3.zero) rotation = Quaternion.LookRotation(f, worldUp); }

        public Transform parent { get => par; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.par is not null) t = t.par; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, par) || (p is not null && p.IsChildOf(this))) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            par?.children.Remove(this); par = p; p?.children.Add(this);
            if (worldPositionStays)
            {
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                position = wp; rotation = wr; ls = new Vector3(ws.x * Inv(ps.x), ws.y * Inv(ps.y), ws.z * Inv(ps.z));
            }
            Changed();
        }
        public bool IsChildOf(Transform p) { for (Transform t = this; t is not null; t = t.par) if (ReferenceEquals(t, p)) return true; return false; }
        /// <summary>
        /// SetSiblingIndex does nothing on a transform without a parent in this stub, unlike Unity,
        /// which reorders root objects within their scene.
        /// </summary>
        public void SetSiblingIndex(int index) { if (par is null) return; par.children.Remove(this); par.children.Insert(Mathf.Clamp(index, 0, par.children.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        // Direct children by name; a path with '/' descends one level per part.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.name == part) { next = c; break; }
                if ((t = next) is null) return null;
            }
            return t;
        }
        public IEnumerator GetEnumerator() { for (int i = 0; i < children.Count; i++) yield return children[i]; }
    }
}
