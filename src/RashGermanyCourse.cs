using System;
using UnityEngine;

/// <summary>Test-selectable mountain layout.</summary>
public static class RashGermanyCourse
{
    /// <summary>
    /// Half a circle plus 16 m for the entry and exit ramps. Radius 60 gives 188.5 + 16 = 204.5 m.
    /// </summary>
    public struct Hairpin { public float mile,radius,sign; public float Start{get{return mile*1609.344f;}} public float Length{get{return Mathf.PI*radius+16f;}}
        public Hairpin(float m,float r,float s){mile=m;radius=r;sign=s;}}
    static readonly Hairpin[] OriginalHairpins={new Hairpin(8.2f,65,1),new Hairpin(11.2f,60,-1),new Hairpin(14.8f,55,1),new Hairpin(17.8f,55,-1),
        new Hairpin(19.4f,60,1),new Hairpin(22.5f,55,-1),new Hairpin(24.6f,50,1),new Hairpin(26.3f,65,-1),new Hairpin(27.55f,50,1)};
    static readonly Hairpin[] SecondHairpins={new Hairpin(9.2f,60,-1),new Hairpin(12.5f,60,1),new Hairpin(22.7f,60,1),new Hairpin(25.5f,65,-1)};
    public static Hairpin[] Hairpins{get{return Variant==2?SecondHairpins:OriginalHairpins;}}
    /// <summary>
    /// Start includes an 18 m offset. Callers pass course distance plus 18 to Covered, and
    /// Elevation subtracts the offset back.
    /// </summary>
    public struct Cover { public float mile,length; public bool gallery; public float Start{get{return 18f+mile*1609.344f;}}
        public Cover(float m,float l,bool g=false){mile=m;length=l;gallery=g;}}
    static readonly Cover[] OriginalCovers={new Cover(4.10f,260),new Cover(10.05f,500),new Cover(16.10f,185,true),new Cover(23.50f,260,true),new Cover(29.30f,650),new Cover(32.60f,185,true)};
    static readonly Cover[] SecondCovers={new Cover(4.60f,260),new Cover(10.80f,500),new Cover(16.10f,185,true),new Cover(23.70f,260,true),new Cover(29.40f,650),new Cover(32.50f,185,true)};
    public static Cover[] Covers{get{return Variant==2?SecondCovers:OriginalCovers;}}
    /// <summary>
    /// The margin widens both ends. The comparisons are strict, so the exact edges count as open.
    /// </summary>
    public static bool Covered(float distance,float margin=0f){foreach(var c in Covers)if(distance>c.Start-margin&&distance<c.Start+c.length+margin)return true;return false;}
    public static bool Active;
    public static int Variant=1;
    public static int Tier=1;
    public static float Mile=1609.344f;
    public static readonly string[] Segments={"VILLAGE RUN","JOCHPASS CLIMB","SKI COUNTRY","ALPINE DESCENT","CASTLE RUN"};
    static readonly Vector2[] SecondHeading={new Vector2(0,0),new Vector2(2,20),new Vector2(4,-15),new Vector2(7,90),new Vector2(9.7f,105),
        new Vector2(12,105),new Vector2(14,90),new Vector2(17,75),new Vector2(21,90),new Vector2(23.3f,75),new Vector2(25.5f,75),
        new Vector2(28,90),new Vector2(31,65),new Vector2(33,115),new Vector2(35,90)};
    static readonly Vector2[] Heights={new Vector2(0,2700),new Vector2(1,2780),new Vector2(2,2740),new Vector2(3.5f,2920),new Vector2(5,3060),
        new Vector2(7,3200),new Vector2(9,3450),new Vector2(11,3650),new Vector2(12.5f,3880),new Vector2(14,4050),new Vector2(15.5f,4100),
        new Vector2(17,4250),new Vector2(18.5f,4160),new Vector2(21,4000),new Vector2(23,3700),new Vector2(24.5f,3400),new Vector2(26,3150),
        new Vector2(28,2950),new Vector2(30,2860),new Vector2(32,2750),new Vector2(35,2600)};

    /// <summary>
    /// Resets the statics at load so a play session never inherits the previous one's settings.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset(){Active=false;Tier=1;Variant=1;}

