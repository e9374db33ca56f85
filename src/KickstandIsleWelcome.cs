using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Opening set piece: the start paddock in island red and cream, a start/finish arch,
// country flags and event barriers along the first 120 m.
public sealed class KickstandIsleWelcome : MonoBehaviour {
    private static readonly Color Red=new Color(.64f,.12f,.08f), Cream=new Color(.86f,.81f,.65f), Dark=new Color(.09f,.12f,.13f), Steel=new Color(.33f,.37f,.38f);

    private readonly List<Vector3> vertices=new List<Vector3>();
    private readonly List<int> indices=new List<int>();
    private readonly List<Color> colors=new List<Color>();
    private readonly List<Mesh> owned=new List<Mesh>(); private readonly List<Material> materials=new List<Material>(); private readonly List<Renderer> bodies=new List<Renderer>();
    private float clock;

    /// <summary>
    /// Ground height at this distance and lane, plus a vertical offset.
    /// </summary>
    private Vector3 P(float d,float lane,float up=0){return KickstandIsleDetail.GroundPosition(d,lane)+Vector3.up*up;}
    // Rejects a flag post that would sit inside a building footprint, tested in the
    // building's own axes with the post radius added.
    private bool Clear(float d,float lane,float radius){
        var c=RashCourse.Point(d,lane);
        // Turns the post centre into the building's local axes, with the angle in radians. The
        // footprint test then becomes an axis-aligned check against half sizes.
        foreach(var b in KickstandIslePopulation.Data.buildings){var o=Quaternion.Euler(0,-b.angle*Mathf.Rad2Deg,0)*(c-new Vector3(b.x,b.y,b.z));
            if(Mathf.Abs(o.x)<b.sx/2+radius&&Mathf.Abs(o.z)<b.sz/2+radius)return false;}
        return true;
    }
    private void Face(Vector3[] q,Color c){
        int b=vertices.Count; vertices.AddRange(q);
        foreach(var v in q)colors.Add(c);
        // Each fan triangle is added in both windings, so faces show from both sides.
        for(int i=1;i<q.Length-1;i++)indices.AddRange(new[]{b,b+i,b+i+1,b+i+1,b+i,b});
    }
    private void Box(float d,float lane,float y,float width,float height,float depth,Color c){
        var v=new Vector3[8];
        // Corner bits: i/4 picks the near or far end along the course, and i%4 of 0 or 3 is the
        // left lane edge. i%4 below 2 is the bottom. Each corner follows the ground at its own
        // spot.
        for(int i=0;i<8;i++) v[i]=P(d+(i/4==0?-1:1)*depth*.5f,lane+(i%4==0||i%4==3?-1:1)*width*.5f,y+(i%4<2?-1:1)*height*.5f);
        // Parts of the arch above 7.4 m are based on road-centre height instead. This keeps the
        // beam and chequer level across a sloping road. With the beam at 8.2 m, its bottom is 7.55
        // m and its top 8.85 m above the centre.
        if(Mathf.Abs(d-42)<.4f&&y>7.4f){float ground=RashCourse.Point(d,0).y;foreach(int i in new[]{0,1,2,3,4,5,6,7})v[i].y=ground+y+(i%4<2?-1:1)*height*.5f;}
        foreach(var f in new[]{new[]{0,1,2,3},new[]{5,4,7,6},new[]{4,0,3,7},new[]{1,5,6,2},new[]{3,2,6,7},new[]{4,5,1,0}})
            Face(Array.ConvertAll(f,i=>v[i]),c);
    }

