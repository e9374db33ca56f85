using System;
using UnityEngine;

public sealed partial class RashBrazilScenery3D : MonoBehaviour
{
    static partial class Kit
    {
        static void Church(Builder b, int id)
        {
            bool cathedral = id == 262;
            float w = cathedral ? 1.02f : id == 381 ? 1.08f : 0.65f;
            b.Box(new Vector3(0, .22f, 0), new Vector3(w, .43f, .35f), wall);
            b.Roof(w + .05f, .39f, .44f, .56f, roof);
            Door(b, 0, .03f, .2f, .2f, .3f);
            for (int s=-1; s<=1; s+=2) Window(b, s*w*.33f, .28f, .2f, .1f, .14f);
            bool doubleSpire = cathedral; int count = doubleSpire ? 2 : 1;
            for (int i=0; i<count; i++)
            {
                // At the cathedral width of 1.02, the .22-wide spires at ±.37 reach .48, inside
                // the .51 half-wall.
                float x = doubleSpire ? i==0 ? -.37f : .37f : 0;
                b.Box(new Vector3(x, .59f, 0), new Vector3(.22f,.72f,.28f), wall);
                b.Box(new Vector3(x,.73f,.15f), new Vector3(.105f,.16f,.016f), dark);
                b.Cone(new Vector3(x,.99f,0),.19f,.2f,0,roof,4);
                b.Beam(new Vector3(x,1.08f,0), new Vector3(x,1.19f,0), .009f, wood, 0, 6);
                b.Beam(new Vector3(x-.032f,1.15f,0), new Vector3(x+.032f,1.15f,0), .009f, wood, 0, 6);
                for (int k=0;k<4;k++) b.Box(new Vector3(x,.54f+k*.13f,0), new Vector3(.25f,.019f,.31f), roof*.8f);
            }
            b.Box(new Vector3(0,.025f,.24f), new Vector3(w+.1f,.05f,.28f), stone);
        }
        static void Tree(Builder b, int id)
        {
            // Palms return early, so they skip the branch set, and PreserveUnitHeight is set
            // inside Palm instead.
            if (id>=230 && id<=235 || id==106) { Palm(b,id); return; }
            if (id==237) { b.PreserveUnitHeight=true; b.Beam(Vector3.zero,Vector3.up*.35f,.02f,green); return; }
            if (id==114) { b.PreserveUnitHeight=true; b.Cylinder(new Vector3(0,.4f,0),.028f,.8f,wood,8); return; }
            b.PreserveUnitHeight=true;
            bool wide = id==101 || id==102 || id==103 || id==236;
            float h = wide ? .52f : .62f;
            b.Beam(Vector3.zero,new Vector3(.025f,h,0),.055f,wood,2);
            int branches = wide ? 9 : 6;
            for (int i=0;i<branches;i++)
            {
                // 2.4 radians is about 137.5 degrees, so successive branches never line up.
                // Through i%3 the tip heights cycle .57, .69, .81.
                float a=i*2.4f;
                Vector3 tip=new Vector3(Mathf.Cos(a)*(wide?.25f:.17f),.57f+i%3*.12f,Mathf.Sin(a)*(wide?.24f:.16f));
                b.Beam(new Vector3(0,.28f,0),tip,.018f,wood,2);
            }
        }
        /// <summary>
        /// This uses the shared state of UnityEngine.Random, so the same call yields a different
        /// cluster each time unless the caller seeds it.
        /// </summary>
        static void Leaves(Builder b, Vector3 center, float spread, int count)
        {
            for (int i=0;i<count;i++)
            {
                Vector3 root=center+UnityEngine.Random.insideUnitSphere*spread;
                // Clamping y to a non-negative value of at most .55 keeps every leaf pointing
                // level or upward.
                Vector3 dir=UnityEngine.Random.onUnitSphere; dir.y=Mathf.Abs(dir.y)*.55f;
                Vector3 side=Vector3.Cross(dir,Vector3.up).normalized*.035f;
                Vector3 tip=root+dir*.13f, mid=(root+tip)*.5f+Vector3.up*.018f;
                // Factors above 1 brighten the green, so a leaf can come out lighter than the base
                // colour.
                b.Quad(root,mid-side,tip,mid+side,green*UnityEngine.Random.Range(.7f,1.45f),4);
            }
        }
        static void Palm(Builder b, int id)
        {
            Vector3 prev=Vector3.zero;
            for (int i=1;i<=13;i++)
            {
                float t=i/13f;
                // The id is used as the phase, so palms with different ids lean differently. The
                // sway is scaled by t, so the base stays at x 0 and the top, at y .78, moves at
                // most .07.
                Vector3 next=new Vector3(Mathf.Sin(t*1.4f+id)*.07f*t,t*.78f,0);
                // The radius tapers from .028 at the foot to .014 at the crown. prev carries the
                // last joint forward so the segments stay joined.
                b.Beam(prev,next,.028f*(1-t*.5f),wood,2,7);
                prev=next;
            }
            b.PreserveUnitHeight=true;
        }
        public static void Prop(Builder b, int id)
        {
            if (id>=22 && id<=28)
            {
                for (int i=0;i<3;i++)
                {
                    Vector3 at=new Vector3((i-1)*.35f,.22f+i%2*.14f,Mathf.Sin(i)*.17f);
                    b.Sphere(at,new Vector3(.44f,.28f+i%2*.2f,.31f),stone*UnityEngine.Random.Range(.8f,1.25f),5,7,3);
                }
                return;
            }
            if (id==11||id==12)
            {
                for (int i=0;i<(id==12?2:1);i++)
                {
                    // With id 12 the second crate sits .42 up on a crate .43 tall, overlapping by
                    // .01 so no gap shows.
                    b.Box(new Vector3(0,.22f+i*.42f,0),new Vector3(1.25f,.43f,.65f),new Color(.61f,.43f,.15f),6);
                    for (int s=-1;s<=1;s+=2) b.Box(new Vector3(s*.35f,.22f+i*.42f,.335f),new Vector3(.024f,.44f,.012f),wood);
                }
                return;
            }
            if (id>=17&&id<=19)
            {
                int count=id==18?7:1;
                for (int i=0;i<count;i++)
                {
                    // For id 18 the seven logs fill rows of three at y .17, .45 and .73, with the
                    // seventh alone at x -.43 on top.
                    Vector3 c=new Vector3((i%3-1)*.43f,.17f+(i/3)*.28f,0);
                    b.Beam(c+Vector3.back*.6f,c+Vector3.forward*.6f,.17f,wood,2f,9);
                    // Rotated 90° about x so the cap faces along z, sitting just past the log end
                    // at .6.
                    b.Cylinder(c+Vector3.forward*.61f,.14f,.02f,new Color(.68f,.49f,.24f),10,Quaternion.Euler(90,0,0),2f);
                }
                return;
            }
            if (id==131)
            {
                for (int side=-1;side<=1;side+=2)
                {
                    for (int s=-1;s<=1;s+=2)
                        b.Beam(new Vector3(s*.25f,0,side*.15f),new Vector3(s*.08f,1,side*.06f),.013f,stone);
                    for (int i=0;i<5;i++)
                    {
                        // half is this rung's half-width and top is the next rung's. half narrows
                        // from .25 at y 0 to about .142 at y .72, and the braces cross between
                        // rungs.
                        float y=i*.18f,half=.25f*(1-y*.6f),top=.25f*(1-(y+.18f)*.6f);
                        b.Beam(new Vector3(-half,y,side*.15f),new Vector3(half,y,side*.15f),.01f,stone);
                        b.Beam(new Vector3(-half,y,side*.15f),new Vector3(top,y+.18f,side*.15f),.008f,stone);
                        b.Beam(new Vector3(half,y,side*.15f),new Vector3(-top,y+.18f,side*.15f),.008f,stone);
                    }
                }
                for (int i=0;i<5;i++)
                {
                    float y=i*.2f,half=.25f*(1-y*.6f);
                    for (int s=-1;s<=1;s+=2) b.Beam(new Vector3(s*half,y,-.15f),new Vector3(s*half,y,.15f),.009f,stone);
                }
                b.Box(new Vector3(0,.85f,0),new Vector3(.58f,.025f,.25f),stone);
                b.Box(new Vector3(0,.67f,0),new Vector3(.72f,.025f,.28f),stone);
                return;
            }
            if (id==139)
            {
                for (int i=-3;i<=3;i++) b.Beam(new Vector3(i*.12f,.08f,0),new Vector3(i*.12f,.7f,0),.012f,trim);
                b.Box(new Vector3(0,.72f,0),new Vector3(.86f,.035f,.035f),trim);
                b.Box(new Vector3(0,.12f,0),new Vector3(.86f,.035f,.035f),trim);
                return;
            }
            // Count is read before each House call so Move shifts only the pieces that call added.
            // The narrower house ends up centred at x -.43 and the wider one at +.43.
            if (id==259) { int first=b.Count; House(b,259,.72f,.55f); b.Move(first,new Vector3(-.43f,0,0)); first=b.Count; House(b,259,.84f,.6f); b.Move(first,new Vector3(.43f,0,0)); return; }
            if (GroundFoliage(id)) { b.PreserveUnitHeight=true; b.Beam(Vector3.zero,Vector3.up*.4f,.015f,green); return; }
            bool denseLeaves = id>=5 && id<=10, small = id==20;
            int clusters = id==29 || id==32 ? 5 : small ? 3 : 1;
            for (int c=0;c<clusters;c++)
            {
                // Clusters are centred on x 0 and spaced .4 apart: five span -.8 to .8, and three
                // sit at -.4, 0 and .4.
                float x=(c-(clusters-1)*.5f)*.4f; Vector3 centre=new Vector3(x,.16f,0);
                b.Sphere(centre,new Vector3(.3f,.18f,.24f),green);
                Leaves(b,centre,.26f,36);
                // ids 5 and 8 get red-orange berries, while 6, 7, 9 and 10 get golden ones.
                if (denseLeaves) for (int i=0;i<8;i++) { Vector3 end=centre+new Vector3(UnityEngine.Random.Range(-.24f,.24f),.2f+UnityEngine.Random.value*.25f,UnityEngine.Random.Range(-.15f,.15f)); b.Beam(centre,end,.007f,green); b.Sphere(end,new Vector3(.055f,.025f,.055f),id==5||id==8?new Color(.78f,.18f,.055f):new Color(.83f,.60f,.08f),3,6,3); }
            }
        }

