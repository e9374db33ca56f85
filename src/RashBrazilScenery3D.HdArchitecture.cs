using System;
using System.Collections.Generic;
using UnityEngine;

public sealed partial class RashBrazilScenery3D : MonoBehaviour
{
    private static readonly Dictionary<int, Mesh> hdModels = new Dictionary<int, Mesh>();
    private static readonly List<Mesh> detailedTrees = new List<Mesh>();
    public static bool Enabled = true;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so ids 138, 147 and 225 count as boards whatever their
    /// category. Any other id needs category "sign", an id above 3 and none of the excluded ids. A
    /// null model is never a board.
    /// </summary>
    private static bool IsBoard(RashCourse.Model d) { return d != null && (d.category == "sign" && (d.id > 3 && d.id != 117 && d.id != 118 && d.id != 120 && d.id != 124 && d.id != 126 && d.id != 137) || d.id == 138 || d.id == 147 || d.id == 225); }
    /// <summary>
    /// The lamp ids return 0 before the prop rule is reached. Other props that Foliage rejects get
    /// 3, and everything else gets 0.
    /// </summary>
    private static float CampaignArtMode(RashCourse.Model d) { return d.id==122||d.id==123||d.id==453||d.id==454||d.id==455?0f:d.id==297||d.id==298||d.id==387?1f:(!Foliage(d.id)&&d.category=="prop"?3f:0f); }
    /// <summary>
    /// This only applies when CountryIndex is above 0. Ids 297, 298 and 387 count regardless of
    /// category.
    /// </summary>
    private static bool NewArchitecture(RashCourse.Model d) { return RashCourse.CountryIndex>0 && (d.category=="building"&&d.id>=290||d.id==297||d.id==298||d.id==387); }
    /// <summary>
    /// NewArchitecture is tested before the building rule, so new buildings get 0 even though other
    /// buildings get 1. Ids 22..28 get 2, and everything else falls back to CampaignArtMode.
    /// </summary>
    private static float CampaignSurfaceArt(RashCourse.Model d) { if(NewArchitecture(d))return 0f; if(d.category=="building"||d.id==259||d.id==124)return 1f; if(d.id>=22&&d.id<=28)return 2f; return CampaignArtMode(d); }
    /// <summary>
    /// Only country index 5 gets a different trim; every other index shares one colour.
    /// </summary>
    private static Color CampaignTrim { get { return RashCourse.CountryIndex==5?new Color(.2f,.12f,.08f):new Color(.2f,.22f,.17f); } }
    /// <summary>
    /// Buildings, plus ids 297, 298 and 387 whatever their category, are checked first. Listed ids
    /// get a fixed height; any other building is raised to at least 6.5. Trees not rejected by
    /// GroundFoliage, except 316, scale by 1.45 and clamp to 4.8..12: original 4 gives 5.8, 10
    /// gives 12 and 2 gives 4.8. Every other id keeps its original height.
    /// </summary>
    private static float CampaignHeight(RashCourse.Model d,float original){int id=d.id;if(d.category=="building"||id==297||id==298||id==387){if(id==336||id==343||id==300||id==384)return 16f;if(id>=464&&id<=466)return 17f;if(id==342||id==344||(id>=380&&id<=383))return 14f;if(id==370||id==371)return 10f;if(id==425)return 10f;if(id==467)return 9f;if(id==337||id==340||id==299||id==298||id==502)return 10f;return Mathf.Max(6.5f,original);}if(id==122||id==123||id==455)return 7f;if(id==119||id==131)return 12f;if(id==120||id==121)return 9f;if(id==283)return 4.8f;if(id==444||id==451||id==376)return 5f;if(id==445||id==368)return 4f;if(id==452)return 9f;if(id==453||id==454)return 5f;if(d.category=="tree"&&!GroundFoliage(id)&&id!=316)return Mathf.Clamp(original*1.45f,4.8f,12f);return original;}
    private static partial class Kit
    {
        /// <summary>
        /// Side 0 faces +z. A side of -1 or +1 faces -x or +x, and the width moves onto the z axis.
        /// </summary>
        private static void HdWindow(Builder b,float x,float y,float z,float w,float h,int side=0)
        {
            Color frame=new Color(.2f,.3f,.22f),setting=new Color(.07f,.12f,.13f);
            Vector3 c=new Vector3(x,y,z),s=side==0?new Vector3(w,h,.032f):new Vector3(.032f,h,w);
            // The backing box is 0.04 larger than the opening, which leaves a border around it.
            b.Box(c,s+Vector3.up*.04f+(side==0?Vector3.right:Vector3.forward)*.04f,wall*.84f,0);
            // Layers step outward by 0.023, 0.044 and 0.045 so stacked faces don't overlap
            // exactly.
            b.Box(c+(side==0?Vector3.forward:Vector3.right*side)*.023f,s,setting,5);
            Vector3 o=side==0?Vector3.forward:Vector3.right*side;
            b.Box(c+o*.044f,side==0?new Vector3(.012f,h,.012f):new Vector3(.012f,h,.012f),frame,2);
            b.Box(c+o*.045f,side==0?new Vector3(w,.012f,.012f):new Vector3(.012f,.012f,w),frame,2);
            b.Box(c-Vector3.up*(h*.5f+.02f)+o*.045f,side==0?new Vector3(w+.07f,.025f,.09f):new Vector3(.09f,.025f,w+.07f),stone,0);
        }
        private static void HdDoor(Builder b,float x,float bottom,float z,float w,float h,Color color)
        {
            b.Box(new Vector3(x,bottom+h*.5f,z),new Vector3(w+.07f,h+.035f,.045f),wall*.82f,0);
            b.Box(new Vector3(x,bottom+h*.5f,z+.028f),new Vector3(w,h,.025f),color,2);
            // The door has two rows of two panels, centred at 26% and 74% of its height.
            for(int j=0;j<2;j++)for(int i=-1;i<=1;i+=2)b.Box(new Vector3(x+i*w*.23f,bottom+h*(.26f+j*.48f),z+.045f),new Vector3(w*.36f,h*.35f,.012f),color*.78f,2);
            b.Box(new Vector3(x,bottom+h*.5f,z+.055f),new Vector3(.008f,h,.006f),color*.6f,2);
            b.Sphere(new Vector3(x+w*.32f,bottom+h*.46f,z+.063f),Vector3.one*.009f,new Color(.55f,.42f,.18f),3,6,7);
            b.Box(new Vector3(x,bottom-.015f,z+.07f),new Vector3(w+.13f,.035f,.18f),stone,0);
        }
        private static void HdWalls(Builder b,float width,float depth,float h,Color plaster,int windows=2)
        {
            b.Box(new Vector3(0,h*.5f,0),new Vector3(width,h,depth),plaster,0);
            b.Box(new Vector3(0,.045f,0),new Vector3(width+.04f,.09f,depth+.04f),plaster*.68f,0);
            b.Box(new Vector3(0,h-.025f,0),new Vector3(width+.045f,.045f,depth+.045f),wall*.92f,0);
            // Windows spread evenly along the depth on both side walls. With 2 windows and depth
            // 0.95 they sit at z ±0.158, 0.01 outside the wall face.
            for(int s=-1;s<=1;s+=2)for(int i=0;i<windows;i++)HdWindow(b,s*(width*.5f+.01f),h*.55f,(i-(windows-1)*.5f)*depth/(windows+1),.15f,.2f,s);
            for(int i=-1;i<=1;i+=2)
            {
                // The back wall is at -z and gets two windows at ±28% of the width.
                float x=i*width*.28f,z=-depth*.5f-.02f; b.Box(new Vector3(x,h*.55f,z),new Vector3(.2f,.24f,.025f),plaster*.7f,0); b.Box(new Vector3(x,h*.55f,z-.02f),new Vector3(.16f,.2f,.02f),dark,5); b.Box(new Vector3(x,h*.55f,z-.035f),new Vector3(.012f,.2f,.012f),trim,0);
            }
        }
        private static void HdRoof(Builder b,float w,float d,float y,float rise,Color color,bool low)
        {
            // The tile row count follows roof depth, clamped to 5..18: d 1.11 gives 12.33, rounded
            // to 12. A low roof returns after the plain shell and gets no tiles.
            b.Roof(w,d,y,y+rise,color); if(low)return; int rows=Mathf.Clamp(Mathf.RoundToInt(d/.09f),5,18),courses=5;
            for(int side=-1;side<=1;side+=2)for(int c=0;c<courses;c++)for(int r=0;r<rows;r++)
            {
                // v reaches 1.08 course widths past u, so each course overlaps the next by 8% and
                // leaves no gaps. The per-tile tint comes from UnityEngine.Random, so repeated
                // builds differ.
                float u=(float)c/courses,v=(c+1.08f)/courses,z=-d*.5f+d*(r+.5f)/rows;
                b.Beam(new Vector3(side*w*.5f*(1-u),y+rise*u+.009f,z),new Vector3(side*w*.5f*(1-v),y+rise*v+.009f,z),d/rows*.42f,color*UnityEngine.Random.Range(.88f,1.1f),1,5);
            }
            // The ridge beam runs 0.02 past each gable.
            b.Beam(new Vector3(0,y+rise+.012f,-d*.5f-.02f),new Vector3(0,y+rise+.012f,d*.5f+.02f),.028f,color*1.12f,1,7);
        }
        private static void HdHouse(Builder b,int id,bool low)
        {
            float width=id==43?.86f:(id==42||id==44?1.65f:(id==302?1.22f:(id==41?1.55f:1.3f)));float depth=id==302?1.03f:.95f,wallH=id==302?.84f:.65f;Color plaster=id==256?new Color(.77f,.57f,.23f):(id==257||id==258?new Color(.49f,.62f,.62f):new Color(.76f,.71f,.57f));
            // The roof overhangs the walls by 0.14 in width and 0.16 in depth.
            HdWalls(b,width,depth,wallH,plaster,id==43?1:2);HdRoof(b,width+.14f,depth+.16f,wallH,.3f,id==257||id==258?new Color(.39f,.43f,.4f):roof,low);
            // front sits 0.022 ahead of the wall face so front details stand clear of it. The
            // porch of id 42 uses 5 slats when low and 12 otherwise.
            float front=depth*.5f+.022f; if(id==42){HdDoor(b,-width*.3f,.04f,front,.22f,.43f,trim);for(int i=0;i<3;i++)HdWindow(b,-width*.12f+i*.16f,.3f,front,.15f,.43f,0);b.Box(new Vector3(width*.3f,.29f,front+.04f),new Vector3(.44f,.51f,.035f),new Color(.65f,.33f,.12f),2);for(int i=-1;i<=1;i+=2)b.Cylinder(new Vector3(-width*.2f+i*width*.3f,.29f,front+.35f),.018f,.58f,trim,8,default(Quaternion),2);b.Box(new Vector3(-width*.2f,.015f,front+.2f),new Vector3(width*.7f,.03f,.48f),stone,0);for(int i=0;i<(low?5:12);i++){float x=-width*.55f+(i+.5f)*width*.72f/(low?5:12);b.Beam(new Vector3(x,.59f,front+.48f),new Vector3(x,.72f,front-.03f),width*.72f/(low?5:12)*.28f,roof,1,8);}}
            else
            {
                HdDoor(b,id==43?-width*.23f:0,.045f,front,.23f,.43f,id==254?wood:trim);if(id!=43)for(int i=-1;i<=1;i+=2)HdWindow(b,i*width*.31f,.37f,front,.22f,.23f,0);else HdWindow(b,width*.23f,.37f,front,.25f,.23f,0);
                if(id==41||id==302){b.Box(new Vector3(width*.28f,wallH+.25f,-depth*.18f),new Vector3(.12f,.42f,.15f),stone,0);b.Box(new Vector3(width*.28f,wallH+.47f,-depth*.18f),new Vector3(.16f,.04f,.19f),stone*.72f,0);}
                if(id==302){for(int i=-1;i<=1;i+=2)b.Box(new Vector3(i*width*.45f,wallH*.5f,front+.02f),new Vector3(.035f,wallH,.025f),wood,2);for(int i=0;i<3;i++)b.Box(new Vector3(0,.11f+i*.29f,front+.025f),new Vector3(width,.022f,.035f),wood,2);b.Beam(new Vector3(-width*.46f,.42f,front+.03f),new Vector3(-.12f,.7f,front+.03f),.014f,wood,2,6);b.Beam(new Vector3(width*.46f,.42f,front+.03f),new Vector3(.12f,.7f,front+.03f),.014f,wood,2,6);}
                if(id==302){for(int i=-1;i<=1;i+=2)HdWindow(b,i*width*.25f,.72f,front+.04f,.17f,.15f,0);}
                if(!low&&(id==41||id==254||id==43)) foreach(int i in new[] {-1,1}){Vector3 c=new Vector3(i*width*.31f,.12f,front+.08f);HdBush(b,c,.16f,.11f,14,id==254?5:0,false);}
            }
        }
        private static void HdChurch(Builder b,int id,bool low)
        {
            bool cathedral=id==262,wayside=id==381;float width=cathedral?1.12f:(wayside?1.25f:.71f),depth=1.02f,front=depth*.5f;HdWalls(b,width,depth,.52f,wall,3);HdRoof(b,width+.07f,depth+.12f,.52f,.22f,roof,low);
            HdDoor(b,0,.04f,front+.027f,.22f,.35f,wood);
            // A cathedral gets two towers at x ±0.44; other churches get one centred tower.
            for(int t=0;t<(cathedral?2:1);t++){float x=cathedral?(t==0?-.44f:.44f):0;float z=depth*.36f,h=.62f;b.Box(new Vector3(x,h,z),new Vector3(.25f,.74f,.29f),wall,0);for(int i=0;i<4;i++)b.Box(new Vector3(x,.35f+i*.17f,z),new Vector3(.29f,.025f,.33f),new Color(.63f,.47f,.28f),0);foreach(int s in new[]{-1,1}){b.Box(new Vector3(x,.83f,z+s*.155f),new Vector3(.105f,.18f,.015f),dark,0);b.Sphere(new Vector3(x,.91f,z+s*.159f),new Vector3(.052f,.052f,.009f),dark,4,10,3);}b.Cone(new Vector3(x,1.07f,z),.21f,.22f,wayside?.07f:0,roof,wayside?14:4);b.Beam(new Vector3(x,1.18f,z),new Vector3(x,1.3f,z),.009f,new Color(.61f,.43f,.19f),7,6);b.Beam(new Vector3(x-.034f,1.26f,z),new Vector3(x+.034f,1.26f,z),.009f,new Color(.61f,.43f,.19f),7,6);}
            if(cathedral||wayside)for(int i=-1;i<=1;i+=2)HdWindow(b,i*width*.28f,.37f,front+.03f,.11f,.18f,0);
            if(cathedral||wayside){b.Cylinder(new Vector3(0,.67f,front+.035f),.07f,.018f,stone,16,Quaternion.Euler(90,0,0),7);b.Cylinder(new Vector3(0,.67f,front+.049f),.045f,.02f,dark,16,Quaternion.Euler(90,0,0),7);}
            // Three steps shrink as they rise, each 0.025 further back.
            for(int s=0;s<3;s++)b.Box(new Vector3(0,.015f+s*.016f,front+.13f-s*.025f),new Vector3(width+.12f-s*.04f,.03f,.28f-s*.035f),stone,0);
        }
        private static void HdShop(Builder b,int id,bool low)
        {
            float width=id==45?1.75f:1.6f,depth=1.1f,front=depth*.5f;HdWalls(b,width,depth,.72f,wall,2);
            if(id==38){for(int i=-1;i<=1;i+=2)b.Box(new Vector3(i*width*.48f,.44f,front+.025f),new Vector3(.095f,.86f,.09f),roof,0);HdDoor(b,-.36f,.035f,front+.03f,.34f,.56f,trim);for(int i=0;i<3;i++)HdWindow(b,.1f+i*.19f,.39f,front+.03f,.13f,.4f,0);b.Box(new Vector3(0,.78f,0),new Vector3(width+.1f,.1f,depth+.06f),wall,0);}
            else {HdDoor(b,-.48f,.03f,front+.03f,.28f,.56f,trim);for(int i=0;i<4;i++)HdWindow(b,-.1f+i*.21f,.34f,front+.03f,.19f,.42f,0);b.Box(new Vector3(0,.85f,0),new Vector3(width,.27f,depth),wall,0);}
            b.Box(new Vector3(0,.69f,front+.12f),new Vector3(width+.16f,.065f,.36f),trim,0);b.Box(new Vector3(0,.71f,front+.31f),new Vector3(width+.18f,.025f,.035f),new Color(.66f,.51f,.13f),0);
        }
        private static void HdStation(Builder b,bool low)
        {
            float width=1.12f,depth=.9f,front=depth*.5f;HdWalls(b,width,depth,.61f,wall,1);HdDoor(b,.32f,.02f,front+.02f,.32f,.5f,trim);HdWindow(b,-.23f,.35f,front+.02f,.29f,.23f,0);
            b.Box(new Vector3(-.24f,.8f,.32f),new Vector3(1.94f,.12f,1.42f),wall,0);b.Box(new Vector3(-.24f,.8f,1.04f),new Vector3(1.96f,.038f,.018f),new Color(.63f,.14f,.07f),0);
            for(int i=0;i<2;i++){float x=-.98f+i*.43f;b.Cylinder(new Vector3(x,.38f,.88f),.025f,.76f,trim,10,default(Quaternion),2);b.Box(new Vector3(x,.19f,.7f),new Vector3(.19f,.36f,.18f),new Color(.7f,.15f,.07f),0);b.Box(new Vector3(x,.34f,.7f),new Vector3(.19f,.16f,.18f),wall,0);b.Box(new Vector3(x,.35f,.799f),new Vector3(.125f,.075f,.01f),dark,5);b.Box(new Vector3(x,.2f,.799f),new Vector3(.1f,.12f,.01f),wall,0);for(int j=0;j<4;j++)b.Beam(new Vector3(x+.125f,.35f-j*.08f,.73f),new Vector3(x+.14f,.27f-j*.08f,.73f),.009f,dark,2,6);}
            b.Box(new Vector3(-.76f,.02f,.72f),new Vector3(.77f,.04f,.43f),stone,0);
        }
        /// <summary>
        /// Ids are routed in order, and any id not matched here is built as a plain house.
        /// </summary>
        public static void HdBuilding(Builder b,int id,bool low)
        {
            if(id==260||id==262||id==381){HdChurch(b,id,low);return;}
            if(id==40){HdStation(b,low);return;}
            if(id==38||id==45){HdShop(b,id,low);return;}
            if(id==372){for(int i=-1;i<=1;i++){b.Cylinder(new Vector3(i*.23f,.43f,0),.068f,.72f,wall,low?8:16,default(Quaternion),2);b.Cylinder(new Vector3(i*.23f,.09f,0),.09f,.08f,stone,12,default(Quaternion),2);b.Box(new Vector3(i*.23f,.8f,0),new Vector3(.18f,.08f,.24f),stone,0);}b.Box(new Vector3(0,.91f,0),new Vector3(.72f,.17f,.27f),roof,0);b.Box(new Vector3(0,.045f,0),new Vector3(.8f,.09f,.37f),stone,0);return;}
            // The 45 thatch strands around the cone are only added when not low.
            if(id==39){b.Cylinder(Vector3.up*.3f,.47f,.6f,wall,low?12:24,default(Quaternion),0);b.Cone(Vector3.up*.79f,.66f,.4f,.015f,new Color(.55f,.4f,.22f),low?12:32);HdDoor(b,0,.025f,.478f,.23f,.42f,wood);for(int i=-1;i<=1;i+=2)HdWindow(b,i*.29f,.34f,.39f,.12f,.16f,0);if(!low)for(int i=0;i<45;i++){float a=i*Mathf.PI*2f/45f;b.Beam(new Vector3(Mathf.Cos(a)*.66f,.59f,Mathf.Sin(a)*.66f),new Vector3(Mathf.Cos(a)*.04f,.99f,Mathf.Sin(a)*.04f),.007f,wood,6,3);}return;}
            // Each part starts at b.Count, so Move and StretchRange get only that part's start.
            // The annex shifts 0.64 left; house 254 is narrowed to 75% width and shifted 0.28
            // right.
            if(id==259){int start=b.Count;HdWalls(b,.64f,.81f,.56f,wall,1);HdRoof(b,.73f,.92f,.56f,.2f,roof,low);HdWindow(b,0,.32f,.43f,.18f,.2f,0);b.Move(start,new Vector3(-.64f,0,0));start=b.Count;HdHouse(b,254,low);b.StretchRange(start,new Vector3(.75f,1,1));b.Move(start,new Vector3(.28f,0,0));return;}
            HdHouse(b,id,low);
        }
    }
    private static readonly Dictionary<int, Mesh> meshes = new Dictionary<int, Mesh>();
    private static readonly Dictionary<int, Material> signs = new Dictionary<int, Material>();
    private static readonly Dictionary<int, Mesh> faces = new Dictionary<int, Mesh>();
    private static readonly Dictionary<int, Art> artwork = new Dictionary<int, Art>();
    private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    private static readonly Dictionary<int, Material> foliageMaterials = new Dictionary<int, Material>();
    private static readonly Dictionary<int, Mesh> foliageMeshes = new Dictionary<int, Mesh>();
    private static readonly List<RashBrazilScenery3D> live = new List<RashBrazilScenery3D>();
    private static readonly Dictionary<Vector2Int, List<RashBrazilScenery3D>> buildings = new Dictionary<Vector2Int, List<RashBrazilScenery3D>>();
    private static readonly Dictionary<int, List<RashBrazilScenery3D>> routeBuckets = new Dictionary<int, List<RashBrazilScenery3D>>();
    private static readonly List<RashBrazilScenery3D> nearby = new List<RashBrazilScenery3D>();
    private static bool bucketDirty = true;
    private static int window = int.MinValue;
    public float PlacementScale = 1f;
    public bool HasWorldBulb { get { return ModelId==122 || ModelId==123 || ModelId==455 || ModelId==453 || ModelId==454; } }
    /// <summary>
    /// Without modelRoot the bulb falls back to Height above origin. Otherwise a per-model local
    /// offset goes through modelRoot, so the root's rotation and scale apply. Id 123 takes the last
    /// offset. These ids must stay in step with HasWorldBulb.
    /// </summary>
    public Vector3 WorldBulb { get { if(!modelRoot) return origin+Vector3.up*Height; return modelRoot.TransformPoint(ModelId==122?new Vector3(-.22f,.89f,0f):ModelId==455?new Vector3(-.34f,.89f,0f):ModelId==453?new Vector3(0f,.73f,0f):ModelId==454?new Vector3(0f,.79f,0f):new Vector3(0f,.92f,0f)); } }
    private static readonly Dictionary<Vector2Int,List<RashBrazilScenery3D>> germanyBuckets=new Dictionary<Vector2Int,List<RashBrazilScenery3D>>();
    private static Vector2Int germanyWindow=new Vector2Int(int.MinValue,int.MinValue);
    private int tintFrame=-1,cachedShadeVersion=int.MinValue;
    private float lastFall=-2f;
}