    public void Build(RashPrototype game,RashRoadActors actors,List<GameObject> actorModels,RashOriginalArt art,List<RashRoadObstacle> obstacles){
        // The arch stands at course distance 42. Each post's height is the arch top (centre height
        // plus 8.7 m) minus the ground height at the post, so both post tops meet the beam.
        float half=RashCourse.HalfWidth(42), archDistance=42f;
        // Arch posts on either side, and a barrier of posts and rails along the
        // first 120 m just off the road edge.
        foreach(int side in new[]{-1,1}){float wall=side*(half+2);float top=RashCourse.Point(archDistance,0).y+8.7f;float h=top-P(archDistance,wall).y;Box(archDistance,wall,h*.5f,.45f,h,.6f,Red);for(float d=3;d<120;d+=4){Box(d,side*(half+2.2f),.95f,.13f,1.9f,.14f,Steel);Box(d,side*(half+2.2f),1.1f,.1f,.12f,3.9f,Cream);Box(d,side*(half+2.2f),.6f,.1f,.11f,3.9f,Red);}
            // Flag posts behind the barrier wherever no building is in the way.
            for(int i=0;i<5;i++){float d=7+i*22, post=side*(half+4);if(Clear(d,post,.35f)){Box(d,post,3.8f,.1f,7.6f,.1f,Steel);Flag(d,post,6.3f,i==0||i==4?1:(new[]{0,2,3})[i-1]);}}}
        // The barrier blocks sit 1 m apart with a radius of 0.58 m, so neighbouring blocks overlap
        // and leave no gap.
        foreach(int side in new[]{-1,1})for(float d=3;d<120;d+=1) obstacles.Add(new RashRoadObstacle(){Distance=d,Lane=side*(half+2.2f),Radius=.58f,Name="EVENT BARRIER",Effect=RashRoadObstacle.EffectKind.Solid});
        // Dark arch beam across the road with a cream and dark chequer below it.
        Box(archDistance,0,8.2f,half*2+4.5f,1.3f,.45f,Dark);
        // Two rows of 28 squares span the road plus 1.6 m on each side. The strip sits 0.28 m
        // nearer than the beam centre, just in front of the beam's face at 0.225 m.
        for(int i=0;i<28;i++)for(int row=0;row<2;row++)Box(archDistance-.28f,-half-1.6f+i*(half*2+3.2f)/28f,7.76f+row*.28f,(half*2+3.2f)/28f,.28f,.04f,(i+row)%2==0?Cream:Dark);

        // 32-bit indices allow all boxes to share one mesh past 65535 vertices.
        var mesh=new Mesh{name="Isle start gathering",indexFormat=IndexFormat.UInt32};
        // Uploading with true drops the CPU copy, so the mesh can't be read back afterwards.
        mesh.SetVertices(vertices);mesh.SetColors(colors);mesh.SetTriangles(indices,0);mesh.RecalculateNormals();mesh.RecalculateBounds();mesh.UploadMeshData(true);owned.Add(mesh);
        var paintMaterial=new Material(Resources.Load<Shader>("Maps/IsleOfMan/Sign"));materials.Add(paintMaterial);
        var paint=new GameObject("Manx race start paddock",typeof(MeshFilter),typeof(MeshRenderer));paint.layer=26;paint.transform.SetParent(transform,false);
        paint.GetComponent<MeshFilter>().sharedMesh=mesh;var renderer=paint.GetComponent<MeshRenderer>();renderer.sharedMaterial=paintMaterial;renderer.shadowCastingMode=ShadowCastingMode.Off;bodies.Add(renderer);

        // Banner text centred over the arch, scaled down to fit across the road.
        var text=new GameObject("ISLE OF MAN start banner",typeof(TextMesh));text.layer=26;text.transform.SetParent(transform,false);
        text.transform.position=RashCourse.Point(archDistance,0)/*center lane*/+Vector3.up*8.45f;
        text.transform.rotation=Quaternion.Euler(0,RashCourse.Heading(archDistance),0);
        var t=text.GetComponent<TextMesh>();t.font=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");t.fontSize=80;t.characterSize=.22f;t.anchor=TextAnchor.MiddleCenter;t.color=Cream;t.text="KICKSTAND  /  ISLE OF MAN";
        var tr=text.GetComponent<MeshRenderer>();var tm=new Material(t.font.material);materials.Add(tm);tr.sharedMaterial=tm;
        // Shrinks the text to the road width plus 2 m but never enlarges it. A zero width is
        // skipped to avoid dividing by zero.
        float textWidth=tr.localBounds.size.x;if(textWidth>0)text.transform.localScale=Vector3.one*Mathf.Min(1,(half*2+2)/textWidth);bodies.Add(tr);
    }

    // Shows the set piece only while the 3D scenery is enabled.
    private void Update(){
        // Checked every 0.25 s of unscaled time, so toggling still works while the game is paused.
        clock-=Time.unscaledDeltaTime;if(clock>0)return;clock=.25f;
        foreach(var b in bodies)if(b)b.enabled=RashBrazilScenery3D.Enabled;
    }

    private void Flag(float d,float lane,float h,int country){
        var mesh=new Mesh{name="Country cloth "+country};
        var v=new List<Vector3>();var u=new List<Vector2>();var tri=new List<int>();
        // Nine columns 0.32 m apart make a 2.56 m cloth, 1.35 m tall, with a 0.12 m sine ripple.
        // It is turned to the course heading at d.
        for(int i=0;i<=8;i++)for(int j=0;j<=1;j++){v.Add(P(d,lane,h)+Quaternion.Euler(0,RashCourse.Heading(d),0)*new Vector3(i*.32f,(j-.5f)*1.35f,Mathf.Sin(i*.9f)*.12f));u.Add(new Vector2(i/8f,j));}
        // Both windings again, so the cloth shows from either side.
        for(int i=0;i<8;i++){int b=i*2;tri.AddRange(new[]{b,b+2,b+3,b,b+3,b+1,b+3,b+2,b,b+1,b+3,b});}
        mesh.SetVertices(v);mesh.SetUVs(0,u);mesh.SetTriangles(tri,0);mesh.RecalculateBounds();owned.Add(mesh);
        var material=new Material(Resources.Load<Shader>("Remaster/KickstandBrand/EventFlag")){mainTexture=RashMenuFlags.Get(country,false)};materials.Add(material);
        var o=new GameObject("Race start country flag "+country,typeof(MeshFilter),typeof(MeshRenderer));o.layer=26;o.transform.SetParent(transform,false);
        o.GetComponent<MeshFilter>().sharedMesh=mesh;var r=o.GetComponent<MeshRenderer>();r.sharedMaterial=material;r.shadowCastingMode=ShadowCastingMode.Off;bodies.Add(r);
    }

    /// <summary>
    /// Meshes and materials made here are not freed by destroying their objects, so they are
    /// released here.
    /// </summary>
    private void OnDestroy(){KickstandIsleSurface.Clear();foreach(var m in owned)if(m)Destroy(m);foreach(var m in materials)if(m)Destroy(m);}
}
