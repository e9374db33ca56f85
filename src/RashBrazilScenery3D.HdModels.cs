/*
 * Generates Brazil-themed scenery meshes from a model id by adding boxes, beams, spheres,
 * cylinders, quads and rocks to a Builder. HdBuild picks a recipe from the model's id range and
 * category for plants, trees, rocks, logs, signs or props, and the low flag cuts segment and leaf
 * counts and skips small details. Build is a separate entry point: it tries CampaignBuild when a
 * country is selected, otherwise falls back to the category builders, then widens solid buildings
 * before Finish turns the result into a named mesh. Many sizes and tints come from
 * UnityEngine.Random, so output depends on that shared random state when the mesh is built.
 */
using UnityEngine;

public sealed partial class RashBrazilScenery3D : MonoBehaviour
{
    private static partial class Kit
    {
        /// <summary>
        /// Draws one leaf as a strip of quads along direction, arched upward by up to 11% of length
        /// at its middle. The half-width follows sin(t·π), so the strip starts from a point
        /// (previousWidth starts at 0) and narrows back at the tip. The tint runs from 0.88× near
        /// the base to 1.06× at the tip.
        /// </summary>
        static void HdLeaf(Builder b,Vector3 origin,Vector3 direction,float length,float width,Color color,bool low)
        {
            var axis=direction.normalized; var side=Vector3.Cross(axis,Vector3.up).normalized;
            // A vertical direction makes the cross product with up zero, so a fixed sideways axis
            // is used instead.
            if(side.sqrMagnitude<.1f){side=Vector3.right;}
            int pieces=low?2:4; Vector3 previous=origin; float previousWidth=0;
            for(int i=1;i<=pieces;i++){
                float t=i/(float)pieces;
                Vector3 p=origin+axis*length*t+Vector3.up*Mathf.Sin(t*Mathf.PI)*length*.11f;
                float curved=Mathf.Sin(t*Mathf.PI)*width;
                b.Quad(previous-side*previousWidth,p-side*curved,p+side*curved,previous+side*previousWidth,color*(.88f+t*.18f),4);
                previous=p; previousWidth=curved;
            }
        }

        static void HdBush(Builder b,Vector3 center,float width,float height,int count,int flower,bool low)
        {
            for(int i=0;i<count;i++)
            {
                // 2.399963 rad is the golden angle; with d growing as the square root of
                // (i+0.5)/count, the leaf roots spread evenly over the disk. For example, with
                // count 80 and width 0.66, leaf 0 sits at d≈0.052 and leaf 79 at d≈0.658.
                float angle=i*2.399963f;
                float d=Mathf.Sqrt((i+.5f)/count)*width;
                Vector3 root=center+new Vector3(
                    Mathf.Cos(angle)*d,
                    height*(1-d/Mathf.Max(.01f,width))*.45f,
                    Mathf.Sin(angle)*d*.65f);
                // The upward part of the leaf direction varies randomly between 0.7 and 1.7, so
                // leaves tilt between fairly flat and nearly upright.
                Vector3 dir=new Vector3(Mathf.Cos(angle),.7f+Random.value,Mathf.Sin(angle));
                HdLeaf(b,root,dir,height*.7f,.016f+height*.065f,green*Random.Range(.76f,1.35f),low);
            }
            // Any nonzero flower value adds 3 or 9 flower heads on stems. Values 5 and 8 give
            // orange-red petals and every other value gives yellow. Each head is five petal
            // spheres spaced 72° apart around a wood-coloured centre.
            if(flower>0)
            {
                for(int i=0;i<(low?3:9);i++)
                {
                    float angle=i*2.4f;
                    Vector3 c=center+new Vector3(Mathf.Sin(angle)*width*.7f,height*(.65f+Random.value*.4f),Mathf.Cos(angle)*width*.5f);
                    b.Beam(c-Vector3.up*height*.5f,c,.006f,green,2,4);
                    Color petal=(flower==5||flower==8)?new Color(.8f,.2f,.055f):new Color(.88f,.66f,.12f);
                    for(int petalIndex=0;petalIndex<5;petalIndex++)
                    {
                        float petalAngle=petalIndex*Mathf.PI*2/5;
                        b.Sphere(c+new Vector3(Mathf.Cos(petalAngle)*.034f,.008f,Mathf.Sin(petalAngle)*.034f),
                            new Vector3(.029f,.013f,.029f),petal,2,5,4);
                    }
                    b.Sphere(c,Vector3.one*.018f,wood,2,5,3);
                }
            }
        }

