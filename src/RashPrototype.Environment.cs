using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Kickstand.Menus;

public partial class RashPrototype : MonoBehaviour, ITourMenuState {
    private void CreateRoad() {
        // The island component builds its own road. The surfaces are nulled so nothing later
        // reuses stale strip materials.
        if (KickstandIsleOfMan.IsActive) {
            roadSurface = grassSurface = shoulderSurface = null;
            GameObject island = new GameObject("Isle of Man road foundation");
            island.transform.SetParent(courseWorld, false);
            island.AddComponent<KickstandIsleRoad>().Initialize(this);
            return;
        }
        roadSurface = Material(new Color(.2f,.19f,.23f)); shoulderSurface = Material(new Color(.48f,.31f,.2f));
        Material dash = new Material(Shader.Find("Rash/PixelSurface")) { color = new Color(.8588235f,.8588235f,0) };
        // The road spans ±7.734375 and the shoulders extend 2.8 beyond it. The yDelta offsets put
        // shoulders and grass below the road and put edges and the divider above it, so
        // overlapping strips don't share a depth.
        CreateStrip("Road", -7.734375f, 7.734375f, roadSurface);
        CreateStrip("Left shoulder", -10.534375f, -7.734375f, shoulderSurface, -.02f);
        CreateStrip("Right shoulder", 7.734375f, 10.534375f, shoulderSurface, -.02f);
        CreateStrip("Center divider", -.08f, .08f, dash, .075f);
        Material white = Material(Color.white);
        CreateStrip("Left white edge", -7.734375f, -7.554375f, white, .035f);
        CreateStrip("Right white edge", 7.554375f, 7.734375f, white, .035f);
        grassSurface = Material(new Color(.24f,.43f,.25f));
        CreateStrip("Left landscape", -LandscapeHalfWidth, -10.534375f, grassSurface, -.02f);
        CreateStrip("Right landscape", 10.534375f, LandscapeHalfWidth, grassSurface, -.02f);
        foreach (float junction in RashCourse.Intersections) {
            GameObject street = new GameObject("Cross street " + junction, typeof(MeshFilter), typeof(MeshRenderer));
            street.transform.SetParent(courseWorld, false);
            if (RashCourse.IsGermanyTest) street.layer = 26;
            Mesh streetMesh = RashRoadGeometry.Intersection(junction);
            courseMeshes.Add(streetMesh);
            street.GetComponent<MeshFilter>().sharedMesh = streetMesh;
            street.GetComponent<MeshRenderer>().sharedMaterial = roadSurface;
            GameObject skirt = new GameObject("Cross-street sealed rim", typeof(MeshFilter), typeof(MeshRenderer));
            skirt.transform.SetParent(street.transform, false);
            if (RashCourse.IsGermanyTest) skirt.layer = 26;
            Mesh skirtMesh = RashRoadGeometry.IntersectionSkirt(junction);
            courseMeshes.Add(skirtMesh);
            skirt.GetComponent<MeshFilter>().sharedMesh = skirtMesh;
            skirt.GetComponent<MeshRenderer>().sharedMaterial = roadSurface;
            for (int side = -1; side <= 1; side += 2) {
                // Dashes start 12 from the centre and repeat every 7 until LandscapeHalfWidth.
                // With a half width of 40 they sit at 12, 19, 26 and 33 on each side.
                for (int s = 0; 12 + s * 7 < LandscapeHalfWidth; s++) {
                    GameObject divider = new GameObject("Cross street divider", typeof(MeshFilter), typeof(MeshRenderer));
                    divider.transform.SetParent(street.transform, false);
                    if (RashCourse.IsGermanyTest) divider.layer = 26;
                    Mesh dashMesh = RashRoadGeometry.CrossDash(streetMesh, junction, side * (12 + s * 7));
                    courseMeshes.Add(dashMesh);
                    divider.GetComponent<MeshFilter>().sharedMesh = dashMesh;
                    divider.GetComponent<MeshRenderer>().sharedMaterial = dash;
                    divider.GetComponent<MeshRenderer>().shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
        }
    }

    private void CreateRaceMarkers() {
        Material clean = Material(Color.white), soot = Material(new Color(.035f,.035f,.035f));
        // Level 5 on the island has only a start line, with no finish line.
        float[] markerDistances = KickstandIsleOfMan.IsActive && level == 5
            ? new[] { RashRaceState.StartDistance }
            : new[] { RashRaceState.StartDistance, RashCourse.FinishDistance };
        foreach (float d in markerDistances) {
            for (int row=0; row<2; row++) for (int i=0; i<12; i++) {
                float width=RashCourse.HalfWidth(d)*2f;
                // Each cell is centred in one twelfth of the width. A width of 12 gives centres
                // from -5.5 to 5.5. Row 1 sits 1.1 further on, matching the block depth, so the
                // two rows abut.
                Vector3 pos=RoadPoint(d+row*1.1f,-width/2+(i+.5f)*width/12);
                CourseBlock("Race line", PrimitiveType.Cube, pos+Vector3.up*.04f,new Vector3(width/12,.025f,1.1f),(i+row)%2==0?clean:soot).transform.rotation=Quaternion.Euler(0,RashCourse.Heading(d),0);
            }
        }
    }
    private void CreateStrip(string name, float left, float right, Material mat, float yDelta = 0) {
        // Shadows and the mesh options depend on the strip name, so renaming a strip changes how
        // it is built.
        GameObject go = new GameObject(name); go.transform.SetParent(courseWorld,false); MeshFilter mf=go.AddComponent<MeshFilter>(); MeshRenderer mr=go.AddComponent<MeshRenderer>(); mr.sharedMaterial=mat; if(name=="Center divider"||name.Contains("white edge")) mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; bool off=name.Contains("shoulder")||name.Contains("landscape");
        Mesh mesh = RashRoadGeometry.Strip(name, Segments * 6f,
            left, right, yDelta, off, name == "Center divider",
            name.Contains("white edge"));
        mf.sharedMesh = mesh; courseMeshes.Add(mesh);
    }
    private void CreateEnvironment() {
        treeMat=Material(new Color(.12f,.33f,.2f)); Material brick=Material(new Color(.59f,.51f,.42f)); CreateNativeScenery(brick);
        if (KickstandIsleOfMan.IsActive) { CreateIslePopulation(); CreateIslePuddles(); }
        if (!KickstandIsleOfMan.IsActive && !RashCourse.IsOriginalTest && !RashCourse.IsSwitchback) CreateSceneryDetails(brick);
        if (!KickstandIsleOfMan.IsActive) { CreateBrazilRoadsideClusters(); if (!RashCourse.IsOriginalTest && !RashCourse.IsSwitchback) CreateRoadPedestrians(); CreateDonnyCameo(); }
        // Parts are built at unit size, then both their offsets and sizes are scaled. The 1.8 x
        // 3.6 body becomes 4.18 x 8.36, the same footprint as the cross-traffic body.
        for (int i=0;i<traffic.Cars.Count;i++) { RashTraffic.Car car=traffic.Cars[i]; float z=car.Distance; float lane=car.Lane; Vector3 p=RoadPoint(z,lane); Transform blocks=new GameObject("Moving traffic car "+i).transform; blocks.SetParent(courseWorld,false); blocks.position=p; Material mat=Material(i%2==0?new Color(.7f,.2f,.12f):new Color(.7f,.75f,.8f)); Part(blocks,"Car body",PrimitiveType.Cube,new Vector3(0,.6f,0),new Vector3(1.8f,.65f,3.6f),mat); Part(blocks,"Car roof",PrimitiveType.Cube,new Vector3(0,1.1f,0),new Vector3(1.5f,.55f,1.7f),mat); for(int w=0;w<4;w++) Part(blocks,"Car wheel",PrimitiveType.Cube,new Vector3(w%2==0?-.9f:.9f,.35f,w/2==0?-1.1f:1.1f),new Vector3(.2f,.6f,.6f),brick); Vector3 s=new Vector3(2.3222222f,1.9f,2.3222222f); foreach (Transform b in blocks) { b.localPosition=Vector3.Scale(b.localPosition,s); b.localScale=Vector3.Scale(b.localScale,s);} trafficModels.Add(blocks); originalArt.RegisterTraffic(blocks,false,i); }
        // The art index is the model's position in crossTrafficModels.
        foreach (RashCrossTraffic.Car car in crossTraffic.Cars) { Transform t=new GameObject("Cross traffic "+car.Distance).transform; t.SetParent(courseWorld,false); Material mat=Material(new Color(.75f,.64f,.16f)); Part(t,"Cross car body",PrimitiveType.Cube,new Vector3(0,.95f,0),new Vector3(4.18f,1.9f,8.36f),mat); Part(t,"Cross car roof",PrimitiveType.Cube,new Vector3(0,2.185f,0),new Vector3(3.5f,.8f,4)*.95f,mat); crossTrafficModels.Add(t); originalArt.RegisterTraffic(t,true,crossTrafficModels.Count-1); }
        float[] girlDistances = KickstandIsleOfMan.IsActive && level == 5
            ? new[] { 25f }
            : new[] { 25f, RashCourse.FinishDistance - 5f };
        foreach (float d in girlDistances)
            AddRoadActor(RashRoadActors.Kind.FlagGirl, d, RashCourse.IsGermanyTest ? KickstandMapRuntime.World.surface.flagGirlLane : 10.125f, false);
    }

    private void CreateNativeScenery(Material fallbackMaterial) {
        int alpineGridPeople = 0;
        // Thins crowd people on the alpine variant of track 2, only within 220 of the start or the
        // finish and inside lane 17.734375. The counter is shared by the placement loop and the
        // road-actor loop and only counts people that pass those checks. Candidates 1, 4, 7… are
        // kept and the other two of every three are skipped, so reordering the loops changes who
        // survives.
        bool ThinGridPerson(float go, float lane) {
            if (trackIndex != 2
                || !KickstandGermany2Map.AlpineRequested) return false;
            if (!(go < 220f
                  || Mathf.Abs(go - RashCourse.FinishDistance) < 220f)) return false;
            if (Mathf.Abs(lane) >= 17.734375f) return false;
            return alpineGridPeople++ % 3 != 0;
        }
        foreach (RashCourse.Placement p in RashCourse.Data.placements) {
            RashCourse.Model m=RashCourse.FindModel(p.model); float distance=RashCourse.Distance(p.nativeDistance);
            if (KickstandMapRuntime.Master
                && distance>KickstandMapRuntime.VisibleEnd) continue;
            if (RashCourse.IsGermanyTest && RashGermanyCourse.Variant==2 &&
                KickstandMapRuntime.Covered(distance,25)) continue;
            float lane=p.side*p.lateral*.030212402f;
            bool stagedMan = trackIndex == 2
                && KickstandGermany2Map.AlpineRequested
                && (m.id == 326 || m.id == 348);
            if (m.kind>=0 || (m.id==78 && trackIndex==0) || stagedMan) {
                // Only staged men and kind-0 actors are thinned.
                if ((stagedMan || m.kind == 0) && ThinGridPerson(distance, lane)) continue;
                RashRoadActors.Actor actor = roadActors.Add(m.id==78 || stagedMan ? RashRoadActors.Kind.Pedestrian : (RashRoadActors.Kind)m.kind,distance,lane,false);
                actor.NativeModel=m.id;
                actor.Immovable = m.id == 60;
                if (m.id == 60) { actor.WorldHeight = m.height * .059375f * 1.25f; actor.Radius *= 1.25f; }
                actor.NativeIdle = RashCourse.AssetRoot+"/Scenery/model_"+m.id;
                actor.NativeHit = RashCourse.AssetRoot+"/Actors/hit_"+m.id;
                actor.NativeHeight = m.height;
                actor.NativeSound = m.sound;
                actor.NativeSounds = m.id == 60 ? new[] { 29, 30 } : RashActorSounds.For(m.id, false);
                RashNativeActors.Model nativeModel = RashNativeActors.Get(RashCountryCatalog.Get(trackIndex).key,m.id);
                if (nativeModel!=null && nativeModel.hitVerified) actor.NativeHit=nativeModel.hitRoot;
                // This height holds only on track 0, because other tracks overwrite it below.
                if (m.id == 78) actor.WorldHeight = m.height * .0825f;
                if (m.id >= 246 && m.id <= 248) { actor.WalkSpan = .85f; actor.WalkDirection = m.id == 246 ? new Vector2(p.flip ? -1 : 1, 0) : new Vector2(0, m.id == 247 ? 1 : -1); }
                if (trackIndex != 0) {
                    // For every track except 0 this overrides the heights set above, including
                    // model 60's 1.25 scale, which is reapplied here.
                    actor.WorldHeight = m.kind == 0 ? 2.97f
                        : Mathf.Max(.8f, m.height * .059375f) * (m.id == 60 ? 1.25f : 1f);
                    // Tracks without a matched or verified hit sprite fall back to the unmapped
                    // path.
                    if (!m.hitMatched && (nativeModel == null || !nativeModel.hitVerified))
                        actor.NativeHit = RashCourse.AssetRoot + "/Actors/unmapped_" + m.id;
                }
                actor.NativeFlip = actor.StartFlip = p.flip; actorModels.Add(originalArt.RegisterRoadActor(actor,RoadPoint(distance,lane))); continue;
            }
            // Native pixels map to world units at 0.059375, so 200 pixels become 11.875.
            float height=m.height*.059375f*p.scale;
            if (m.category=="building") height*=1.2075f;
            // Pushes props off the road so their wider side past the pivot clears the edge at
            // 7.734375 by 1.2. Example: width 100, pivotX 30, native height 200, world height
            // 11.875, editorScale 1 gives 7.734 + 70*11.875/200 + 1.2 ≈ 13.09. A lane of exactly 0
            // goes to the right.
            float width=height*m.width/m.height; float clearance=7.734375f+Mathf.Max(m.pivotX,m.width-m.pivotX)*height*p.editorScale/m.height+1.2f; if(Mathf.Abs(lane)<clearance)lane=(lane<0?-1:1)*clearance;
            bool ramp = m.category == "ramp" || (m.id >= 152 && m.id <= 156);
            bool alpineRamp = KickstandGermany2Map.AlpineRequested && ramp;
            if (alpineRamp) distance = RashAlpineRampDetail.SafeDistance(distance);
            // Ramps take a fixed size and sit at ±8.384375 on the shoulder, replacing the
            // clearance lane.
            if (ramp) { height = 1.2f; width = 2.4f; lane = (lane < 0 ? -1 : 1) * 8.384375f; }
            Vector3 p0 = RoadPoint(distance,lane);
            // Blocked props are dropped before anything is created, so they get no obstacle
            // either.
            if (RashCoveredScenerySafety.Blocks(m.id,p0,Mathf.Max(2,width*p.editorScale))) continue;
            GameObject block=CourseBlock("Native country prop "+m.id,PrimitiveType.Cube,p0+Vector3.up*height*.5f,new Vector3(Mathf.Max(.15f,width),height,.3f),fallbackMaterial);
            GameObject art=alpineRamp && KickstandGermany2Map.AlpineRequested ? RashAlpineRampDetail.Create(courseWorld,p0,distance)
                : originalArt.RegisterCourseProp(block,m,height,p0,p.flip);
            if (alpineRamp && KickstandGermany2Map.AlpineRequested) block.SetActive(false);
            if (art) { RashCourseProp cs=art.AddComponent<RashCourseProp>(); cs.Model=m.id; cs.NativeDistance=p.nativeDistance; cs.Distance=distance; cs.Lane=lane; cs.EditorScale=p.editorScale; cs.YawOffset=p.yawOffset; var scenery3D=art.GetComponent<RashBrazilScenery3D>(); if(scenery3D) scenery3D.PlacementScale=p.editorScale; var sprite=art.GetComponent<SpriteRenderer>(); if(sprite) sprite.transform.localScale*=p.editorScale; }
            // Width is scaled only after the fallback block was built from the unscaled width. The
            // block gets its scale on the next line, so moving this earlier would scale it twice.
            width*=p.editorScale;
            block.transform.localScale*=p.editorScale; bool sign=m.category=="sign" || m.id==326 || m.id==327; bool bikeTraffic=m.id==117 || m.id==118;
            // Bike traffic gets a radius of 0.55 and signs 0.35. Everything else uses 0.25 of the
            // width, or 0.45 for ramps, clamped to 0.35–3. A 2.4-wide ramp gets 1.08.
            RashRoadObstacle ob=new RashRoadObstacle{Distance=distance,Lane=lane,Radius=bikeTraffic?.55f:sign?.35f:Mathf.Clamp(width*(ramp?.45f:.25f),.35f,3f),NativeModel=m.id,Name=bikeTraffic?"ROADSIDE PYLON":m.id==326||m.id==327?"SNOWMAN":m.category.ToUpperInvariant(),Breakable=sign||bikeTraffic,NativeType=ramp?10:m.nativeProp,Effect=ramp?RashRoadObstacle.EffectKind.Ramp:RashRoadObstacle.NativeEffect(m.nativeProp)};
            obstacles.Add(ob);
            if (ramp && art) {
                ob.RampVisual=art.AddComponent<RashRampVisual>();
                ob.RampVisual.Initialize();
            }
            if (sign) { if(art) art.AddComponent<RashRoadSignVisual>().Initialize(ob,p0,true); block.AddComponent<RashRoadSignVisual>().Initialize(ob,p0,false); }
        }
        bool extraAnimalsAdded=false;
        foreach (var pe in RashCourse.Data.roadActors??new RashCourse.Prop[0]) {
            float go=RashCourse.Distance(pe.nativeDistance);
            if (KickstandMapRuntime.Master
                && go>KickstandMapRuntime.VisibleEnd) continue;
            if (RashCourse.IsGermanyTest && RashGermanyCourse.Variant==2 &&
                KickstandMapRuntime.Covered(go,25)) continue;
            float lane=pe.lateral*.030212402f;
            bool smallAnimal=pe.type==28||(pe.type>=42&&pe.type<=45)||pe.type==83;
            if (pe.person && ThinGridPerson(go, lane)) continue;
            RashRoadActors.Actor a=roadActors.Add(pe.person?RashRoadActors.Kind.Pedestrian:smallAnimal?RashRoadActors.Kind.SmallAnimal:RashRoadActors.Kind.LargeAnimal,go,lane,false);
            a.NativeRoadType=pe.type;
            a.Immovable = pe.type == 119;
            // NativeHeight is the idle texture's pixel height. World height is at least 0.8, so 40
            // pixels give 2.375. The sound is -1 when the list is null or empty.
            a.NativeIdle=RashCourse.AssetRoot+"/Actors/road_"+pe.type+"_idle"; a.NativeHit=RashCourse.AssetRoot+"/Actors/road_"+pe.type+"_hit"; Texture2D tex=Resources.Load<Texture2D>("RoadRash3/" + a.NativeIdle); a.NativeHeight=tex.height; a.WorldHeight=Mathf.Max(.8f,tex.height*.059375f); a.NativeSounds=RashActorSounds.For(pe.type,true); a.NativeSound= a.NativeSounds!=null&&a.NativeSounds.Length > 0 ? a.NativeSounds[0] : -1; actorModels.Add(originalArt.RegisterRoadActor(a,RoadPoint(go,lane)));
            // Only the first type-28 animal on track 3 gets three extra copies. They are offset by
            // distance 1.5, 0 and 1.5 and by lane 1.2, 2.4 and 3.6, and share its art, heights and
            // sounds.
            if (trackIndex==3 && pe.type==28 && !extraAnimalsAdded) { extraAnimalsAdded=true; for (int extra=1;extra<4;extra++) { var al=roadActors.Add(RashRoadActors.Kind.SmallAnimal,go+extra%2*1.5f,lane+extra*1.2f,false); al.NativeRoadType=28; al.NativeIdle=a.NativeIdle; al.NativeHit=a.NativeHit; al.NativeHeight=a.NativeHeight; al.WorldHeight=a.WorldHeight; al.NativeSounds=a.NativeSounds; al.NativeSound=a.NativeSound; actorModels.Add(originalArt.RegisterRoadActor(al,RoadPoint(al.Distance,al.Lane)));} }
        }
        if (trackIndex==0 || trackIndex==1) {
            // The bull stands mid-road at 42% of the finish distance, sized 1.25x like model 60.
            RashRoadActors.Actor bull=roadActors.Add(RashRoadActors.Kind.LargeAnimal,RashCourse.FinishDistance*.42f,0,false);
            bull.NativeModel=60; bull.Immovable=true; bull.OptionalBull=true; bull.Radius=1.125f; bull.NativeIdle=RashCourse.AssetRoot+"/Actors/bull_idle"; bull.NativeHit=RashCourse.AssetRoot+"/Actors/bull_hit"; Texture2D bullTex=Resources.Load<Texture2D>("RoadRash3/"+bull.NativeIdle); bull.NativeHeight=bullTex.height; bull.WorldHeight=bullTex.height*.059375f*1.25f; bull.NativeSounds=new[]{29,30}; bull.NativeSound=29; actorModels.Add(originalArt.RegisterRoadActor(bull,RoadPoint(bull.Distance,0)));
        }
        foreach (var pe in RashCourse.Data.roadProps) {
            // Here lane holds the lateral offset, not a distance.
            float go=RashCourse.Distance(pe.nativeDistance); float lane=pe.lateral*.030212402f;
            if (KickstandMapRuntime.Master
                && go>KickstandMapRuntime.VisibleEnd) continue;
            if (RashCourse.IsGermanyTest && RashGermanyCourse.Variant==2 &&
                KickstandMapRuntime.Covered(go,25)) continue;
            Vector3 pos=RoadPoint(go,lane); GameObject go2=CourseBlock("Original road debris",PrimitiveType.Cube,pos+Vector3.up*.2f,new Vector3(.5f,.4f,.5f),fallbackMaterial);
            GameObject art=originalArt.RegisterProp(go2,RashCourse.AssetRoot+"/Scenery/prop_"+pe.type,.6f,pos);
            // On the Germany test track the art for types 11–13 is hidden, but the obstacle stays.
            if (trackIndex==2 && RashCourse.IsGermanyTest && pe.type>=11&&pe.type<=13 && art) art.SetActive(false);
            if (trackIndex==0 && art) art.AddComponent<RashBrazilRoadDebris>().Initialize(pe.type,go,lane);
            obstacles.Add(new RashRoadObstacle{Distance=go,Lane=lane,Radius=pe.type<=3?1.1f:.65f,Name="ROAD DEBRIS",NativeType=pe.type,Effect=RashRoadObstacle.NativeEffect(pe.type)});
        }
    }
    private void CreateSceneryDetails(Material fallbackMaterial) {
        List<RashCourse.Model> trees = new List<RashCourse.Model>(), buildings=new List<RashCourse.Model>();
        foreach (var m in RashCourse.Data.models) if(m.kind<0 && m.category=="tree") trees.Add(m); else if(m.kind<0 && m.category=="building") buildings.Add(m);
        // The seed is fixed per track (track 2 gives 7919*3 = 23757), so the layout repeats
        // between runs. Every later prop depends on the order of the rng calls. The skip at the
        // junction check happens after the draws, so it leaves the sequence intact.
        System.Random rng = new System.Random(7919*(trackIndex+1));
        int variation=0;
        // variation advances even on skipped slots, so the building/tree parity stays tied to
        // position.
        for (float z=170f; z<RashCourse.FinishDistance-120; z+=240, variation++) {
            if (RashCourse.NearIntersection(z,45)) continue;
            foreach (int side in new[]{-1,1}) for (int copy=0; copy<2; copy++) {
                List<RashCourse.Model> pool=copy==0 && variation%2==0 && buildings.Count>0?buildings:trees; if(pool.Count==0)continue;
                var m=pool[rng.Next(pool.Count)]; float go=z+(float)rng.NextDouble()*36-18, h=m.height*.059375f*(m.category=="building"?1.2075f:1);
                // Trees keep at least 3 past their clearance, at 20 (near) or 38 (far) plus up to
                // 18.
                float clear=7.734375f+Mathf.Max(m.pivotX,m.width-m.pivotX)*h/m.height+3; float x=side*(Mathf.Max(clear,copy==0?20:38)+(float)rng.NextDouble()*18);
                if (RashCourse.NearIntersection(go,RashRoadGeometry.HalfJunction+h+4)) continue; Vector3 p=RoadPoint(go,x);
                GameObject block=CourseBlock("Additional roadside "+m.category,PrimitiveType.Cube,p+Vector3.up*h*.5f,new Vector3(Mathf.Max(.15f,h*m.width/m.height),h,.3f),fallbackMaterial);
                GameObject art=originalArt.RegisterCourseProp(block,m,h,p,side<0);
                if (art) { art.name="Additional roadside "+m.category; var detail=art.AddComponent<RashSceneryDetail>(); detail.Model=m.id; detail.Distance=go; detail.Lane=x; }
                obstacles.Add(new RashRoadObstacle{Distance=go,Lane=x,Radius=Mathf.Clamp(h*m.width/m.height*.25f,.35f,3f),Name="ROADSIDE "+m.category.ToUpperInvariant()});
            }
        }
    }
    private void CreateRoadPedestrians() {
        // There is one pedestrian every 950 from 420, with a per-track jitter below 140. Track 1,
        // n=0 gives 473. When n%3 is 1 the pedestrian stands at lane 0 and does not cross. The
        // others stand on alternating shoulders at ±8.934375 and cross. n advances even for slots
        // skipped near junctions.
        int n=0; for (float z=420; z<RashCourse.FinishDistance-180; z+=950, n++) { float go=z+((trackIndex*53+n*31)%140); if(RashCourse.NearIntersection(go,40)) continue; bool shoulder=n%3!=1; float lane=shoulder?(n%2==0?-1:1)*8.934375f:(n%3-1)*2.1f; AddRoadActor(RashRoadActors.Kind.Pedestrian,go,lane,shoulder); }
    }
    private void CreateDonnyCameo() {
        if (trackIndex==2 && RashCourse.IsGermanyTest) { CreateGermanyCameos(); return; }
        if (trackIndex!=0 && trackIndex!=1 && trackIndex!=3 && trackIndex!=6) return;
        if (trackIndex==0) { CreateBrazilDonnyCameos(); return; }
        // Example: track 1, level 1 gives 568 + 120 + (137+83)%900 = 908. The value then steps
        // forward by 45 until it is clear of any junction.
        float go=568+level*120+(trackIndex*137+level*83)%900; while(RashCourse.NearIntersection(go,RashRoadGeometry.HalfJunction+24)) go+=45;
        float lane = -10.534375f;
        RashRoadActors.Actor a=roadActors.Add(RashRoadActors.Kind.Pedestrian,go,lane,false);
        // The cameo uses its own visual rather than the registered original art.
        a.NativeModel = -2;
        a.WorldHeight = 3.416427f;
        GameObject visual=new GameObject("Donny - left roadside cameo");
        visual.transform.SetParent(courseWorld,false); visual.transform.position=RoadPoint(go,lane); visual.AddComponent<SpriteRenderer>(); visual.AddComponent<RashDonnyVisual>().Initialize(a,this);
        actorModels.Add(visual);
    }
    /// <summary>
    /// Brazil's cameos: one Donny every two miles from 0.35 mile, on alternating roadsides. A spot
    /// near a junction, or near a river bridge on the original test route, moves on by 45.
    /// </summary>
    private void CreateBrazilDonnyCameos() {
        for (int n=0; ; n++) {
            float go=RashRaceState.StartDistance+(.35f+n*2)*RashRaceState.UnitsPerMile;
            while (go<RashCourse.FinishDistance && (RashCourse.NearIntersection(go,RashRoadGeometry.HalfJunction+24) || RashCourse.IsOriginalTest && RashOriginalBrazilCourse.NearBridge(go,40))) go+=45;
            if (go>RashCourse.FinishDistance-180) return;
            AddDonnyCameo(go,(n%2==0?-1:1)*(RashCourse.HalfWidth(go)+2.8f),"Brazil roadside cameo "+n);
        }
    }
    /// <summary>
    /// The Alpine course's cameos: one Donny half a mile into each of its 7-mile sections, on
    /// alternating roadsides. Spots in or beside a tunnel or gallery, on a hairpin or near a
    /// junction move on by 45.
    /// </summary>
    private void CreateGermanyCameos() {
        for (int n=0; n<RashGermanyCourse.Segments.Length; n++) {
            float go=18+(n*7+.5f)*RashGermanyCourse.Mile;
            while (go<RashCourse.FinishDistance && (KickstandMapRuntime.Covered(go,40) || RashGermanyCourse.Covered(go,40) || RashCourse.NearIntersection(go,RashRoadGeometry.HalfJunction+24) ||
                Array.Exists(RashGermanyCourse.Hairpins,h=>go>h.Start-40 && go<h.Start+h.Length+40))) go+=45;
            if (go>RashCourse.FinishDistance-180) return;
            AddDonnyCameo(go,(n%2==0?-1:1)*(RashCourse.HalfWidth(go)+2.8f),RashGermanyCourse.Segments[n].ToLowerInvariant()+" cameo");
        }
    }
    /// <summary>
    /// A Donny cameo as CreateDonnyCameo makes it: a pedestrian actor with model -2 and its own
    /// visual, added to actorModels in step with the actors.
    /// </summary>
    private void AddDonnyCameo(float go,float lane,string name) {
        RashRoadActors.Actor a=roadActors.Add(RashRoadActors.Kind.Pedestrian,go,lane,false);
        a.NativeModel = -2;
        a.WorldHeight = 3.416427f;
        GameObject visual=new GameObject("Donny - "+name);
        visual.transform.SetParent(courseWorld,false); visual.transform.position=RoadPoint(go,lane); visual.AddComponent<SpriteRenderer>(); visual.AddComponent<RashDonnyVisual>().Initialize(a,this);
        actorModels.Add(visual);
    }
    /// <summary>
    /// Builds the Isle of Man's world under the course root: the streamed population, roadside
    /// detail, foliage, village, architecture and street furniture, then the start paddock. Once
    /// every solid obstacle exists, islePeople buckets them, and the population's people and
    /// animals, then the farm people, are added with their visuals in step with the actors.
    /// A population actor with a species is an animal (a cow is large, others small); its kind
    /// may also name a RashRoadActors.Kind. Distances carry the Isle's 18 m offset.
    /// </summary>
    private void CreateIslePopulation() {
        T Builder<T>(string name) where T : Component { var o=new GameObject(name); o.transform.SetParent(courseWorld,false); return o.AddComponent<T>(); }
        Builder<KickstandIslePopulation>("Isle population").Initialize(this);
        Builder<KickstandIsleDetail>("Isle roadside detail").Initialize(this,obstacles);
        Builder<KickstandIsleFoliage>("Isle foliage").Initialize(this);
        Builder<KickstandIsleVillage>("Isle village").Initialize(this,obstacles);
        Builder<KickstandIsleArchitecture>("Isle architecture").Initialize(this,obstacles);
        Builder<KickstandIsleStreetFurniture>("Isle street furniture").Initialize(this,obstacles);
        Builder<KickstandIsleWelcome>("Isle race start").Build(this,roadActors,actorModels,originalArt,obstacles);
        islePeople=new KickstandIslePedestrians(obstacles,7919*(trackIndex+1)+level);
        int animals=0;
        foreach (var p in KickstandIslePopulation.Data.actors) {
            float go=RashRaceState.StartDistance+p.distance; if (go>RashCourse.FinishDistance-60) continue;
            if (!Enum.TryParse(p.kind,true,out RashRoadActors.Kind kind) || kind==RashRoadActors.Kind.FlagGirl)
                kind=string.IsNullOrEmpty(p.species) ? RashRoadActors.Kind.Pedestrian : p.species.StartsWith("Cow",StringComparison.OrdinalIgnoreCase) ? RashRoadActors.Kind.LargeAnimal : RashRoadActors.Kind.SmallAnimal;
            RashRoadActors.Actor a=roadActors.Add(kind,go,p.lane,p.crosses);
            a.NativeModel=p.model;
            RashCourse.Model m=p.model>0 ? RashCourse.FindModel(p.model) : null;
            if (m!=null) { a.NativeIdle=RashCourse.AssetRoot+"/Scenery/model_"+m.id; a.NativeHit=RashCourse.AssetRoot+"/Actors/hit_"+m.id; a.NativeHeight=m.height; }
            a.WorldHeight=kind==RashRoadActors.Kind.Pedestrian || m==null ? 2.97f : Mathf.Max(.8f,m.height*.059375f);
            if (kind==RashRoadActors.Kind.Pedestrian) islePeople.Assign(a); else RashIsleAnimals.Assign(a,islePeople,animals++);
            actorModels.Add(originalArt.RegisterRoadActor(a,KickstandIslePopulation.ActorPosition(go,p.lane)));
        }
        islePeople.AddFarmPeople(roadActors,a=>actorModels.Add(originalArt.RegisterRoadActor(a,KickstandIslePopulation.ActorPosition(a.Distance,a.Lane))));
    }
    private void AddRoadActor(RashRoadActors.Kind kind,float distance,float lane,bool crosses) {
        RashRoadActors.Actor a=roadActors.Add(kind,distance,lane,crosses); actorModels.Add(originalArt.RegisterRoadActor(a,RoadPoint(distance,lane)));
    }
    /// <summary>
    /// The obstacle is always in the right shoulder lane, and left only affects the art.
    /// </summary>
    private void AddWarning(string texture,float z,bool left) { Vector3 p=RoadPoint(z,10.134375f); GameObject sign=Block("Road warning",PrimitiveType.Cube,p+Vector3.up*1.8f,new Vector3(1.5f,1.5f,.12f),Material(Color.yellow)); var warning=new RashRoadObstacle{Distance=z,Lane=10.134375f,Radius=.35f,Name="ROAD SIGN",Breakable=true}; originalArt.RegisterRoadSign(sign,texture,3.1f,p,warning,left); obstacles.Add(warning); }
    private Transform MakeBike(string name, Color color) {
        Transform b=new GameObject(name).transform; Material mat=Material(color),dark=Material(new Color(.08f,.08f,.11f)),metal=Material(new Color(.6f,.6f,.61f));
        Part(b,"Front tire",PrimitiveType.Cube,new Vector3(0,.43f,.75f),new Vector3(.48f,.75f,.32f),dark); Part(b,"Rear tire",PrimitiveType.Cube,new Vector3(0,.43f,-.8f),new Vector3(.48f,.75f,.32f),dark); Part(b,"Frame",PrimitiveType.Cube,new Vector3(0,.95f,0),new Vector3(.85f,.45f,1.5f),mat); Part(b,"Tank",PrimitiveType.Cube,new Vector3(0,1.22f,.43f),new Vector3(.8f,.55f,.65f),mat); Part(b,"Rider chest",PrimitiveType.Cube,new Vector3(0,1.85f,-.25f),new Vector3(.78f,1.05f,.48f),dark); Part(b,"Helmet",PrimitiveType.Cube,new Vector3(0,2.55f,0),new Vector3(.75f,.68f,.75f),mat); Part(b,"Visor",PrimitiveType.Cube,new Vector3(0,2.53f,.42f),new Vector3(.6f,.24f,.06f),metal);
        Part(b,"Handlebars",PrimitiveType.Cube,new Vector3(0,1.37f,.72f),new Vector3(1.2f,.12f,.15f),metal); originalArt.RegisterBike(b,name=="Player"); return b;
    }
    /// <summary>
    /// Each call makes a new material and falls back to the Standard shader when the runtime asset
    /// is missing.
    /// </summary>
    static Material Material(Color color) { Material source=Resources.Load<Material>("RoadRash3/runtime_solid"); var material=source?new Material(source):new Material(Shader.Find("Standard")); material.color=color; return material; }
}
