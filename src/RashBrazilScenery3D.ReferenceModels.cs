/*
 * Builds procedural geometry for numbered scenery models by adding boxes, cylinders, cones,
 * spheres, beams and quads to a Builder. ReferenceBuilding, ReferenceTree and ReferenceProp are
 * the entry points: each checks s.id against fixed ids and ranges in order and either draws the
 * shape itself or hands off to a helper. The low flag lowers segment and card counts and skips
 * small details. Width gives each model a width-to-height ratio that the callers clamp.
 * ReferenceRelief copies a texture's pixels and raises one card for each opaque sample.
 */
using System;
using UnityEngine;

public sealed partial class RashBrazilScenery3D : MonoBehaviour
{
    static partial class Kit
    {
        static void Colonnade(Builder b, int id, float w, bool low)
        {
            // Id 370 gets 6 columns per row and others get 8; the inner loop runs z = -1 and +1,
            // giving two rows at z = ±0.29.
            int n = id==370 ? 6 : 8;
            Color ivory=new Color(.65f,.6f,.47f);
            b.Box(new Vector3(0,.045f,0),new Vector3(w+.15f,.09f,.85f),stone);
            for(int i=0;i<n;i++)for(int z=-1;z<=1;z+=2)
            {
                // With n = 6 this drops columns 0 and 3 of the z < 0 row only.
                if(id==370&&z<0&&i%3==0)continue; // opening in the reference copy
                // Centres the row on x = 0. For n = 8 and w = 2, i = 0 gives -3.5*0.25 = -0.875
                // and i = 7 gives +0.875.
                float x=(i-(n-1)*.5f)*w/n;
                float h=id==370&&i==1?.42f:.65f;
                // The shaft is centred at .1 + h/2, so it starts at .1, just above the .09-high
                // plinth, whatever h is.
                b.Cylinder(new Vector3(x,.1f+h*.5f,z*.29f),.038f,h,ivory,low?8:16,default,2);
                b.Cylinder(new Vector3(x,.115f,z*.29f),.058f,.05f,ivory,12,default,2);
                b.Box(new Vector3(x,.12f+h,z*.29f),new Vector3(.12f,.05f,.12f),ivory);
                // Eight thin flutes sit at 45° steps on a 0.04 ring around each shaft and run from
                // .15 up to h + .07.
                if(!low)for(int k=0;k<8;k++){float a=k*Mathf.PI/4;
                    b.Beam(new Vector3(x+Mathf.Cos(a)*.04f,.15f,z*.29f+Mathf.Sin(a)*.04f),
                        new Vector3(x+Mathf.Cos(a)*.04f,h+.07f,z*.29f+Mathf.Sin(a)*.04f),.0035f,ivory*.78f,0,4);}
            }
            b.Box(new Vector3(0,.82f,0),new Vector3(w+.15f,.12f,.83f),ivory);
            b.Roof(w+.2f,.9f,.88f,1.08f,ivory);
            // Eleven small blocks, i = -5..5, spaced w/11 along the front edge of the entablature.
            if(!low)for(int i=-5;i<=5;i++)b.Box(new Vector3(i*w/11,.82f,.43f),new Vector3(.025f,.09f,.025f),stone);
        }
        static void Pavilion(Builder b, int id, float w, bool low)
        {
            float d=.72f;
            b.Box(new Vector3(0,.06f,0),new Vector3(w,.12f,d),stone);
            int n=id==504?6:5;
            for(int i=0;i<n;i++)for(int z=-1;z<=1;z+=2)
                b.Cylinder(new Vector3((i-(n-1)*.5f)*w/n,.38f,z*d*.42f),.018f,.65f,wood,8,default,2);
            b.Box(new Vector3(0,.38f,-d*.43f),new Vector3(w,.54f,.04f),wall);
            PagodaRoof(b,w+.16f,d+.12f,.73f,.18f);
            b.Box(new Vector3(0,.12f,d*.52f),new Vector3(w,.035f,.13f),stone);
            if(!low){b.Box(new Vector3(0,.72f,d*.5f),new Vector3(w,.07f,.035f),wood,2);
                // One window per post column is placed on the back wall, which sits at z =
                // -0.43·d.
                for(int i=0;i<n;i++)RefWindow(b,(i-(n-1)*.5f)*w/n,.41f,-d*.4f,.15f,.28f,false,false);}
        }
        public static void ReferenceBuilding(Builder b,RashCourse.Model s,bool low)
        {
            // The ratio from Width is clamped to 0.7..3.1, so very narrow or very wide art still
            // gives a usable footprint.
            int id=s.id; float w=Mathf.Clamp(Width(s),.7f,3.1f);
            // The tests run in order and each returns, so any id below 290 goes to HdBuilding even
            // if a later test would match it.
            if(id<290){HdBuilding(b,id,low);return;}
            if(id==300||id==336||id==343||id==384){RuinedCastle(b,w,id==336||id==343,low);return;}
            if(id==342||id==344||(id>=380&&id<=383)||id==501){ChurchRef(b,id,w,low);return;}
            if(id==370||id==371){Colonnade(b,id,w,low);return;}
            if(id==372) // fountain
            {
                for(int i=-1;i<=1;i+=2)
                {b.Cylinder(new Vector3(i*.26f,.4f,0),.075f,.68f,wall,16,default,2);
                 b.Box(new Vector3(i*.26f,.08f,0),new Vector3(.2f,.16f,.23f),stone);
                 b.Box(new Vector3(i*.26f,.76f,0),new Vector3(.19f,.1f,.22f),stone);}
                b.Box(new Vector3(0,.86f,0),new Vector3(.75f,.12f,.25f),wall);
                RefRoof(b,.8f,.3f,.92f,.12f,roof,low);return;
            }
            if(id==345) // gazebo
            {
                b.Cylinder(Vector3.up*.36f,.43f,.72f,wall,8,default,2);
                for(int i=0;i<8;i++){float a=i*Mathf.PI/4;b.Beam(new Vector3(Mathf.Sin(a)*.43f,.04f,Mathf.Cos(a)*.43f),new Vector3(Mathf.Sin(a)*.43f,.75f,Mathf.Cos(a)*.43f),.02f,stone,0,4);}
                FrontDoor(b,0,.02f,.43f,.17f,.37f);
                for(int i=-1;i<=1;i+=2)RefWindow(b,i*.27f,.39f,.35f,.12f,.24f,low,true);
                b.Cone(Vector3.up*.83f,.52f,.25f,.04f,roof,16); b.Sphere(Vector3.up*.98f,new Vector3(.065f,.07f,.065f),stone,5,8,3f);return;
            }
            // Huts then get thatch ribs: 28 beams per roof run from a ring of radius 1.18·r down
            // low to a point near the centre higher up. Id 426 draws three small roofs (r = 0.2·w)
            // and the other ids draw one (r = 0.45·w).
            if(id>=425&&id<=428){Huts(b,id,w);if(!low)for(int k=0;k<(id==426?3:1);k++){float x=(k-((id==426?3:1)-1)*.5f)*w/(id==426?3:1),r=id==426?w*.2f:w*.45f;for(int i=0;i<28;i++){float t=i*Mathf.PI*2/28;b.Beam(new Vector3(x+Mathf.Cos(t)*r*1.18f,id==425?.85f:.56f,Mathf.Sin(t)*r*1.18f),new Vector3(x+Mathf.Cos(t)*.025f,id==425?1.2f:.91f,Mathf.Sin(t)*.025f),.006f,new Color(.55f,.43f,.23f),6,4);}}return;}
            // Id 466 is a round base with two stacked drums and cones: t = 0 gives y = .4 and r =
            // .34·w, and t = 1 gives y = .64 and r = .27·w.
            if(id>=464&&id<=467){if(id==466){b.Cylinder(Vector3.up*.2f,w*.4f,.4f,stone,24,default,2);FrontDoor(b,0,.02f,w*.4f,.22f,.3f);for(int t=0;t<2;t++){float y=.4f+t*.24f,r=w*(.34f-t*.07f);b.Cylinder(new Vector3(0,y+.09f,0),r,.18f,wall,20,default,2);b.Cone(new Vector3(0,y+.23f,0),r*1.35f,.16f,.04f,roof,24);}
            // Ids 464, 465 and 467 use Pagoda; id 467 also adds a sphere and two posts.
            return;}Pagoda(b,id,w);if(id==467){b.Sphere(new Vector3(0,.56f,0),new Vector3(.12f,.17f,.12f),new Color(.8f,.59f,.27f),7,12,3);for(int i=-1;i<=1;i+=2)b.Box(new Vector3(i*w*.23f,.44f,0),new Vector3(.035f,.62f,.05f),wood);}return;}
            if(id==504){Pavilion(b,id,w,low);return;}
            // The 14 beams join points at angles i/14·π, which traces a half ellipse of half-width
            // 0.48·w and height 0.75. Eighteen slats then run from z = -0.3 to 0.3 across the
            // width.
            if(id==508){float rr=w*.48f;for(int i=0;i<14;i++){float a=i/14f*Mathf.PI,c=(i+1)/14f*Mathf.PI;b.Beam(new Vector3(Mathf.Cos(a)*rr,Mathf.Sin(a)*.75f,0),new Vector3(Mathf.Cos(c)*rr,Mathf.Sin(c)*.75f,0),.035f,new Color(.44f,.36f,.2f),6,6);}b.Box(new Vector3(0,.27f,-.3f),new Vector3(w*.8f,.54f,.05f),wood);FrontDoor(b,0,.01f,.05f,.19f,.36f);if(!low)for(int i=0;i<18;i++)b.Beam(new Vector3((i/17f-.5f)*w,.04f,-.3f),new Vector3((i/17f-.5f)*w,.04f,.3f),.017f,wood,2,6);return;}

            bool indian=id==297||id==299||id==304;
            if(indian){HouseRef(b,id,w,.72f,id==297?2:1,false,false,low);
                if(!low)for(int i=-1;i<=1;i++){
                    b.Box(new Vector3(i*w*.3f,.69f,.2f),new Vector3(w*.3f,.22f,.45f),wall);
                    // The count is taken before RefRoof so that b.Move can shift only what was
                    // added from that index on onto this dormer, at x = i·0.3·w and z = 0.2.
                    int first=b.Count;RefRoof(b,w*.3f+.03f,.5f,.8f,.18f,roof,false);b.Move(first,new Vector3(i*w*.3f,0,.2f));RefWindow(b,i*w*.3f,.7f,.435f,.12f,.14f,false,false);}return;}
            // Every id not matched above ends here. The height is 1.05 for ids 387 and 507 and
            // 0.74 otherwise, and the count argument is 3, 2 or 1 from the id lists.
            HouseRef(b,id,w,id==387||id==507?1.05f:.74f,id==298||id==337?3:(id==302||id==338||id==339||id==340||id==502?2:1),id==301||id==302||id==338||id==339,id==303||id==305||(id>=385&&id<=387)||id==507,low);
            if(id==500||id==506) // patio with posts and a shade cloth
            {float by=.58f; for(int i=0;i<5;i++)b.Cylinder(new Vector3((i-2)*w*.22f,.27f,by),.012f,.54f,wood,8,default,2);
                b.Box(new Vector3(0,.56f,by-.08f),new Vector3(w+.05f,.045f,.43f),roof,1);
                b.Box(new Vector3(0,.025f,by),new Vector3(w+.05f,.05f,.35f),stone);}
        }
        static void LeafCloud(Builder b, Vector3 center, Vector3 span, Color c, bool low)
        {
            // A darker core sphere at 0.86 of the span fills the gaps between the cards.
            b.Sphere(center,span*.86f,c*.88f,low?3:5,low?7:11,4);
            int n=low?12:48;
            for(int i=0;i<n;i++)
            {
                // This spreads the cards over a unit sphere using the golden angle and even steps
                // in y. For n = 12, i = 0 gives y = 1 - 1/12 ≈ 0.917 and i = 11 gives y ≈ -0.917;
                // r keeps each point on the sphere.
                float a=i*2.3999632f,y=1-2f*(i+.5f)/n,r=Mathf.Sqrt(1-y*y);
                Vector3 p=center+Vector3.Scale(new Vector3(Mathf.Cos(a)*r,y,Mathf.Sin(a)*r),span);
                Vector3 n3=(p-center).normalized;
                // When the normal is nearly vertical, its cross product with up is close to zero,
                // so right is used as the tangent instead.
                Vector3 u=Vector3.Cross(n3,Vector3.up); if(u.sqrMagnitude<.01f)u=Vector3.right; u.Normalize();
                Vector3 v=Vector3.Cross(n3,u);
                float h=low?.085f:.055f; Color cc=c*UnityEngine.Random.Range(.75f,1.24f);
                // A diamond card with half-width h and a 0.7·h vertical extent, nudged outward
                // along the normal at one corner; the tint varies between 0.75 and 1.24.
                b.Quad(p-u*h,p+v*h*.7f+n3*h*.2f,p+u*h,p-v*h*.7f,cc,4);
            }
        }
        /// <summary>
        /// Trees built from a trunk, branches and clouds of small leaf cards; conifers are stacked cones.
        /// </summary>
        public static void ReferenceTree(Builder b,RashCourse.Model s,bool low)
        {
            int id=s.id;
            if(RashBrazilScenery3D.GroundFoliage(id))
            {
                // Ids 271–278 draw leaf clouds in a row (four for id 273, three otherwise) spaced
                // 0.22·W apart; other ground foliage uses HdTree.
                if(id>=271&&id<=278)
                {
                    // Hedge and shrub cut-outs are geometric leaf sheets, as in the reference sketches.
                    float W=Width(s);
                    for(int n=id==273?4:3,i=0;i<n;i++)
                        LeafCloud(b,new Vector3((i-(n-1)*.5f)*W*.22f,.3f,0),new Vector3(W*.25f,.32f,.24f),green,low);
                    return;
                }
                HdTree(b,id,low);return;
            }
            if(RashBrazilScenery3D.PalmType(id)){HdTree(b,id,low);return;}
            b.PreserveUnitHeight=true;
            // These flags are not exclusive; slim ids 393–395 are also crown, and id 430 is both
            // conifer and snow.
            bool conifer=id==99||id==109||id==114||(id>=308&&id<=311)||id==430,
                 casuarina=id==100||id==268||id==275||id==350||id==351||id==352||id==314||id==315,
                 crown=id==105||id==107||id==115||id==116||id==312||id==313||(id>=393&&id<=395),
                 conserved=id==389||id==390||id==391||id==392||(id>=473&&id<=482),
                 snow=RashCourse.CountryIndex==2||(id>=430&&id<=436),
                 slim=id>=393&&id<=395;
            float w=Mathf.Clamp(Width(s),.25f,2.2f);
            Color bark=new Color(.31f,.23f,.14f),foliage=snow?new Color(.64f,.68f,.61f):
                RashCourse.CountryIndex==4||RashCourse.CountryIndex==6?new Color(.31f,.37f,.15f):new Color(.24f,.38f,.1f);
            if(conifer||casuarina)
            {
                b.Beam(Vector3.zero,Vector3.up*.96f,.02f,bark,2,low?6:10);
                int n=low?5:9;
                for(int i=0;i<n;i++){
                    // Each layer rises 0.083 and its radius shrinks by 0.038·w. For w = 1, layer 0
                    // has 0.46 and layer 8 has about 0.156; Max keeps it at least 0.025.
                    float y=.17f+i*.083f,rr=w*(.46f-.038f*i);
                    b.Cone(Vector3.up*y,Mathf.Max(.025f,rr),.23f,.004f,
                           foliage*UnityEngine.Random.Range(.82f,1.12f),low?7:12);
                    if(!low)for(int k=0;k<9;k++){
                        // A 0.698-radian step times 9 gives about 2π, so the nine branches go once
                        // around the trunk.
                        float a=k*.698f;
                        b.Beam(new Vector3(0,y+.035f,0),
                            new Vector3(Mathf.Cos(a)*rr,y-.04f,Mathf.Sin(a)*rr),.006f,bark,2,4);}
                }
                return;
            }
            float br=slim?.11f:.025f;
            b.Beam(Vector3.zero,new Vector3(.02f,.56f,0),br,bark,2,low?7:12);
            // Five root-flare beams sit 72° apart (1.2566 rad) on a ring of radius 2·br and meet
            // the trunk at height 0.13.
            if(!low)for(int i=0;i<5;i++){float a=i*1.2566f;b.Beam(new Vector3(Mathf.Cos(a)*br*2,0,Mathf.Sin(a)*br*2),new Vector3(0,.13f,0),br*.35f,bark,2,5);}
            int branches=low?5:9;
            for(int i=0;i<branches;i++)
            {
                // Golden-angle steps keep consecutive branches from lining up.
                float a=i*2.39996f;
                float r=w*(conserved?.45f:.31f);
                Vector3 inner=new Vector3(Mathf.Cos(a)*r*.45f,.49f+i%3*.05f,Mathf.Sin(a)*r*.45f);
                // Because of operator precedence, conserved trees put every tip at 0.78, while
                // others stagger the tips at .71, .80 and .89 by i % 3.
                Vector3 tip=new Vector3(Mathf.Cos(a)*r,conserved?.78f:.71f+i%3*.09f,Mathf.Sin(a)*r);
                b.Beam(Vector3.up*.31f,inner,br*.62f,bark,2,low?5:7);
                b.Beam(inner,tip,br*.32f,bark,2,low?4:6);
                // Crown trees get bare twigs at each tip instead of a leaf cloud, with a pale line
                // just above each twig when snow is set.
                if(!crown)LeafCloud(b,tip,new Vector3(w*(conserved?.23f:.21f),conserved?.075f:.18f,w*.21f),foliage,low);
                else for(int j=0;j<(low?3:7);j++)
                {
                    float aa=j*2.39996f;
                    Vector3 end=tip+new Vector3(Mathf.Cos(aa)*.12f,.08f+j*.012f,Mathf.Sin(aa)*.12f);
                    b.Beam(tip,end,.004f,bark,2,4);
                    if(snow)b.Beam(tip+Vector3.up*.007f,end+Vector3.up*.007f,.006f,new Color(.79f,.81f,.77f),4,4);
                }
            }
        }
        /// <summary>Relief panels are raised from the reference rectangle of their artwork,
        /// one card per opaque sample, with side walls along the edges.</summary>
        static void ReferenceRelief(Builder b,RashCourse.Model s,bool low)
        {
            Texture2D tex; Vector4 rect;
            // Without artwork the model falls back to Statue.
            if(!RashBrazilScenery3D.ArtFor(s.id,out tex,out rect)){Statue(b,s.id);return;}
            int W=low?30:84,H=low?44:120; float depth=s.id==468?.15f:(s.id>=446&&s.id<=449?.08f:.22f);
            // Copy the texture through a render target so its pixels can be read.
            RenderTexture rt=RenderTexture.GetTemporary(tex.width,tex.height,0,RenderTextureFormat.ARGB32);
            // The previous active target is saved and put back on the next lines, so this copy
            // leaves later rendering unchanged.
            RenderTexture prev=RenderTexture.active; Graphics.Blit(tex,rt); RenderTexture.active=rt;
            Texture2D src=new Texture2D(tex.width,tex.height,TextureFormat.RGBA32,false);
            src.ReadPixels(new Rect(0,0,tex.width,tex.height),0,0); src.Apply();
            RenderTexture.active=prev; RenderTexture.ReleaseTemporary(rt);
            // The rect is in UV units, so this is its pixel ratio. For example, rect.z = .5 and
            // rect.w = .25 on a 512×256 texture give 256/64 = 4.
            float aspect=rect.z*tex.width/(rect.w*tex.height);
            Func<int,int,Color> at=(x,y)=>src.GetPixelBilinear(rect.x+rect.z*x/W,rect.y+rect.w*y/H);
            // A low dome: edge samples stand at 0.48·depth and the centre reaches 0.88·depth.
            Func<int,int,float> hh=(x,y)=>depth*(.48f+.4f*Mathf.Sin(x/(float)W*Mathf.PI)*Mathf.Sin(y/(float)H*Mathf.PI));
            for(int z=0;z<H;z++)for(int x=0;x<W;x++)
            {
                // Samples with alpha below 0.6 are skipped; the side-wall tests use the same
                // cutoff for neighbours.
                var c=at(x,z); if(c.a<.6f)continue;
                // X is centred and scaled by aspect, and the vertical axis runs from 0 to 1, so
                // the panel is one unit tall.
                float x0=(x/(float)W-.5f)*aspect,x1=((x+1)/(float)W-.5f)*aspect,z0=z/(float)H,z1=(z+1)/(float)H;
                Vector3 a=new Vector3(x0,z0,hh(x,z)),bq=new Vector3(x1,z0,hh(x+1,z)),c3=new Vector3(x1,z1,hh(x+1,z+1)),d=new Vector3(x0,z1,hh(x,z+1));
                b.Quad(a,bq,c3,d,c);
                // Thin side walls keep the hovering stones looking like modelled relief rather than floating art.
                var side=new Color(.40f,.38f,.30f);
                // The back face lies flat at -0.4·depth, with its corners in reverse order to the
                // front card.
                b.Quad(new Vector3(x1,z0,-depth*.4f),new Vector3(x0,z0,-depth*.4f),new Vector3(x0,z1,-depth*.4f),new Vector3(x1,z1,-depth*.4f),side);
                // The four edge walls are added only at the grid border or next to a transparent
                // sample, so inner seams get none.
                if(x==0||at(x-1,z).a<.6f)b.Quad(new Vector3(x0,z0,-depth*.4f),a,d,new Vector3(x0,z1,-depth*.4f),side);
                if(x==W-1||at(x+1,z).a<.6f)b.Quad(bq,new Vector3(x1,z0,-depth*.4f),new Vector3(x1,z1,-depth*.4f),c3,side);
                if(z==0||at(x,z-1).a<.6f)b.Quad(new Vector3(x0,z0,-depth*.4f),new Vector3(x1,z0,-depth*.4f),bq,a,side);
                if(z==H-1||at(x,z+1).a<.6f)b.Quad(d,c3,new Vector3(x1,z1,-depth*.4f),new Vector3(x0,z1,-depth*.4f),side);
            }
            // Destroy cannot be used in edit mode, so the copied texture is removed with
            // DestroyImmediate there.
            if(Application.isPlaying)Destroy(src);else DestroyImmediate(src);
        }
        /// <summary>
        /// Returns true when a model was drawn for this id and false otherwise.
        /// </summary>
        public static bool ReferenceProp(Builder b,RashCourse.Model s,bool low)
        {
            int id=s.id;
            if(RashBrazilScenery3D.ReliefModel(id)){ReferenceRelief(b,s,low);return true;}
            Color red=new(.51f,.1f,.045f),stone2=new(.86f,.85f,.72f);
            if(id==125){b.Cylinder(Vector3.up*.41f,.13f,.68f,red,16,default,7);b.Cylinder(Vector3.up*.09f,.18f,.07f,stone,16,default,2);b.Sphere(Vector3.up*.78f,new Vector3(.16f,.12f,.16f),red,6,12,7f);for(int i=-1;i<=1;i+=2){b.Cylinder(new Vector3(i*.17f,.57f,0),.075f,.2f,red,12,Quaternion.Euler(0,0,90),7);b.Cylinder(new Vector3(i*.28f,.57f,0),.085f,.04f,stone,12,Quaternion.Euler(0,0,90),7);}b.Cylinder(new Vector3(0,.51f,.16f),.09f,.09f,stone,12,Quaternion.Euler(90,0,0),7);return true;}
            if(id==129){b.Cone(Vector3.up*.49f,.31f,.86f,.055f,new Color(.76f,.29f,.05f),low?10:20);b.Cylinder(Vector3.up*.03f,.36f,.06f,dark,low?8:16,default,2);b.Cone(Vector3.up*.52f,.2f,.12f,.17f,stone2,16);return true;}
            // Two posts and two rails frame 9 or 18 vertical bars; i/(count-1) spaces the bars
            // evenly from -w/2 to +w/2.
            if(id==139||id==141){float w=Width(s);for(int i=-1;i<=1;i+=2)b.Beam(new Vector3(i*w*.5f,0,0),new Vector3(i*w*.5f,.9f,0),.015f,stone,7,8);for(int i=0;i<2;i++)b.Beam(new Vector3(-w*.5f,.1f+i*.72f,0),new Vector3(w*.5f,.1f+i*.72f,0),.015f,stone,7,8);for(int i=0;i<(low?9:18);i++)b.Beam(new Vector3(((float)i/(low?8:17)-.5f)*w,.12f,0),new Vector3(((float)i/(low?8:17)-.5f)*w,.8f,0),.006f,stone,7,6);return true;}
            return false;
        }
        /// <summary>
        /// This is the pixel ratio of the art's rect when art exists, otherwise width/height with a
        /// float division.
        /// </summary>
        static float Width(RashCourse.Model s)=>RashBrazilScenery3D.ArtFor(s.id,out var t,out var r)?r.z*t.width/(r.w*t.height):(float)s.width/s.height;
    }
}