        static void HdPlant(Builder b,int id,bool low)
        {
            // Set before any geometry is added, for every plant recipe.
            b.PreserveUnitHeight=true;
            // Ids 7, 8, 20, 29 and 30 plant three clumps, id 32 plants five, and the rest plant
            // one.
            int plants=(id==7||id==8||id==20||id==29||id==30)?3:(id==32?5:1);
            bool pointed=id==14||id==16||id==237;
            for(int index=0;index<plants;index++)
            {
                // Clumps are centred on x with 0.62 spacing: three clumps land at -0.62, 0 and
                // 0.62, with a small sin-based z jitter.
                Vector3 rootOffset=new Vector3((index-(plants-1)*.5f)*.62f,0,Mathf.Sin(index)*.13f);
                if(!pointed)
                {
                    // Only ids 5–10 pass their id on as the flower value, so only those bushes
                    // flower.
                    HdBush(b,rootOffset,plants>1?.5f:.66f,.65f,low?20:80,id>=5&&id<=10?id:0,low);
                }
                else
                {
                    // Ids 14, 16 and 237 get radiating blade leaves instead of a bush. Id 16 uses
                    // a fixed brown and the others use randomized green.
                    for(int leaf=0;leaf<(low?15:42);leaf++)
                    {
                        float angle=leaf*2.4f;
                        Color color=id==16?new Color(.53f,.31f,.1f):green*Random.Range(.8f,1.35f);
                        HdLeaf(b,rootOffset,new Vector3(Mathf.Sin(angle)*.65f,.4f+Random.value,Mathf.Cos(angle)*.65f),.65f+Random.value*.35f,.04f,color,low);
                    }
                }
            }
        }