    public static float Curve(float s)
    {
        foreach(var h in Hairpins)if(s>=h.Start&&s<=h.Start+h.Length)
        {
            float d=s-h.Start;
            // Curvature ramps linearly over the first and last 16 m. At d = 8 it is half of
            // 1/radius.
            return h.sign/h.radius*Mathf.Min(1f,Mathf.Min(d/16f,(h.Length-d)/16f))+BaseCurve(s);
        }
        return BaseCurve(s);
    }
    static float BaseCurve(float s)
    {
        if(Variant!=2)return 7e-05f*Mathf.Cos(s/500f)+4e-05f*Mathf.Cos(s/120f);
        float m=s/Mile;
        for(int i=1;i<SecondHeading.Length;i++)if(m<=SecondHeading[i].x)
        {
            float u=Mathf.InverseLerp(SecondHeading[i-1].x,SecondHeading[i].x,m),delta=SecondHeading[i].y-SecondHeading[i-1].y;
            // The weight 6u(1-u) integrates to 1, so each segment turns the heading by exactly its
            // delta in degrees.
            return delta*Mathf.Deg2Rad*6f*u*(1f-u)/((SecondHeading[i].x-SecondHeading[i-1].x)*Mile);
        }
        return 0f;
    }
    public static float ElevationFeet(float s)
    {
        float m=Mathf.Clamp(s/Mile,0,35);
        for(int i=1;i<Heights.Length;i++)if(m<=Heights[i].x)
        {
            float u=Mathf.InverseLerp(Heights[i-1].x,Heights[i].x,m);
            // Variant 2 replaces the mile-7 height with 3150 ft.
            return Mathf.Lerp(Variant==2&&Heights[i-1].x==7?3150:Heights[i-1].y,Variant==2&&Heights[i].x==7?3150:Heights[i].y,Mathf.SmoothStep(0,1,u));
        }
        return 2600;
    }
    public static float Elevation(float s)
    {
        // Feet above the 2700 ft start, converted to metres.
        float baseRelief=(ElevationFeet(s)-2700f)*.3048f;
        float openRoad=1f;
        // Undulation is zero inside a cover and returns in full 200 m beyond either end.
        foreach(var c in Covers)openRoad=Mathf.Min(openRoad,Mathf.SmoothStep(0,1,Mathf.InverseLerp(0,200,Mathf.Max(c.Start-18f-s,s-(c.Start-18f+c.length)))));
        return baseRelief+openRoad*3.2f*Mathf.Sin(s/110)*Mathf.Sin(s/600);
    }
    public static RashCourse.Course Build(RashCourse.Course source)
    {
        float length=Mathf.Clamp(Tier,1,5)*7*Mile;
        // With finish-start = ceil(length/2), each sample spans about 2 m. There are 64 samples
        // before the start and 320 after the finish.
        int start=64,finish=start+Mathf.CeilToInt(length/2f),total=finish+320;
        var c=new RashCourse.Course{country="KICKSTAND ALPENSTRASSE",countryIndex=2,level=Tier,assetRoot=source.assetRoot,
            models=source.models,musicSequence=source.musicSequence,skyColor=source.skyColor,miles=length/Mile,nativeStart=start,
            nativeFinish=finish,romSha256="kickstand-alpenstrasse-test-v1"};
        c.turn=new int[total];c.rawTurn=new int[total];c.height=new int[total];float carry=0;
        for(int i=0;i<total;i++)
        {
            float s=(i-start)*(length/(finish-start));
            // Curvature times the sample span gives the heading change. It is converted to degrees
            // and stored in 0.09° steps. The carry keeps rounding error from accumulating, so the
            // total heading is preserved.
            float raw=Curve(s)*(length/(finish-start))*Mathf.Rad2Deg/.09f+carry;
            c.rawTurn[i]=c.turn[i]=Mathf.RoundToInt(raw);carry=raw-c.turn[i];
            // Central difference over 2 m.
            c.height[i]=Mathf.RoundToInt((Elevation(s+1)-Elevation(s-1))/.004f);
        }
        var placements=new System.Collections.Generic.List<RashCourse.Placement>();
        System.Action<int,float,float,float,bool> add=(id,s,lane,scale,flip)=>{
            // Skips placements off the course, models missing from the source, and anything within
            // 35 m of a cover.
            if(s<0||s>length+100||System.Array.Find(c.models,m=>m.id==id)==null||Covered(s+18f,35f))return;
            placements.Add(new RashCourse.Placement{model=id,nativeDistance=start+Mathf.RoundToInt(s/(length/(finish-start))),
                side=lane<0?-1:1,lateral=Mathf.RoundToInt(Mathf.Abs(lane)*512/RashRaceState.RoadWidth),scale=scale,flip=flip});
        };
        // A fixed seed keeps every build identical. Adding or reordering rng calls shifts
        // everything placed after them.
        var rng=new System.Random(9102026);
        for(float z=30;z<length;z+=46){
            for(int side=-1;side<=1;side+=2){
                if(rng.NextDouble()<.85)add.Invoke(308+rng.Next(7),z+(side>0?17:0),side*(15+rng.Next(12)),1.7f+(float)rng.NextDouble()*.8f,false);
                if(rng.NextDouble()<.34)add.Invoke(17+rng.Next(3),z+12,side*(10+rng.Next(4)),.6f,false);
            }}
        foreach(var h in Hairpins)if(h.Start<length){
            add.Invoke(172,h.Start-100,11,1.15f,h.sign<0);
            add.Invoke(175,h.Start-190,11,1.2f,false);
            for(float z=h.Start-40;z<h.Start+h.Length+40;z+=18){add.Invoke(1,z,-10,1.15f,false);add.Invoke(1,z,10,1.15f,false);}
        }
        var junctions=new System.Collections.Generic.List<RashCourse.Junction>();
        for(int tier=0;tier<Tier;tier++)foreach(float miles in new[]{1.15f,3.05f,5.90f}){float s=(tier*7+miles)*RashGermanyCourse.Mile;
            // No junction within 180 m of a cover or within a hairpin's length plus 150 m.
            if(Covered(s+18f,180)||Array.Exists(Hairpins,h=>Mathf.Abs(h.Start-s)<h.Length+150))continue;
            int st=start+Mathf.RoundToInt(s/(length/(finish-start)));
            junctions.Add(new RashCourse.Junction{start=st-2,end=st+2});add.Invoke(137,s-8,11,1,false);add.Invoke(137,s+8,-11,1,true);}
        // Segment 0 uses 160 m. The others use 180 m before each 7-mile boundary, and the last of
        // these sits at the finish.
        for(int seg=0;seg<=Tier;seg++){float aid=seg==0?160f:seg*7*Mile-180;
            for(int i=-4;i<=5;i++){float z=aid+i*65;for(int side=-1;side<=1;side+=2){
                add.Invoke(338+rng.Next(8),z,side*(28+rng.Next(20)),1.35f,false);
                add.Invoke(328+rng.Next(8),z+12,side*(10+rng.Next(3)),1,false);
                if(i%3==0)add.Invoke(122,z-10,side*11,1.1f,false);}}}
        for(float mile=2.2f;mile<length/RashGermanyCourse.Mile;mile+=1.70f){float s=mile*RashGermanyCourse.Mile;
            add.Invoke(338+rng.Next(6),s,-35,1.4f,false);add.Invoke(77,s+20,12,1,false);if(rng.NextDouble()<.5)add.Invoke(320,s+80,-15,1,false);
            add.Invoke(218,s-110,11,1,false);}
        for(float m=14.9f;m<15.6f;m+=.06f){
            add.Invoke(338+rng.Next(8),m*RashGermanyCourse.Mile,-40,1.6f,false);
            add.Invoke(328+rng.Next(8),m*RashGermanyCourse.Mile+14,11,1,false);}
        for(float m=.15f;m<length/RashGermanyCourse.Mile;m+=.7f){
            // 216 is placed within 0.8 mile of a 7-mile boundary, 218 on curving road, and 220
            // elsewhere.
            add.Invoke(m%7<.8||m%7>6.3?216:(Mathf.Abs(Curve(m*RashGermanyCourse.Mile))>.00009f?218:220),m*RashGermanyCourse.Mile,11,1,false);
        }
        c.junctions=junctions.ToArray();
        c.placements=placements.ToArray();c.roadActors=new RashCourse.Prop[0];
        var props=new System.Collections.Generic.List<RashCourse.Prop>();
        for(float z=.55f;z<length/Mile-.2f;z+=.63f){
            bool junction=junctions.Exists(j=>Mathf.Abs(start+z*Mile/(length/(finish-start))-(j.start+j.end)*.5f)*(length/(finish-start))<35);
            // Props go only on near-straight road clear of junctions, covers and hairpins.
            if(!junction&&!Covered(z*Mile+18,90)&&!Array.Exists(Hairpins,h=>Mathf.Abs(h.Start-z*Mile)<h.Length+160)&&Math.Abs(Curve(z*Mile))<=.002f)
                props.Add(new RashCourse.Prop{nativeDistance=start+Mathf.RoundToInt(z*Mile/(length/(finish-start))),type=11+rng.Next(3),lateral=rng.Next(2)==0?-110:110});
        }
        c.roadProps=props.ToArray();
        return c;
    }
}
