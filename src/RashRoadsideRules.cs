using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class RashRoadsideRules
{
    /// <summary>
    /// 100 yards in metres.
    /// </summary>
    public const float WarningLead = 91.44f;
    const float StepMetres = RashOriginalBrazilCourse.SampleSpacing;

    public static bool Bollard(int id) => id==1 || id==2 || id==3 || id==117 || id==118;
    public static float Height(int id, float fallback) => Bollard(id) ? 1.55f
        : id==120 ? 13 : id==124 ? 4.2f : id==126 ? 2.3f : id==137 ? 6.8f : id==145 || id==146 ? 7
        : id==170 || id==172 || id==174 || id==175 || id==195 || id==212 || id==215 || id==218
        || id==219 || id==220 ? 4.1f : fallback;

    public static bool Settlement(RashCourse.Course c, float native)
    {
        int count=0;
        foreach (var p in c.placements ?? Array.Empty<RashCourse.Placement>())
        {
            var m = Array.Find(c.models, x=>x.id==p.model);
            if (m!=null && m.category=="building" && Mathf.Abs(p.nativeDistance-native)*StepMetres<170) count++;
        }
        return count>=2;
    }

    public static void Apply(RashCourse.Course c, List<RashCourse.Placement> placements)
    {
        int[] contextual={1,2,3,117,118,137,170,172,174,175,195,212,215,218,219,220};
        // Clearing these models first lets a repeat call replace them rather than stack copies.
        placements.RemoveAll(p=>Array.IndexOf(contextual,p.model)>=0);
        // Snapshot before any adds, so the settlement checks and the panel scan only see
        // non-generated placements.
        c.placements=placements.ToArray();
        Action<int,float,int,bool> add=(id,z,side,flip)=> {
            // Anything but the junction board that lands within HalfJunction+32 of a junction
            // centre is pulled back to just before that span.
            if(id!=137)foreach(var j in c.junctions){float jz=18+(j.start+2-64)*StepMetres,half=RashRoadGeometry.HalfJunction+32;if(Mathf.Abs(z-jz)<half)z=jz-half;}
            // Drops items before 18 m, within 30 m of the end, near a bridge, or whose model the
            // course lacks.
            if(z>=18&&z<=c.miles*RashRaceState.UnitsPerMile-30&&!RashOriginalBrazilCourse.NearBridge(z,55f)&&Array.Find(c.models,x=>x.id==id)!=null)
                placements.Add(new(){model=id,nativeDistance=64+Mathf.RoundToInt((z-18)/StepMetres),side=side,lateral=Mathf.RoundToInt(322.19797f),scale=1,flip=flip});
        };
        foreach(var j in c.junctions){float z=18+(j.start+2-64)*StepMetres,d=(j.end-j.start)*.5f*StepMetres+StepMetres+.75f+3; add(137,z-d,1,false);add(137,z+d,-1,true);}
        for(float z=180;z<c.miles*RashRaceState.UnitsPerMile-100;z+=420){float n=64+(z-18)/StepMetres;bool sg=Settlement(c,n);int i=Mathf.Clamp(Mathf.RoundToInt(n),0,c.turn.Length-1);float cur=Mathf.Abs(c.turn[i]); int rt=sg?215:cur>2?218:cur<.5f?220:219;add(rt,z,1,false);add(170,z,-1,false);}
        // Runs are ten pairs 12 m apart. Gentle curves outside settlements get one only every
        // fourth 330 m slot, and runs within 160 m of a junction start are skipped.
        int r=0;for(float z=240;z<c.miles*RashRaceState.UnitsPerMile-200;z+=330){int i=Mathf.Clamp(64+Mathf.RoundToInt((z-18)/StepMetres),0,c.turn.Length-1);float cur=c.turn[i]; bool sg=Settlement(c,i); if(Mathf.Abs(cur)<2&&!sg&&Mathf.FloorToInt(z/330)%4!=0)continue;bool jn=false;foreach(var j in c.junctions)if(Mathf.Abs(i-j.start)*StepMetres<160)jn=true;if(jn)continue;int id=new[]{1,2,3,117,118}[r++%5];for(int s=0;s<10;s++){add(id,z+s*12,1,false);add(id,z+s*12,-1,false);} if(!sg){int sign=Mathf.Abs(cur)>7?175:Mathf.Abs(cur)>4?172:174;add(sign,z-RashRoadsideRules.WarningLead,1,sign==172&&cur<0);}}
        // At most one board per 300 native steps, placed WarningLead ahead of panel models 58 to
        // 62.
        int panel=-99999;foreach(var p in c.placements??Array.Empty<RashCourse.Placement>())if(Array.Find(c.models,x=>x.id==p.model)!=null&&p.model>=58&&p.model<=62&&p.nativeDistance-panel>300){add(195,18+(p.nativeDistance-64)*StepMetres-RashRoadsideRules.WarningLead,1,false);panel=p.nativeDistance;}
    }
}