        public static void HdTree(Builder b,int id,bool low)
        {
            b.PreserveUnitHeight=true;
            // Palm branch: a tapering, segmented trunk, a crown of arched fronds with leaflets,
            // and coconuts, after which the method returns.
            if(PalmType(id))
            {
                // Ids 230 and 232 lean in opposite directions along x; every other palm stands
                // straight.
                float lean=id==230?-.29f:id==232?.2f:0;
                Vector3 top=new Vector3(lean,.77f,0);
                Vector3 previous=Vector3.zero;
                int trunks=low?7:16;
                for(int i=1;i<=trunks;i++)
                {
                    float t=i/(float)trunks;
                    // x grows with t², so the trunk bends mostly near the top and ends exactly at
                    // top. The radius tapers to 62% at the crown.
                    Vector3 p=new Vector3(lean*t*t,t*.77f,0);
                    b.Beam(previous,p,.031f*(1-t*.38f),wood,2,low?6:10);
                    if(!low)
                    {
                        b.Cylinder(p,.033f*(1-t*.38f),.008f,wood*.7f,10,default,2);
                    }
                    previous=p;
                }
                int fronds=low?8:15;
                for(int i=0;i<fronds;i++)
                {
                    float angle=i*2.39996f;
                    Vector3 outward=new Vector3(Mathf.Sin(angle),0,Mathf.Cos(angle));
                    previous=top;
                    int segments=low?4:7;
                    for(int s=1;s<=segments;s++)
                    {
                        float t=s/(float)segments;
                        // Each frond rises by sin(t·π)·0.15 and sinks by 0.11·t, so it arches up
                        // and then droops to 0.11 below the crown at its tip, 0.46 out.
                        Vector3 p=top+outward*t*.46f+Vector3.up*(Mathf.Sin(t*Mathf.PI)*.15f-.11f*t);
                        b.Beam(previous,p,.0045f*(1-t*.7f),green*.8f,2,3);
                        Vector3 side=Vector3.Cross(outward,Vector3.up);
                        float width=.065f*(1-t*.8f);
                        b.Quad(previous-side*width,p-side*width*.85f,p+side*width*.85f,previous+side*width,green*1.25f,4);
                        // Each segment gets one or three leaflet pairs, one on each side of the
                        // frond. The leaflets always use the low-detail leaf (2 pieces), whatever
                        // the low flag says.
                        for(int leaf=0;leaf<(low?1:3);leaf++)for(int side2=-1;side2<=1;side2+=2)
                        {
                            Vector3 at=Vector3.Lerp(previous,p,(leaf+.5f)/(low?1:3));
                            HdLeaf(b,at,side*side2+outward*.45f-Vector3.up*.3f,.15f*(1-t*.6f),.024f,green*Random.Range(1.05f,1.65f),true);
                        }
                        previous=p;
                    }
                }
                for(int coconut=0;coconut<3;coconut++)
                {
                    b.Sphere(top+new Vector3(Mathf.Sin(coconut*2)*.04f,-.035f,Mathf.Cos(coconut*2)*.04f),
                        Vector3.one*.028f,new Color(.38f,.25f,.1f),3,7,3);
                }
                return;
            }
            bool mango=id==101||id==102||id==103||id==108||id==236;
            float crown=mango?.49f:.32f;
            // When art exists for the id, the crown radius follows the pixel aspect ratio of its
            // UV rectangle times 0.38, clamped to 0.22–0.6. A square 256×256 region gives 0.38,
            // and a 600×200 region gives 3×0.38=1.14, clamped to 0.6.
            if(ArtFor(id,out Texture2D art,out Vector4 uv))
            {
                crown=Mathf.Clamp(uv.z*art.width/(uv.w*art.height)*.38f,.22f,.6f);
            }
            b.Beam(Vector3.zero,new Vector3(.015f,.6f,0),mango?.055f:.035f,wood,2,low?6:10);
            // Mango trees add five root flares that run from a 0.16 circle at ground level up to
            // the trunk at height 0.25.
            if(mango)
            {
                for(int i=0;i<5;i++)
                {
                    float angle=i*Mathf.PI*2/5;
                    b.Beam(new Vector3(Mathf.Sin(angle)*.16f,0,Mathf.Cos(angle)*.16f),
                        new Vector3(0,.25f,0),.026f,wood,2,6);
                }
            }
            // Id 114 is built as seven tiers of branches with small bushes and returns before the
            // general crown. The radius shrinks with height, from 0.377 at y=0.18 to about 0.074
            // at y=0.84, and each tier is rotated by its index in radians.
            if(id==114)
            {
                for(int layer=0;layer<7;layer++)
                {
                    float y=.18f+layer*.11f;
                    float radius=(1-y)*.46f;
                    for(int i=0;i<(low?4:8);i++)
                    {
                        float angle=i*Mathf.PI*2/(low?4:8)+layer;
                        Vector3 point=new Vector3(Mathf.Sin(angle)*radius,y,Mathf.Cos(angle)*radius);
                        b.Beam(Vector3.up*(y+.1f),point,.01f,wood,2,4);
                        HdBush(b,point,radius*.5f,.14f,low?4:12,0,true);
                    }
                }
                return;
            }
            // Only the high-detail tree adds twelve thin twigs from the trunk into the crown.
            // Their tips step through four heights.
            if(!low)
            {
                for(int i=0;i<12;i++)
                {
                    float angle=i*2.39996f;
                    Vector3 root=new Vector3(.015f,.42f,0);
                    Vector3 tip=new Vector3(Mathf.Cos(angle)*crown*.7f,.65f+(i%4)*.065f,
                        Mathf.Sin(angle)*crown*.65f);
                    b.Beam(root,tip,.009f,wood*.85f,2,5);
                }
            }
            // Id 104 always gets 8 branches. Others get 11 or 14, with tips at heights 0.61, 0.73
            // and 0.85 in turn.
            int branches=id==104?8:(low?11:14);
            for(int i=0;i<branches;i++)
            {
                float angle=i*2.4f;
                // Id 109 scales every third branch to 1, 0.76 or 0.52, which gives a narrowing
                // layered crown.
                float layerScale=id==109?1-(i%3)*.24f:1;
                Vector3 tip=new Vector3(Mathf.Cos(angle)*crown*.7f*layerScale,
                    .61f+(i%3)*.12f,Mathf.Sin(angle)*crown*.65f*layerScale);
                b.Beam(new Vector3(0,.28f,0),tip,.014f,wood,2,low?4:7);
                if(!low)
                {
                    b.Sphere(tip,new Vector3(crown*.36f*layerScale,.11f,crown*.32f*layerScale),
                        green*Random.Range(1.15f,1.55f),4,7,4);
                }
                // Foliage at each branch tip is a bush, plus a leaf-blob sphere in high detail. Id
                // 97 passes 97 as the flower value, so its crown carries yellow flowers.
                HdBush(b,tip,crown*.48f*layerScale,low?.22f:.15f,low?20:48,id==97?97:0,low);
            }
        }

