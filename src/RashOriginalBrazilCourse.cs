using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Rash-original five-section Brazil country road.
/// </summary>
public static class RashOriginalBrazilCourse
{
    public const string Name = "BRAZIL COUNTRYSIDE";
    public const float BaseLength = 9656.064f;          // original Level 1: 2414 samples, 6 miles
    public const float ExtensionLength = BaseLength;    // Levels 2-5 are 2-5 laps
    public const float SampleSpacing = 4.0000267f;
    const int Start = 64;
    const int SamplesPerSection = 2414;

    static Vector2 N(float x, float y) => new Vector2(x, y);

    // Section-relative terrain plan.
    static readonly Vector2[][] elevations =
    {
        new[]{N(0,0),N(.15f,10),N(.35f,11),N(.60f,0),N(.82f,8),N(1,-3)},
        new[]{N(0,-3),N(.12f,-9),N(.32f,-10),N(.60f,4),N(.82f,-3),N(1,8)},
        new[]{N(0,8),N(.15f,13),N(.33f,18),N(.56f,0),N(.78f,9),N(1,-5)},
        new[]{N(0,-5),N(.28f,-14),N(.55f,4),N(.74f,-2),N(1,9)},
        new[]{N(0,9),N(.15f,24),N(.35f,-3),N(.55f,2),N(.8f,-3),N(1,-5)},
    };
    static readonly Vector2[] headings =
    {
        N(0,0), N(.055f,0), N(.10f,24), N(.16f,24), N(.23f,-24), N(.28f,-24),
        N(.34f,22), N(.41f,22), N(.47f,-18), N(.63f,-18), N(.70f,26), N(.76f,26),
        N(.84f,-22), N(.91f,-22), N(.97f,0), N(1,0)
    };

    public struct Bridge { public float distance, length; public string name;
        /// <summary>
        /// Distance is kept 18 m ahead of course distance, so callers add 18 to s or subtract 18
        /// from distance before comparing. Rio Verde: 18 + 15.35 * 1609.344 = 24721.4.
        /// </summary>
        public Bridge(float miles, float span, string title) { distance = 18 + miles * RashRaceState.UnitsPerMile; length = span; name = title; } }
    public static readonly Bridge[] RiverBridges =
    {
        new Bridge(3.45f, 34, "Riacho Creek"),
        new Bridge(15.35f, 70, "Rio Verde"),
        new Bridge(26.20f, 52, "Woodland River"),
        new Bridge(4.65f, 820, "Ponte da Liberdade")
    };
    public static bool NearBridge(float distance, float margin)
    {
        foreach (Bridge b in RiverBridges)
            if (Mathf.Abs(distance - b.distance) < b.length * .5f + margin) return true;
        return false;
    }

    /// <summary>Land remains above the original road; the displayed road below
    /// each bridge drops to a visible channel/water plane rather than terrain.</summary>
    public static float ChannelCut(float distance)
    {
        foreach (Bridge b in RiverBridges)
        {
            float half = b.length * .5f;
            // Full depth within max(2, half - 14) m of the bridge centre, fading to nothing at
            // half + 8. For Riacho Creek (34 m) that is 3 m to 25 m. Only the first bridge in
            // range counts.
            float river = 1 - Mathf.SmoothStep(0, 1,
                Mathf.InverseLerp(Mathf.Max(2, half - 14), half + 8, Mathf.Abs(distance - b.distance)));
            if (river > 0) return -(IsGrandBridge(b) ? 65 : 7) * river;
        }
        return 0;
    }

    static float Value(Vector2[] nodes, float x)
    {
        for (int i = 1; i < nodes.Length; i++)
            if (x <= nodes[i].x)
            {
                float w = Mathf.InverseLerp(nodes[i - 1].x, nodes[i].x, x);
                // Smoothstep weighting gives zero slope at every node. Node x values must rise,
                // and x past the last node returns the last y.
                return Mathf.Lerp(nodes[i - 1].y, nodes[i].y, w * w * (3 - 2 * w));
            }
        return nodes[nodes.Length - 1].y;
    }