        public static void Sign(Builder b, RashCourse.Model model)
        {
            int id=model.id;
            float aspect=(float)model.width/model.height;
            Texture2D map; Vector4 crop;
            // A crop on the art overrides the model's ratio. For example, crop.z .5 and crop.w .25
            // on a 256x256 map give an aspect of 2. Without art, a model.height of 0 makes the
            // float division infinite or NaN.
            if (ArtFor(id,out map,out crop)) aspect=crop.z*map.width/(crop.w*map.height);
            if (id==120)
            { // State traffic sign: one shaft with its two visible horizontal ribs.
                b.Cylinder(Vector3.up*.5f,.018f,1,wood,8);
                for (int i=0;i<2;i++) b.Box(new Vector3(0,.8f+i*.13f,0),new Vector3(.36f,.025f,.025f),wood);
            } else if (id==124) { // Wayside shrine: housing, opening, cross and offering bowl.
                b.Box(Vector3.up*.5f,new Vector3(.26f,.86f,.17f),wall);
                b.Roof(.35f,.28f,.91f,1.04f,roof);
                b.Box(new Vector3(0,.66f,.09f),new Vector3(.13f,.24f,.015f),dark);
                b.Sphere(new Vector3(0,.65f,.105f),new Vector3(.035f,.08f,.016f),new Color(.61f,.48f,.19f));
            } else if (id==126) { // Courtly cameras on standards.
                for (int s=-1;s<=1;s+=2) { float x=s*.13f; b.Box(new Vector3(x,.36f,0),new Vector3(.04f,.72f,.04f),wood); b.Box(new Vector3(x,.76f,0),new Vector3(.21f,.15f,.24f),new Color(.18f,.34f,.43f)); b.Cylinder(new Vector3(x,.83f,0),.105f,.24f,new Color(.18f,.34f,.43f),14,Quaternion.Euler(90,0,0)); b.Box(new Vector3(x,.79f,.125f),new Vector3(.12f,.035f,.01f),dark); b.Box(new Vector3(x,.72f,.128f),new Vector3(.11f,.026f,.008f),wall); b.Box(new Vector3(x+.114f,.85f,.035f),new Vector3(.012f,.1f,.05f),roof); }
            } else if (id==137)
            { // Railway signal: mast, lamp and counterweight.
                Color metal=new Color(.24f,.26f,.25f), counter=new Color(.10f,.115f,.10f);
                b.PreserveUnitHeight=true;
                b.Cylinder(Vector3.up*.5f,.02f,1,metal,16);
                b.Cylinder(Vector3.up*.025f,.042f,.05f,metal,16);
                b.Box(new Vector3(0,.84f,0),new Vector3(.15f,.36f,.1f),new Color(.18f,.19f,.16f),6);
                b.Box(new Vector3(0,.84f,.053f),new Vector3(.135f,.345f,.012f),counter);
                b.Box(new Vector3(0,.84f,-.064f),new Vector3(.1f,.19f,.03f),metal,6);
                for (int i=0;i<3;i++)
                {
                    float z=.945f-i*.105f;
                    b.Cylinder(new Vector3(0,z,.071f),.048f,.025f,new Color(.055f,.06f,.045f),24,Quaternion.Euler(90,0,0),6);
                    // From top to bottom the lamps are red, amber and green, and the last argument
                    // is 7, 8 or 9, one per lamp.
                    b.Sphere(new Vector3(0,z,.087f),new Vector3(.037f,.037f,.014f),
                        i==0?new Color(.6f,.04f,.015f):i==1?new Color(.8f,.43f,.015f):new Color(.02f,.5f,.09f),8,24,7+i);
                    b.Box(new Vector3(0,z+.047f,.099f),new Vector3(.11f,.009f,.085f),counter,6);
                    for (int s=-1;s<=1;s+=2) b.Box(new Vector3(s*.052f,z+.012f,.096f),new Vector3(.008f,.07f,.07f),counter,6);
                }
                for (int s=-1;s<=1;s+=2) foreach(float z in new[]{.675f,1.005f}) b.Sphere(new Vector3(s*.06f,z,.065f),Vector3.one*.005f,metal,4,8);
            } else if (id<=3 || id==117 || id==118)
            { // Guideposts and milestones are small metal plates on posts.
                b.Cylinder(Vector3.up*.5f,.035f,1,wall,8);
                for (int i=0;i<4;i++) b.Cylinder(Vector3.up*(.35f+i*.16f),.036f,.06f,id==1||id==117?roof:trim,8);
            }
            else Board(b,model,aspect);
        }