        static void HdRock(Builder b,int id,bool low)
        {
            // Rock count per id: 24 makes one, 27 makes two, 25 makes four, and the others make
            // three. Id 25's rocks are also 0.18 taller.
            int rocks=id==24?1:(id==27?2:(id==25?4:3));
            for(int i=0;i<rocks;i++)
            {
                // Rocks are spaced 0.43 apart along x, centred on the origin, with alternate ones
                // raised by 0.08.
                Vector3 p=new Vector3((i-(rocks-1)*.5f)*.43f,.22f+(i%2)*.08f,Mathf.Sin(i*3)*.17f);
                b.Rock(p,new Vector3(.4f,.28f+(id==25?.18f:0),.32f),stone*Random.Range(.88f,1.2f),low?3:5,low?7:11);
            }
        }

        static void HdLog(Builder b,Vector3 a,Vector3 c,float radius,bool low)
        {
            b.Beam(a,c,radius,wood,2,low?8:14);
            Vector3 axis=(c-a).normalized;
            Quaternion q=Quaternion.FromToRotation(Vector3.up,axis);
            // The end caps are rotated from +y onto the log axis and pushed 0.003 past each end,
            // so they sit just outside the beam's ends.
            b.Cylinder(c+axis*.003f,radius*.92f,.008f,new Color(.59f,.41f,.22f),low?8:18,q,6);
            b.Cylinder(a-axis*.003f,radius*.92f,.008f,new Color(.59f,.41f,.22f),low?8:18,q,6);
            if(!low)
            {
                // High detail adds seven short dark strips along the top of the log, each spanning
                // 4% of its length.
                for(int i=0;i<7;i++)
                {
                    float t=(i+.5f)/7;
                    b.Beam(Vector3.Lerp(a,c,t)+Vector3.up*radius,Vector3.Lerp(a,c,t+.04f)+Vector3.up*radius,.012f,wood*.65f,2,4);
                }
            }
        }