    static int Section(float s) => Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(0, s) / BaseLength), 0, 4);

    static float RawHeading(float s)
    {
        int section = Section(s);
        float x = Mathf.Clamp01((s - section * BaseLength) / BaseLength);
        // The heading plan and the sine term are both zero at x = 0 and x = 1, so flipping the
        // sign on odd sections keeps the heading continuous at every section boundary.
        return (Value(headings, x) * (1.2f + section * .045f) +
            Mathf.Sin(x * Mathf.PI * 12) * 7 * Mathf.Sin(x * Mathf.PI) * Mathf.Sin(x * Mathf.PI))
            * (section % 2 == 0 ? 1 : -1);
    }

    /// <summary>
    /// Heading and OnGrandBridge depend on this index, so reordering RiverBridges changes which
    /// bridge they level out.
    /// </summary>
    public static Bridge GrandBridge => RiverBridges[3];
    public static bool IsGrandBridge(Bridge b) => b.length > 800;
    public static bool OnGrandBridge(float z, float margin = 0) =>
        Mathf.Abs(z - GrandBridge.distance) <= GrandBridge.length * .5f + margin;

    // The large bridge approach blends smoothly into the deck heading.
    static float Heading(float s)
    {
        float approach = GrandBridge.distance - 18;
        float dist = Mathf.Abs(s - approach), half = GrandBridge.length * .5f;
        // Within half + 16 m of the grand bridge the heading is held at its value at the bridge
        // centre, so the deck runs straight. It returns fully to the raw plan at half + 170 m.
        return Mathf.Lerp(RawHeading(approach), RawHeading(s),
            Mathf.SmoothStep(0,1,Mathf.InverseLerp(half + 16,half + 170,dist)));
    }
    static float ReferenceHeight(float s)
    {
        int section = Section(s);
        float x = Mathf.Clamp01((s - section * BaseLength) / BaseLength);
        // Each elevation row ends on the value the next row starts with (-3, 8, -5, 9), so height
        // stays continuous across sections.
        return Value(elevations[section], x) * 5;
    }
    static float CrestFraction(int part) => part == 4 ? .735f : .255f;
    public static float Height(float s)
    {
        int section = Section(s);
        float x = Mathf.Clamp01((s - section * BaseLength) / BaseLength);
        // The ripple term is zero at both ends of a section, so it never opens a step at a
        // boundary.
        float total = ReferenceHeight(s) + 9 * Mathf.Sin(x * Mathf.PI * 10) * Mathf.Pow(Mathf.Sin(x * Mathf.PI), 2);
        // The crest bump is a raised cosine, 6 m high at the crest and 0 at 60 m either side. It
        // sits a quarter of the way into most sections and near three quarters into the last.
        float local = s - (section + CrestFraction(section)) * BaseLength;
        if (Mathf.Abs(local) < 60)
            total += 6 * (1 + Mathf.Cos(local * Mathf.PI / 60)) * .5f;
        // Keep the displayed deck level through each bridge span.
        foreach (Bridge b in RiverBridges)
        {
            // Half reaches 12 m past each span end, and the height eases back to the raw plan over
            // the next 70 m.
            float approach = b.distance - 18, dist = Mathf.Abs(s - approach), half = b.length * .5f + 12;
            if (dist < half + 70)
                total = Mathf.Lerp(ReferenceHeight(approach), total,
                    Mathf.SmoothStep(0,1,Mathf.InverseLerp(half,half + 70,dist)));
        }
        return total;
    }
    static int Index(float s) => Start + Mathf.RoundToInt(s / SampleSpacing);

    public static RashCourse.Course Build(RashCourse.Course catalogue, int level)
    {
        level = Mathf.Clamp(level, 1, 5);
        float length = BaseLength * level;
        RashCourse.Course c = new RashCourse.Course{
            country = Name, countryIndex = 0, level = level, assetRoot = "Course",
            models = catalogue.models, musicSequence = catalogue.musicSequence,
            skyColor = new []{107,219,255}, miles = 6 * level,
            nativeStart = Start, nativeFinish = Start + SamplesPerSection * level,
            romSha256 = "original-kickstand-brazil-countryside-v2"
        };
        var models = new List<RashCourse.Model>(c.models);
        // Models from levels 2 to 5 are added when their files load. On a shared id, the entry
        // already present is kept.
        for (int n = 2; n <= 5; n++)
        {
            var at = Resources.Load<TextAsset>("RoadRash3/Course/level" + n);
            if (at)
                foreach (RashCourse.Model model in JsonUtility.FromJson<RashCourse.Course>(at.text).models)
                    if (!models.Exists(m => m.id == model.id)) models.Add(model);
        }
        c.models = models.ToArray();
        // The 256 samples past the finish give the road data beyond the finish line.
        int count = c.nativeFinish + 256;
        c.turn = new int[count]; c.rawTurn = new int[count]; c.height = new int[count];
        for (int i = 0; i < count; i++)
        {
            float s = (i - Start) * SampleSpacing;
            // Turn is the heading change across 4 m in steps of .09 degrees, so a 0.9 degree
            // change stores 10. Samples before Start have s below zero, which the clamps hold at
            // the start values.
            c.rawTurn[i] = c.turn[i] = Mathf.RoundToInt((Heading(s + 2) - Heading(s - 2)) / .09f);
            // Height stores the slope across 4 m in units of .002, so a 1 m rise over that span
            // stores 0.25 / .002 = 125.
            c.height[i] = Mathf.RoundToInt((Height(s + 2) - Height(s - 2)) / 4 / .002f);
        }
        var junctions = new List<RashCourse.Junction>();
        var rng = new System.Random(73152);
        for (int section = 0; section < level; section++)
        {
            float[] parts = {.045f,.51f,.89f};
            for (int part = 0; part < parts.Length; part++)
            {
                // The fixed seed and ±1% jitter (about ±97 m) keep the junction layout identical
                // on every build.
                float candidate = (section + parts[part] + ((float)rng.NextDouble()-.5f)*.02f) * BaseLength;
                for (int n = 0; n < 360; n++)
                {
                    // The search steps outward 12 m at a time, alternately ahead and behind,
                    // reaching about 2.1 km either way. If every spot fails, that part gets no
                    // junction.
                    float s = candidate + (n%2==0?1:-1) * (n/2) * 12;
                    float local = s - section * BaseLength;
                    if (local < 180 || local > BaseLength-180 || NearBridge(s+18,220) ||
                        Mathf.Abs(local-CrestFraction(section)*BaseLength) < 220) continue;
                    // Curvature is in radians per metre, so .00055 is a radius of about 1.8 km.
                    // Grade is rise over 16 m, limited to 3.5%.
                    float curve = Mathf.Abs(Heading(s+4)-Heading(s-4))*Mathf.Deg2Rad/8;
                    float grade = Mathf.Abs(Height(s+8)-Height(s-8))/16;
                    if (curve>.00055f || grade>.035f) continue;
                    bool separate = false;
                    foreach (var existing in junctions)
                        if (Mathf.Abs(s-((existing.start+2-Start)*SampleSpacing)) < 350) separate = true;
                    if (!separate)
                    {
                        // A junction spans four samples, so its centre sits at start + 2.
                        junctions.Add(new RashCourse.Junction{start=Index(s)-2,end=Index(s)+2});
                        break;
                    }
                }
            }
        }
        c.junctions = junctions.ToArray();
        var placements = new List<RashCourse.Placement>();
        Action<int,float,float,float> put = (id,s,lane,scale)=>{
            // The extra 320 m lets the clusters placed just past the final section end through.
            if (s < 0 || s > length + 320 || NearBridge(s+18,80)) return;
            RashCourse.Model model = Array.Find(c.models, m=>m.id==id); if (model==null) return;
            if (model.category=="building")
                // A building must never stand at the centre of a junction.
                foreach (RashCourse.Junction j in junctions)
                    if (Mathf.Abs(s-((j.start-Start)*SampleSpacing))<65) s+=90;
            placements.Add(new RashCourse.Placement{model=id,nativeDistance=Index(s),
                side=lane<0?-1:1,lateral=Mathf.RoundToInt(Mathf.Abs(lane)*512/15.46875f),
                scale=scale,flip=lane<0});
        };

        for (int section=0;section<level;section++)
        {
            float u=section*BaseLength;
            put(41,u+150,-34,2.7f); put(42,u+280,40,2.7f);
            put(section%2==0?260:44,u+490,-42,1.7f);
            put(40,u+680,38,3.2f);
            put(48,u+190,-15,1);put(51,u+720,18,1);
            put(254,u+1834.6522f,-39,3.2f);
            put(256,u+4248.6685f,43,3.2f);
            put(257,u+6952.3667f,-42,2.8f);
            put(86,u+7048.9272f,-19,1);
            put(302,u+8304.216f,42,3);
            put(41,u+BaseLength-350,-39,2.7f);

            var gateways=new[]{.105f,.215f,.31f,.475f,.70f,.835f};
            foreach (float f in gateways)
            {
                float s=u+BaseLength*f;
                put(124,s,13,1.25f);
            }

            // Common natural roadside.
            for (int k=0;k<80;k++)
            {
                float s=u+100+k*118; if (NearBridge(s+18,100)) continue;
                bool junctionTooClose=false;
                foreach (var j in junctions)
                    if (Mathf.Abs(s-((j.start-Start)*SampleSpacing)) < 60) junctionTooClose=true;
                if (junctionTooClose) continue;
                int ds=k%2==0?-1:1;
                put(k%4==0?98:96,s,ds*(24+k%3*3),3.6f);
                put(98,s+40,-ds*(30+k%2*7),3.5f);
                put(k%2==0?29:20,s+25,ds*20,1.5f);
            }
        }

        // Each loop has its own fixed seed, so changing how many numbers one loop draws leaves the
        // other layouts unchanged.
        var fuelRng=new System.Random(94177);
        for (int section=0;section<level;section++)
        {
            float u=section*BaseLength;
            // Fuel for every section: do not rely only on the sparse model
            // instances above.
            var lowFuel=new[]{47,48,49,50,51,52,76,79,85,86,87,88,89,93,94};
            var buildings=new[]{58,59,61,62,68,69,70,71,72,73,74,240,241,246,247,248};
            for (int k=0;k<52;k++)
            {
                // Slots are 178 m apart plus up to 44 m of jitter, so the last one ends by u +
                // 9242, inside the section.
                float s=u+120+k*178+(float)fuelRng.NextDouble()*44;
                int side=k%2==0?-1:1;
                bool building=k%3==0;
                // Indexes rotate with the section so neighbouring sections get different models.
                // Every third slot is a building.
                int id=building?buildings[(k/3+section)%buildings.Length]:lowFuel[(k+section)%lowFuel.Length];
                put(id,s,side*(building?11+k%4*3:11+k%3*2),1);
            }

            // Motels, bars, garages and additional hamburger stands are spaced
            // along the entire country road.
            foreach (float f in new[]{.08f,.32f,.57f,.86f})
                for (int k=0;k<6;k++)
                {
                    float s=u+BaseLength*f+k*55;
                    int side=k%2==0?-1:1;
                    put(new[]{41,42,44,45}[k%4],s,side*(34+k%3*8),3.2f);
                    for (int j=0;j<3;j++)
                        put(lowFuel[(section+k*3+j)%lowFuel.Length],s+16+j*7,side*(11+j*1.5f),1);
                }
            int farmBuilding=0;
            foreach (var model in c.models)
            {
                // Only models with negative kind that are outside this list get placed, one of
                // each per section, 92 m apart from u + 950.
                if (model.kind>=0 || model.id==78 ||
                    Array.IndexOf(new[]{38,39,40,41,42,43,44,45,254,256,257,258,259,260,262,302,372,381,
                        1,2,3,5,6,7,8,10,11,12,14,15,16,17,18,19,20,22,23,24,25,26,27,28,29,30,31,32,
                        95,96,97,98,100,101,102,103,104,106,108,109,111,112,114,117,118,120,124,126,131,137,139,145,146,
                        170,172,174,175,195,212,215,218,219,220,229,230,231,232,233,234,235,236,237}, model.id)>=0) continue;
                if (model.id>=22 && model.id<=28 && section%2==1) continue;
                float s=u+950+farmBuilding*92;
                while (NearBridge(s+18,85)) s+=190;
                // Once the spacing passes the section end, the remaining models are left out of
                // this section.
                if (s>u+BaseLength-120) break;
                float lateral=(farmBuilding%2==0?-1:1)*(model.category=="sign"?13:
                    model.category=="building"?34:43+farmBuilding%4*7);
                // Specific readability cases.
                if (model.id==18) {s=u+205;lateral=-43;}
                if (model.id==126) {s=u+170;lateral=-12;}
                float scale=model.category=="building"?(model.id==260||model.id==262?1.8f:3.4f):model.category=="tree"?2.7f:1.6f;
                put(model.id,s,lateral,scale);
                farmBuilding++;
            }
            for (int k=0;k<12;k++) put(k%3==0?124:k%2==0?1:2,u+240+k*750,12,1.65f);
        }

        var extra=new System.Random(26019);
        for (int section=0;section<level;section++)
        {
            // A deliberately limited scatter of signs close to the road,
            // always clear of buildings and junctions.
            for (int n=0;n<24;n++)
            {
                // Twenty-four slots spread over the section less 230 m, each jittered by up to 70
                // m.
                float s=section*BaseLength+100+n*(BaseLength-230)/24+(float)extra.NextDouble()*70;
                int side=n%2==0?-1:1;
                if (NearBridge(s+18,110)) continue;
                bool clear=true;
                foreach (var j in junctions) if (Mathf.Abs(s-((j.start+2-Start)*SampleSpacing)) < 85) clear=false;
                // Only placements made before this loop are checked, so the later start and
                // section-end clusters are not tested against this scatter.
                foreach (var placement in placements)
                {
                    var m=Array.Find(c.models,x=>x.id==placement.model);
                    if (m==null || (m.category!="building" && m.id!=259)) continue;
                    if (placement.side==side &&
                        Mathf.Abs((placement.nativeDistance-Start)*SampleSpacing-s)<65) clear=false;
                }
                if (!clear) continue;
                float lateral=side*(13.734375f+(float)extra.NextDouble()*7);
                for (int j=0;j<3;j++)
                    put(22+(n+j)%7,s+j*3.2f,lateral+side*j*1.8f,0.65f+(float)extra.NextDouble()*.5f);
                if (n%3==0) put(22+n%7,s+14,side*(35+(float)extra.NextDouble()*18),1.2f);
            }
        }

        // Roadside clusters leading up to each section end.
        for (int section=1;section<=level;section++)
            for (int k=0;k<16;k++)
            {
                // Sixteen clusters 49 m apart cover the last 760 m, ending 25 m before the section
                // end.
                float s=section*BaseLength-760+k*49;
                int side=k%2==0?-1:1;
                put(new[]{41,42,44,45}[k%4],s,side*(30+k%3*6),3.3f);
                for (int j=0;j<3;j++)
                    put(new[]{48,49,50,51,52,79,85}[(k*3+j)%7],s+12+j*6,side*(15.5f+j),1);
            }
        // Roadside clusters at the start of the course.
        for (int k=0;k<8;k++)
        {
            int side=k%2==0?-1:1;
            float s=32+k*35;
            put(new[]{41,42,44,45}[k%4],s,side*(32+k%3*6),3.3f);
            for (int j=0;j<4;j++)
                put(new[]{48,49,50,51,52,79,85}[(k+j)%7],s+j*5,side*(14.5f+j*1.6f),1);
        }
        // Roadside clusters just past each section end.
        for (int section=1;section<=level;section++)
        {
            float u=section*BaseLength;
            for (int k=0;k<8;k++)
            {
                int side=k%2==0?-1:1;
                float s=u+35+k*32;
                put(new[]{41,42,44,45}[k%4],s,side*(27+k%3*7),3.3f);
                for (int j=0;j<3;j++)
                    put(new[]{48,49,50,51,52,79,85}[(k+j)%7],s-15+j*7,side*(14.5f+j*1.8f),1);
            }
        }

        // The walk runs backward so RemoveAt does not skip entries. Each 126 moves 4 samples
        // (about 16 m) past the nearest same-side building other than 40, 260 or 262. It is
        // dropped when no such building exists.
        for (int n=placements.Count-1;n>=0;n--)
            if (placements[n].model==126)
            {
                var tree=placements[n]; RashCourse.Placement nearest=null;
                int nearestDelta=int.MaxValue;
                foreach (var candidate in placements)
                {
                    var m=Array.Find(c.models,x=>x.id==candidate.model); if (m==null || m.category!="building") continue;
                    if (candidate.model==40 || candidate.model==260 || candidate.model==262) continue;
                    if (candidate.side!=tree.side) continue;
                    int delta=Mathf.Abs(candidate.nativeDistance-tree.nativeDistance);
                    if (delta<nearestDelta) {nearestDelta=delta;nearest=candidate;}
                }
                if (nearest==null) placements.RemoveAt(n);
                else
                {
                    tree.nativeDistance=nearest.nativeDistance+4;
                    tree.lateral=Mathf.RoundToInt(397.18787f);
                }
            }
        foreach (var j in junctions)
        {
            // Mirrored tall lamps either side of the junction centre.
            float Js=(j.start+2-Start)*SampleSpacing;
            put(3,Js-75,12,1.7f); put(3,Js+75,-12,1.7f);
        }
        RashRoadsideRules.Apply(c,placements);

        // Sorting after Apply keeps the final array in distance order whatever Apply leaves in the
        // list.
        placements.Sort((a,b)=>a.nativeDistance.CompareTo(b.nativeDistance));
        c.placements=placements.ToArray();
        c.roadActors=new RashCourse.Prop[0];
        var props=new List<RashCourse.Prop>();
        var propRng=new System.Random(319741);
        for (int section=0;section<level;section++)
            for (int n=0;n<14;n++)
            {
                float s=(section+(n+.4f)/14)*BaseLength; if (NearBridge(s+18,100)) continue;
                bool tooClose=false;
                foreach (var j in junctions)
                    if (Mathf.Abs(s-((j.start-Start)*SampleSpacing))<80) tooClose=true;
                if (tooClose) continue;
                props.Add(new RashCourse.Prop{nativeDistance=Index(s),
                    type=n%5==0?4+(n/5)%5:n%4,
                    lateral=propRng.Next(-155,156)});
            }
        c.roadProps=props.ToArray();
        return c;
    }
}
