using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Roadside warning sign, shown only near the camera while the remaster is enabled.</summary>
public sealed class RashRouteWarning : MonoBehaviour
{
   static Material polePaint, backPaint;
   Material signPaint;
   Renderer[] images;

   public static bool OwnsMaterial(Material m)
   {
      return m == polePaint || m == backPaint;
   }

   public void Initialize(string kind)
   {
      // Both shared materials are created once and never destroyed here. The back material copies
      // the pole's shader and texture and only changes colour.
      if (!polePaint)
      {
         polePaint = new Material(Resources.Load<Shader>("Remaster/RouteWarnings/Warning"));
         polePaint.mainTexture = Texture2D.whiteTexture;
         polePaint.color = new Color(.28f, .30f, .27f);
         backPaint = new Material(polePaint);
         backPaint.color = new Color(.17f, .19f, .17f);
      }
      Make(PrimitiveType.Cylinder, "Sign pole", new Vector3(0, 1.57f, 0), new Vector3(.09f, 1.63f, .09f), polePaint);
      Make(PrimitiveType.Cube, "Sign back", new Vector3(0, 3.1f, 0), new Vector3(1.2f, 1.2f, .07f), backPaint).transform.localRotation = Quaternion.Euler(0, 0, 45);
      // Each sign gets its own material because the texture depends on kind. OnDestroy releases
      // it, but not the shared pair.
      signPaint = new Material(Resources.Load<Shader>("Remaster/RouteWarnings/Warning"));
      signPaint.mainTexture = Resources.Load<Texture2D>("Remaster/RouteWarnings/" + kind);
      Make(PrimitiveType.Quad, "Warning symbol", new Vector3(0, 3.1f, -.045f), new Vector3(1.72f, 1.72f, 1), signPaint);
      images = GetComponentsInChildren<Renderer>();
   }

   GameObject Make(PrimitiveType shape, string label, Vector3 p, Vector3 scale, Material paint)
   {
      GameObject o = GameObject.CreatePrimitive(shape); o.name = label;
      o.transform.SetParent(transform, false); o.transform.localPosition = p; o.transform.localScale = scale;
      // The parts are visual only, so their primitive colliders are removed. Destroy takes effect
      // at the end of the frame.
      Collider c = o.GetComponent<Collider>(); if (c) Destroy(c);
      Renderer r = o.GetComponent<Renderer>(); r.sharedMaterial = paint; r.shadowCastingMode = ShadowCastingMode.Off;
      o.layer = 26;
      return o;
   }

   void OnEnable()
   {
      Camera.onPreCull += Prepare;
   }

   void OnDisable()
   {
      Camera.onPreCull -= Prepare;
   }

   void Prepare(Camera camera)
   {
      // A camera can cull before Initialize has built the parts, because OnEnable subscribes
      // first.
      if (images == null) return;
      // Visibility is decided per camera just before culling. Mirror cameras use a 450-unit radius
      // and others 1150. Squared distances avoid a square root.
      bool show = RashRemaster.Enabled && (transform.position - camera.transform.position).sqrMagnitude < (RashWorldVisibility.Mirror(camera) ? 450 * 450 : 1150 * 1150);
      foreach (Renderer r in images) if (r) r.enabled = show;
   }

   void OnDestroy()
   {
      if (signPaint) Destroy(signPaint);
   }
}