        public static void HdBuild(Builder b,RashCourse.Model d,bool low)
        {
            int id=d.id;
            // Checks run in order and the first match returns, so id ranges tested earlier win.
            // Ids 152–156 are ramps whatever their category.
            if(id>=152&&id<=156){BuildWorldRamp(b,id,low);return;}
            if(id>=904)
            {
                // For ids from 904 up, index 4 or 5 makes a low brown mound, 7 or 8 makes two
                // crossed logs, and any other index makes one log.
                int index=id-900;
                if(index==4||index==5)
                {
                    b.Rock(new Vector3(0,.13f,0),new Vector3(index==4?1:.95f,.24f,.65f),
                        new Color(.42f,.27f,.13f),low?3:6,low?9:18);
                    return;
                }
                int logs=(index==7||index==8)?2:1;
                for(int i=0;i<logs;i++)HdLog(b,new Vector3(-.8f+i*.4f,.17f+i*.1f,i*.15f),
                    new Vector3(.85f-i*.35f,.18f+i*.24f,i*.15f),.17f,low);
                return;
            }
            // The building category is checked before the plant id list, so a building with a
            // plant-range id is still built as a building.
            if(d.category=="building"){HdBuilding(b,id,low);return;}
            // These ids become plants even when their category is tree, because this test comes
            // before the tree check.
            if((id>=5&&id<=10)||(id>=14&&id<=16)||id==20||(id>=29&&id<=32)||id==111||id==112||id==237)
            {
                HdPlant(b,id,low);return;
            }
            if(d.category=="tree"){HdTree(b,id,low);return;}
            if(id>=22&&id<=28){HdRock(b,id,low);return;}
            if(id>=17&&id<=19)
            {
                // Id 18 stacks nine logs in rows of four: row = i/4 and x steps through -0.465,
                // -0.155, 0.155, 0.465. Ids 17 and 19 get a single log.
                int sections=id==18?9:1;
                for(int i=0;i<sections;i++){int column=i/4;float x=(i%4-1.5f)*.31f;
                    HdLog(b,new Vector3(x,.17f+column*.28f,-.53f),new Vector3(x,.17f+column*.28f,.53f),.145f,low);}
                return;
            }
            if(d.category=="sign")
            {
                // Ids up to 3 plus 117 and 118 are posts with marker faces. Id 3 is brown with
                // dark blue faces, ids 1 and 117 have red faces, and the rest use trim.
                if(id<=3||id==117||id==118)
                {
                    Color supportColor=id==3?new Color(.49f,.29f,.1f):new Color(.78f,.76f,.62f);
                    b.Cylinder(Vector3.up*.5f,.035f,1,supportColor,low?8:14,default,id==3?2:7);
                    Color faceColor=id==3?new Color(.08f,.21f,.28f):((id==1||id==117)?new Color(.65f,.1f,.04f):trim);
                    // Id 1 gets a single flat panel and a collar instead of the stacked discs.
                    if(id==1)
                    {
                        b.Box(new Vector3(0,.65f,.036f),new Vector3(.039f,.44f,.005f),faceColor,7);
                        b.Cylinder(Vector3.up*.18f,.036f,.055f,trim,12,default,2);
                        return;
                    }
                    // Id 3 stacks three discs and the others stack four, spaced 0.18 apart
                    // starting at 0.26.
                    for(int face=0;face<(id==3?3:4);face++)
                    {
                        b.Cylinder(Vector3.up*(.26f+face*.18f),.036f,.064f,faceColor,low?8:14,default,7);
                    }
                    return;
                }
                // Id 120 is a post holding three boards that widen by 0.055 each, with two stone
                // pegs on every board.
                if(id==120)
                {
                    b.Cylinder(Vector3.up*.5f,.018f,1,wood,10,default,2);
                    for(int i=0;i<3;i++)
                    {
                        float width=.28f+i*.055f;
                        b.Box(new Vector3(0,.72f+i*.12f,0),new Vector3(width,.024f,.035f),wood,2);
                        for(int side=-1;side<=1;side+=2)
                        {
                            b.Cylinder(new Vector3(side*width*.39f,.75f+i*.12f,0),
                                .009f,.035f,stone,8,default,2);
                        }
                    }
                    return;
                }
                Sign(b,d);
                return;
            }
            if(id==11||id==12)
            {
                Prop(b,id);
                // High detail scatters 45 short straw strands per layer, with random positions
                // inside ±0.61 by ±0.31. Id 12 has a second layer 0.42 higher.
                if(!low)
                {
                    for(int group=0;group<(id==12?2:1);group++)
                    {
                        for(int strand=0;strand<45;strand++)
                        {
                            float x=Random.Range(-.61f,.61f),z=Random.Range(-.31f,.31f);
                            float yy=.44f+group*.42f;
                            b.Beam(new Vector3(x,yy,z),new Vector3(x+.08f,yy+.005f,z+.035f),.003f,new Color(.69f,.49f,.19f),6,3);
                        }
                    }
                }
                return;
            }
            if(id==139)
            {
                Prop(b,id);
                for(int side=-1;side<=1;side+=2)
                {
                    b.Box(new Vector3(side*.36f,.025f,0),new Vector3(.11f,.05f,.29f),trim,7);
                }
                return;
            }
            Prop(b,id);
        }

        public static Mesh Build(RashCourse.Model d)
        {
            var b=new Builder(d.id);
            // The campaign builder is tried only when a country is selected (index above 0); its
            // false result means it did not handle the model, and the category builders run
            // instead.
            if(RashCourse.CountryIndex<=0||!CampaignBuild(b,d))
            {
                if(d.category=="building"){Building(b,d.id);}
                else if(d.category=="tree"){Tree(b,d.id);}
                else if(d.category=="sign"){Sign(b,d);}
                else{Prop(b,d.id);}
            }
            // Stretching is applied after either path, so solid buildings always end up 1.15×
            // wider and 1.85× deeper.
            if(SolidBuilding(d)){b.Stretch(new Vector3(1.15f,1,1.85f));}
            return b.Finish("Brazil model "+d.id);
        }