        static void RefWindow(Builder b,float x,float y,float z,float w,float h,bool low,bool arch=false)
        {
            FrontWindow(b,x,y,z,w,h);
            // Setting low drops only the shutters and arch, and the window itself is always drawn.
            if (!low)
            {
                for(int s=-1;s<=1;s+=2) b.Box(new Vector3(x+s*(w*.6f),y,z+.021f),new Vector3(w*.18f,h*1.06f,.018f),trim,2);
                if(arch) b.Cone(new Vector3(x,y+h*.57f,z),w*.6f,.06f,.01f,stone,8);
            }
        }
        static void RefRoof(Builder b,float w,float d,float y,float rise,Color c,bool low)
        {
            HdRoof(b,w,d,y,rise,c,low);
            if(!low)
            {
                for(int s=-1;s<=1;s+=2) { b.Beam(new Vector3(-w*.5f,y,s*d*.5f),new Vector3(0,y+rise,s*d*.5f),.012f,wood,2,4); b.Beam(new Vector3(w*.5f,y,s*d*.5f),new Vector3(0,y+rise,s*d*.5f),.012f,wood,2,4); }
                b.Beam(new Vector3(0,y+rise,-d*.5f),new Vector3(0,y+rise,d*.5f),.014f,c*.75f,1,6);
            }
        }
        static void Chimney(Builder b,float x,float y,float z,Color c)
        {
            b.Box(new Vector3(x,y,z),new Vector3(.1f,.25f,.12f),c);
            b.Box(new Vector3(x,y+.13f,z),new Vector3(.14f,.025f,.15f),c*.75f);
            b.Box(new Vector3(x,y+.145f,z),new Vector3(.07f,.008f,.08f),dark);
        }
        static void HouseRef(Builder b,int id,float w,float d,int stories,bool timber,bool thatch,bool low)
        {
            // Country index 2 switches every HouseRef roof to pale grey, taking precedence over
            // the thatch colour.
            bool suisse=RashCourse.CountryIndex==2;
            // Any stories value other than 2 or 3 uses the single-storey height .58.
            float h=stories==3?.84f:stories==2?.72f:.58f;
            Color c=id==337||id==340||id==502||id==503?new Color(.66f,.36f,.21f):id==298?new Color(.61f,.51f,.42f):wall;
            b.Box(new Vector3(0,h*.5f,0),new Vector3(w,h,d),c);
            b.Box(new Vector3(0,.035f,0),new Vector3(w+.035f,.07f,d+.035f),stone);
            RefRoof(b,w+.1f,d+.1f,h,thatch?.24f:.29f,suisse?new Color(.82f,.83f,.79f):thatch?new Color(.43f,.35f,.19f):roof,low);
            float zf=d*.5f+.018f;
            FrontDoor(b,-w*.08f,.025f,zf,.17f,stories==1?.37f:.29f);
            // A width of .9 gives round(2.9) = 3 columns. The clamp keeps the count between 2 and
            // 6 whatever the width.
            int cols=Mathf.Clamp(Mathf.RoundToInt(w/.31f),2,6);
            for(int s=0;s<stories;s++)
            {
                // With h .72 and two stories, the rows sit at y ≈ .25 and .54.
                float y=.18f+(s+.24f)*(h-.14f)/stories;
                for(int i=0;i<cols;i++)
                {
                    // Centres cols windows across the wall. With w .9 and 3 columns the spacing is
                    // .9/3.65 ≈ .247, giving x at -.247, 0 and .247.
                    float x=(i-(cols-1)*.5f)*w/(cols+.65f);
                    // Ground-floor windows within .18 of the door centre (-w*.08) are left out so
                    // they don't cover it.
                    if(s!=0 || Mathf.Abs(x+w*.08f)>=.18f)
                        RefWindow(b,x,y,zf,.115f,stories==1?.18f:.145f,low);
                }
                SideWindows(b,w,d,y,low?1:3);
            }
            if(!low)
            {
                for(int s=-1;s<=1;s+=2) Chimney(b,s*w*.3f,h+.23f,-d*.2f,stone);
                // Small projecting shelf marks the entrance threshold.
                b.Box(new Vector3(0,.08f,zf+.035f),new Vector3(w,.02f,.025f),stone);
            }
            if(timber)
            {
                for(int s=0;s<=stories;s++)
                {
                    // Draws stories+1 bands, floor line and eave included. stories must be at
                    // least 1, or this divides by zero.
                    float y=h*s/stories;
                    b.Box(new Vector3(0,y,zf+.025f),new Vector3(w,.02f,.018f),wood,2);
                    for(int side=-1;side<=1;side+=2) b.Box(new Vector3(side*w*.5f,y,0),new Vector3(.025f,.025f,d),wood,2);
                }
                for(int i=-2;i<=2;i++)
                {
                    float x=i*w*.23f;
                    b.Beam(new Vector3(x,.04f,zf+.025f),new Vector3(x,h,zf+.025f),.012f,wood,2,4);
                    if(!low) b.Beam(new Vector3(x,.1f,zf+.03f),new Vector3(x+w*.16f,h*.65f,zf+.03f),.009f,wood,2,4);
                }
            }
            if(thatch && !low)
                for(int i=0;i<20;i++)
                {
                    // The 20 strands span the full width, with i/19 running from 0 to 1. Each
                    // converges toward the ridge at a tenth of its x.
                    float x=(i/19f-.5f)*w;
                    b.Beam(new Vector3(x,h+.02f,-d*.55f),new Vector3(x*.1f,h+.27f,0),.006f,new Color(.54f,.43f,.23f),6,4);
                }
        }
        static void RuinedCastle(Builder b,float w,bool brick,bool low)
        {
            Color mortar=brick?new Color(.54f,.26f,.14f):stone;
            float d=.7f;
            b.Box(new Vector3(0,.25f,0),new Vector3(w,.5f,d),mortar);
            for(int s=-1;s<=1;s+=2)
            {
                float x=s*w*.36f;
                b.Box(new Vector3(x,.47f,0),new Vector3(w*.25f,.94f,.82f),mortar);
                if(brick) { b.Cone(new Vector3(x,1.03f,0),w*.18f,.28f,.01f,roof,8); for (int t=-1;t<=1;t+=2) b.Cone(new Vector3(x+t*w*.12f,.96f,.3f),.035f,.2f,.001f,roof,8); }
                else for (int b2=-1;b2<=1;b2++) b.Box(new Vector3(x+b2*w*.09f,.98f,.31f),new Vector3(w*.05f,.1f,.18f),mortar);
                for (int h=0;h<3;h++) RefWindow(b,x,.19f+h*.25f,.43f,.09f,.13f,low,true);
            }
            FrontDoor(b,0,.015f,.37f,.22f,.39f);
            SideWindows(b,w,d,.28f,3);
            // C# remainder keeps the sign, so -3 % 3 is 0 as well. Stone walls drop the merlons at
            // i = -3, 0 and 3, leaving six of nine, while brick keeps all nine.
            for(int i=-4;i<=4;i++) if(brick||i%3!=0) b.Box(new Vector3(i*w*.1f,.54f,.28f),new Vector3(w*.055f,.1f,.18f),mortar);
            if(!low) for(int j=0;j<8;j++) b.Rock(new Vector3((j-3.5f)*w/8,.025f,.44f+Mathf.Sin(j)*.06f),new Vector3(.07f,.05f,.06f),mortar,3,6);
        }
        static void ChurchRef(Builder b,int id,float w,bool low)
        {
            bool cross=id==342||id==344||id==381,campaniform=id==501;
            float nave=campaniform?.74f:.95f,eave=campaniform?.6f:.55f;
            Color c=id==381?new Color(.73f,.45f,.25f):wall;
            b.Box(new Vector3(0,eave*.5f,0),new Vector3(w,eave,nave),c);
            RefRoof(b,w+.07f,nave+.08f,eave,.22f,roof,low);
            FrontDoor(b,0,.015f,nave*.5f+.025f,campaniform?.19f:.22f,.34f);
            for(int s=-1;s<=1;s+=2) RefWindow(b,s*w*.29f,.28f,nave*.5f+.024f,.11f,.2f,low,true);
            SideWindows(b,w,nave,.3f,low?2:4);
            int towers=cross?2:1;
            for(int i=0;i<towers;i++)
            {
                // Two towers flank the front at ±w*.43. A single tower sits left at -w*.43, or
                // right at w*.29 for the campaniform church.
                float x=towers==2?(i==0?-1:1)*w*.43f:(campaniform?w*.29f:-w*.43f),z=nave*.2f;
                float side=campaniform?.18f:.24f,tall=campaniform?.92f:1.02f;
                b.Box(new Vector3(x,tall*.5f,z),new Vector3(side,tall,side),c);
                RefWindow(b,x,tall*.79f,z+side*.51f,.075f,.14f,low,true);
                if(id==382) for(int n=0;n<3;n++) RefWindow(b,x,.28f+n*.2f,z+side*.51f,.07f,.12f,low,true);
                b.Box(new Vector3(x,tall*.96f,z),new Vector3(side*1.16f,.04f,side*1.16f),stone);
                if(cross) { b.Sphere(new Vector3(x,tall+.055f,z),new Vector3(side*.45f,.1f,side*.45f),roof,5,10,1); b.Cone(new Vector3(x,tall+.15f,z),.045f,.16f,.004f,roof,10); }
                else b.Cone(new Vector3(x,tall+.09f,z),side*.68f,.23f,.003f,roof,8);
                b.Beam(new Vector3(x,tall+.21f,z),new Vector3(x,tall+.3f,z),.006f,dark,7,4);
                b.Beam(new Vector3(x-.03f,tall+.27f,z),new Vector3(x+.03f,tall+.27f,z),.006f,dark,7,4);
            }
            if(!campaniform)
            {
                b.Cylinder(new Vector3(0,.52f,nave*.5f+.035f),.075f,.018f,stone,16,Quaternion.Euler(90,0,0));
                b.Cylinder(new Vector3(0,.52f,nave*.5f+.047f),.055f,.012f,dark,12,Quaternion.Euler(90,0,0),5);
                for(int s=-1;s<=1;s+=2) b.Box(new Vector3(s*w*.44f,.28f,nave*.5f+.04f),new Vector3(.045f,.56f,.06f),stone);
            }
        }
    }
}