        static void Door(Builder b,float x,float y,float z,float w,float h)
        {
            // Doors face +z, so only a front wall (z ≥ 0) gets one; a negative z draws nothing.
            if(z<0){return;}
            b.Box(new Vector3(x,y+h*.5f,z),new Vector3(w+.04f,h+.035f,.035f),wall*.72f);
            b.Box(new Vector3(x,y+h*.5f,z+.023f),new Vector3(w,h,.025f),trim,2);
            // Three dark grooves split the door panel at its quarter widths. Each layer is pushed
            // a little further along +z so it sits in front of the one behind it.
            for(int i=1;i<4;i++){b.Box(new Vector3(x-w*.5f+w*i/4,y+h*.5f,z+.039f),new Vector3(.005f,h,.006f),dark,2);}
            b.Sphere(new Vector3(x+w*.31f,y+h*.46f,z+.056f),new Vector3(.012f,.012f,.008f),new Color(.56f,.43f,.18f),3,6,3);
        }

        static void Window(Builder b,float x,float y,float z,float w=.19f,float h=.21f)
        {
            // Windows follow the same rule: a negative z draws nothing.
            if(z<0){return;}
            b.Box(new Vector3(x,y,z),new Vector3(w+.035f,h+.04f,.025f),wall*.85f);
            // The frame, the dark glass, the cross-shaped mullion and the sill each sit slightly
            // further forward in z, in that order.
            b.Box(new Vector3(x,y,z+.017f),new Vector3(w,h,.026f),new Color(.095f,.15f,.15f),5);
            b.Box(new Vector3(x,y,z+.033f),new Vector3(.012f,h,.009f),trim);
            b.Box(new Vector3(x,y,z+.034f),new Vector3(w,.011f,.009f),trim);
            b.Box(new Vector3(x,y-h*.5f-.01f,z+.04f),new Vector3(w+.065f,.025f,.09f),wood,2);
        }

        static void House(Builder b,int id,float w=1.5f,float depth=.67f)
        {
            // Id 256 gets ochre walls, ids 257 and 258 get blue walls with a stone roof, and the
            // rest use the default wall colour.
            Color wallColor=id==256?new Color(.73f,.56f,.22f):
                ((id==257||id==258)?new Color(.36f,.57f,.65f):wall);
            b.Box(new Vector3(0,.36f,0),new Vector3(w,.68f,depth),wallColor,0f);
            b.Roof(w+.12f,depth+.14f,.7f,.98f,(id==257||id==258)?stone:roof);
            // The front door and windows sit at depth/2 plus a small offset, so they lie on the
            // front face.
            Door(b,0,.06f,depth*.5f+.018f,.23f,.48f);
            Window(b,-w*.32f,.43f,depth*.5f+.025f);
            Window(b,w*.32f,.43f,depth*.5f+.025f);
            for(int side=-1;side<=1;side+=2)
            {
                // Each gable end gets a framed dark window and a sill, mirrored by side.
                float x=side*(w*.5f+.013f);
                b.Box(new Vector3(x,.42f,0),new Vector3(.035f,.27f,.25f),wallColor*.7f,0f);
                b.Box(new Vector3(x+side*.021f,.42f,0),new Vector3(.017f,.21f,.19f),dark,5);
                b.Box(new Vector3(x+side*.035f,.42f,0),new Vector3(.012f,.21f,.012f),trim);
                b.Box(new Vector3(x+side*.035f,.42f,0),new Vector3(.012f,.012f,.19f),trim);
                b.Box(new Vector3(x+side*.04f,.28f,0),new Vector3(.065f,.025f,.28f),wood,2);
            }
            // The back windows are built directly from boxes because Door and Window draw nothing
            // at a negative z.
            for(int side=-1;side<=1;side+=2)
            {
                float x=side*w*.28f, z=-depth*.5f-.015f;
                b.Box(new Vector3(x,.43f,z),new Vector3(.27f,.27f,.025f),wallColor*.72f,0f);
                b.Box(new Vector3(x,.43f,z-.019f),new Vector3(.21f,.21f,.018f),dark,5);
                b.Box(new Vector3(x,.43f,z-.03f),new Vector3(.014f,.21f,.012f),trim);
                b.Box(new Vector3(x,.43f,z-.03f),new Vector3(.21f,.014f,.012f),trim);
            }
            // Ids 41 and 302 add a stone chimney on the roof.
            if(id==41||id==302){b.Box(new Vector3(w*.3f,.96f,-.1f),new Vector3(.12f,.37f,.13f),stone,0f);}
            if(id==302)
            {
                // The loop steps by 1, so id 302 gets three porch posts, at -0.35·w, 0 and 0.35·w.
                for(int side=-1;side<=1;side++)
                {
                    b.Beam(new Vector3(side*w*.35f,.1f,depth*.5f+.045f),new Vector3(side*w*.35f,.68f,depth*.5f+.045f),.025f,wood,2,6);
                }
            }
        }

        static void Building(Builder b,int id)
        {
            // Ids 260, 262 and 381 become churches. Otherwise specific ids get their own recipe,
            // and any id left over falls through to House.
            if(id==260||id==262||id==381){Church(b,id);return;}
            if(id==372)
            {
                // Id 372 builds three stone columns, each with a base and a capital, topped by a
                // single lintel.
                for(int i=-1;i<=1;i++)
                {
                    b.Cylinder(new Vector3(i*.2f,.45f,0),.05f,.75f,stone,12,default,2);
                    b.Box(new Vector3(i*.2f,.08f,0),new Vector3(.14f,.1f,.15f),wall);
                    b.Box(new Vector3(i*.2f,.87f,0),new Vector3(.15f,.07f,.16f),wall);
                }
                b.Box(new Vector3(0,.96f,0),new Vector3(.58f,.13f,.2f),roof);
                return;
            }
            // Id 39 is a round hut with a conical thatch roof, a door and a row of eight posts in
            // front.
            if(id==39)
            {
                b.Cylinder(new Vector3(0,.32f,0),.48f,.58f,wall,14,default,2);
                b.Cone(new Vector3(0,.86f,0),.65f,.34f,.01f,new Color(.45f,.33f,.16f),18);
                Door(b,0,.04f,.48f,.22f,.45f);
                for(int i=0;i<8;i++)
                {
                    float x=(i-3.5f)*.14f;
                    b.Beam(new Vector3(x,.06f,.58f),new Vector3(x,.24f,.58f),.013f,wood,2,6);
                }
                return;
            }
            if(id==40)
            {
                b.Box(new Vector3(.24f,.32f,-.13f),new Vector3(1.2f,.6f,.5f),wall);
                Door(b,.67f,.03f,.13f,.3f,.51f);
                Window(b,.15f,.35f,.14f,.33f,.27f);
                b.Box(new Vector3(0,.77f,.08f),new Vector3(1.95f,.11f,.95f),wall);
                b.Box(new Vector3(0,.77f,.565f),new Vector3(1.95f,.035f,.015f),roof);
                // The loop visits x = -0.7 and -0.27 and then stops before 0.16, so it builds two
                // stalls, each with a post, a counter, a dark panel, a top and a slanted rod.
                for(float x=-.7f;x<0;x+=.43f)
                {
                    b.Cylinder(new Vector3(x,.37f,.43f),.024f,.73f,trim,8,default,2);
                    b.Box(new Vector3(x,.2f,.34f),new Vector3(.18f,.37f,.18f),wall);
                    b.Box(new Vector3(x,.24f,.436f),new Vector3(.12f,.11f,.009f),dark);
                    b.Box(new Vector3(x,.39f,.34f),new Vector3(.18f,.045f,.18f),roof);
                    b.Beam(new Vector3(x+.11f,.28f,.35f),new Vector3(x+.13f,.08f,.35f),.012f,dark,0,6);
                }
                b.Box(new Vector3(-.5f,.035f,.38f),new Vector3(.8f,.06f,.42f),stone);
                return;
            }
            // Ids 38 and 45 are flat-roofed shops with a wide window, an awning and two awning
            // posts.
            if(id==38||id==45)
            {
                b.Box(new Vector3(0,.43f,0),new Vector3(1.65f,.83f,.65f),wall);
                b.Box(new Vector3(0,.94f,0),new Vector3(1.73f,.08f,.73f),roof);
                Door(b,-.33f,.04f,.35f,.32f,.57f);
                Window(b,.37f,.4f,.35f,.48f,.4f);
                b.Box(new Vector3(0,.7f,.55f),new Vector3(1.76f,.07f,.47f),trim);
                for(int side=-1;side<=1;side+=2)b.Cylinder(new Vector3(side*.78f,.34f,.72f),.018f,.69f,trim,8,default,2);
                return;
            }
            // Plain houses are 1.2 wide for id 43, 1.65 for id 42 and 1.5 otherwise, all 0.67
            // deep.
            House(b,id,id==43?1.2f:(id==42?1.65f:1.5f),.67f);
        }
    }
}
