using System;
using System.Collections.Generic;
using UnityEngine;

public static class KickstandGermany2Map
{
    public const string MapId = "kickstand.germany.alpenstrasse.dev2";
    public const string GeneratorVersion = "germany2-baseline-2026-11-10";
    public const string ResourceRoot = "Maps/Germany2/";
    public const string AlpineMapId = "kickstand.germany.alpine-assault";
    public static bool AlpineRequested { get; private set; }
    public static string SelectedResourceRoot => AlpineRequested ? "Maps/AlpineAssault/" : ResourceRoot;
    /// <summary>
    /// Selecting the current map again returns early and keeps any pending document. A real switch
    /// drops it, turns off the comparison, bumps LoadRevision and clears the active map.
    /// </summary>
    public static void SelectAlpine(bool enabled){ if(AlpineRequested==enabled) return; AlpineRequested=enabled; PendingDocument=null; ForceGeneratorComparison=false; LoadRevision++; ClearActive(); }
    public static bool SavedDataRequested { get; set; }
    public static bool ForceGeneratorComparison { get; set; }
    public static KickstandMapDocument ActiveDocument { get; private set; }
    public static int LoadRevision { get; private set; }
    public static KickstandMapDocument PendingDocument { get; private set; }
    /// <summary>
    /// This is null for format 1 documents, which carry no world settings.
    /// </summary>
    public static KickstandMapWorld Settings { get { return ActiveDocument!=null && ActiveDocument.formatVersion>=2 ? ActiveDocument.settings : null; } }
    public static string LastLoadError { get; private set; }
    public static bool Eligible { get { return RashSwitchbackCourse.Active && RashGermanyCourse.Active && RashGermanyCourse.Variant==2; } }

    /// <summary>
    /// This runs before scene load, so static state starts fresh each play session even when the
    /// domain is not reloaded. LoadRevision is left counting.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset()
    {
        AlpineRequested=false;
        SavedDataRequested=false;
        ForceGeneratorComparison=false;
        PendingDocument=null;
        ClearActive();
    }

    public static void ClearActive()
    {
        ActiveDocument=null;
        LastLoadError=null;
    }

    public static RashCourse.Course Resolve(RashCourse.Course source,int tier)
    {
        if(ForceGeneratorComparison && Eligible)
        {
            ActiveDocument=KickstandMasterMap.ForRace(BuildMaster(source),tier);
            return ActiveDocument.objects.Resolve(ActiveDocument);
        }
        if(Eligible)
        {
            try
            {
                KickstandMapDocument loaded=PendingDocument;
                if(loaded==null)
                {
                    TextAsset t=Resources.Load<TextAsset>(SelectedResourceRoot+"master");
                    if(!t) throw new InvalidOperationException("Saved Germany2 baseline is missing.");
                    loaded=KickstandMasterMap.ForRace(KickstandMapDocument.FromJson(t.text),tier);
                }
                else loaded=KickstandMapDocument.FromJson(loaded.ToJson(true));
                // A tier mismatch throws, so it ends in the generated fallback below.
                if(loaded.selectedRaceTier!=tier) throw new InvalidOperationException("Saved race tier mismatch.");
                ValidateRecipeMetadata(loaded);
                CheckWorldAssets(loaded);
                ActiveDocument=loaded;
                // Format 1 documents have no object data, so their stored course is returned as
                // is.
                return loaded.formatVersion>=2 ? loaded.objects.Resolve(loaded) : loaded.course;
            }
            catch(Exception e)
            {
                ActiveDocument=null;
                LastLoadError=e.Message;
                Debug.LogWarning("KICKSTAND Germany2 map-data fallback: "+e.Message);
            }
        }
        if(Eligible)
        {
            // Only the generated fallback clamps the tier to 1–5.
            ActiveDocument=KickstandMasterMap.ForRace(BuildMaster(source),Mathf.Clamp(tier,1,5));
            return ActiveDocument.objects.Resolve(ActiveDocument);
        }
        // When not Eligible, no map document is used at all.
        return RashSwitchbackCourse.Build(source);
    }

    static KickstandMapDocument BuildMaster(RashCourse.Course source)
    {
        int tier=RashGermanyCourse.Tier;
        try
        {
            // The master is always rebuilt from the level-5 resource, whatever course the caller
            // passed.
            TextAsset master=Resources.Load<TextAsset>("RoadRash3/Countries/germany/level5");
            if(!master) throw new InvalidOperationException("Germany2 master source is missing");
            source=JsonUtility.FromJson<RashCourse.Course>(master.text);
            RashGermanyCourse.Tier=5;
            return KickstandMasterMap.FromTierFive(Upgrade(Capture(RashGermanyCourse.Build(source))));
        }
        finally { RashGermanyCourse.Tier=tier; }
    }

    public static KickstandMapDocument Capture(RashCourse.Course course)
    {
        if(!Eligible || course.countryIndex!=2 || course.level!=RashGermanyCourse.Tier)
            throw new InvalidOperationException("Capture requires the verified Germany2 generator path.");
        // The course is copied through a JSON round trip, so later changes to the live course
        // never reach the stored document.
        RashCourse.Course snapshot=JsonUtility.FromJson<RashCourse.Course>(JsonUtility.ToJson(course));
        // Race distance starts 18 units in, with 1609.344 units per mile. For example, 35 miles
        // gives a finish of 18 + 56327.04 = 56345.04.
        float finish=RashRaceState.StartDistance+snapshot.miles*RashRaceState.UnitsPerMile;
        var sections=new List<KickstandMapDocument.SectionDefinition>();
        // Five fixed 7-mile sections cover miles 0–35. This needs at least five entries in
        // Segments.
        for(int i=0;i<5;i++) sections.Add(new KickstandMapDocument.SectionDefinition{name=RashGermanyCourse.Segments[i],startMile=i*7,endMile=(i+1)*7});
        var structures=new List<KickstandMapDocument.StructureDefinition>();
        foreach(RashGermanyCourse.Cover c in RashGermanyCourse.Covers)
            structures.Add(new KickstandMapDocument.StructureDefinition{kind=c.gallery?"avalanche-gallery":"tunnel",startDistance=c.Start,length=c.length,wallLane=9.6f,clearHeight=10.5f});
        var barriers=new List<KickstandMapDocument.BarrierDefinition>();
        foreach(RashGermanyCourse.Hairpin h in RashGermanyCourse.Hairpins)
            barriers.Add(new KickstandMapDocument.BarrierDefinition{kind="hairpin-outside-rail",startDistance=RashRaceState.StartDistance+h.Start-35f,endDistance=RashRaceState.StartDistance+h.Start+h.Length+35f,lane=-h.sign*10.2f,riderLimit=9.55f,radius=h.radius,turnSign=h.sign});
        foreach(RashGermanyCourse.Cover c in RashGermanyCourse.Covers)
            if(c.gallery) barriers.Add(new KickstandMapDocument.BarrierDefinition{kind="gallery-open-side-rail",startDistance=c.Start,endDistance=c.Start+c.length,lane=9.35f,riderLimit=8.85f});
        var m=new KickstandMapDocument{
            formatVersion=1,mapId=MapId,displayName="Germany2 / Alpenstrasse baseline",
            revision="phase1-baseline",generatorVersion=GeneratorVersion,legacyCountryIndex=2,legacyVariant=2,
            selectedRaceTier=snapshot.level,
            road=new KickstandMapDocument.RoadEncoding{
                unitsPerMile=RashRaceState.UnitsPerMile,
                unitsPerNative=(finish-RashRaceState.StartDistance)/(snapshot.nativeFinish-snapshot.nativeStart),
                degreesPerTurn=0.09f,gradePerHeight=0.002f,width=RashRaceState.RoadWidth
            },
            race=new KickstandMapDocument.RaceDefinition{raceId=MapId+".race"+snapshot.level,startDistance=RashRaceState.StartDistance,finishDistance=finish},
            sections=sections.ToArray(),course=snapshot,structures=structures.ToArray(),barriers=barriers.ToArray(),
            landmarks=new[]{
                new KickstandMapDocument.LandmarkDefinition{assetKey="church",mile=33.25f,lane=-72f,height=29f,relativeYaw=135f,minimumTier=5},
                new KickstandMapDocument.LandmarkDefinition{assetKey="castle",mile=35.10f,lane=190f,height=68f,lift=20f,relativeYaw=135f,revealMile=28f,minimumTier=5}
            },
            world=new KickstandMapDocument.WorldDefinition{
                terrainRecipe="existing-germany-world-v1",
                presentationRecipe="existing-germany-presentation-v1",
                weatherPolicy="existing-race-random-weather; capture/restore Random.state for comparisons",
                scenerySeed=9102026,forestSeed=192861,terrainTileSize=256f,terrainSampleStep=16f,buildingPadRadius=45f,
                deferredDefinitions=new[]{
                    "Terrain noise, mountain rings, pad blending and cover earthworks remain in RashGermanyWorld.",
                    "Ski lift at mile 15.1 and overlook at 20.92 remain recipe-generated.",
                    "Scenery dimensions, clearance, orientation, collision radii and appearance remain in shared builders.",
                    "Tunnel cross-sections, rail construction/collision, road snow, ice projection and lighting remain existing recipes.",
                    "Race-start weather rerolls, actors, traffic, police, music, sky and shading remain existing shared systems."
                }
            },
            assets=new KickstandMapDocument.AssetReference[0],recipes=new KickstandMapDocument.RecipeReference[0],
            limitations=new[]{
                "Phase 1 stores exact resolved course samples/placements; it does not redesign or regenerate them.",
                "World metadata inventories existing definitions; world builders still read their pinned legacy recipes, not editable map parameters.",
                "This document is not a standalone, code-independent world package. Asset manifest is a direct scenery/structure dependency inventory, not a complete game dependency graph.",
                "Per-instance stable IDs, overrides, editing, external map loading and packaging are deferred to later phases.",
                "No bridges are authored in Germany2; its structures are tunnels and avalanche galleries.",
                "Tier snapshots deliberately preserve current tier-specific RNG results rather than repairing prefix differences."
            }
        };
        KickstandMapDocument.Validate(m);
        return m;
    }

    public static void LoadForComparison(string json)
    {
        var document=KickstandMapDocument.FromJson(json);
        CheckWorldAssets(document);
        // SelectAlpine clears PendingDocument when the map changes, so it must run before the new
        // document is stored. CheckWorldAssets runs first, so a document with missing resources
        // throws before any state changes.
        SelectAlpine(document.mapId==AlpineMapId);
        PendingDocument=document;SavedDataRequested=true;ForceGeneratorComparison=false;LoadRevision++;
    }
    public static void UseBundled(){PendingDocument=null;ForceGeneratorComparison=false;LoadRevision++;}

    public static void CheckWorldAssets(KickstandMapDocument d)
    {
        // Format 1 documents have no settings or asset list to check.
        if(d.formatVersion<2) return;
        foreach(string path in d.settings.ResourcePaths())
            if((path==d.settings.surface.roadTexture)?!Resources.Load<Texture2D>(path):!Resources.Load<Shader>(path))
                throw new InvalidOperationException("Missing/wrong world resource: "+path);
        foreach(KickstandMapDocument.AssetReference a in d.assets)
            if(!Resources.Load<UnityEngine.Object>(a.resourcePath)||Resources.Load<UnityEngine.Object>(a.resourcePath).GetType().Name!=a.type)
                throw new InvalidOperationException("Missing map resource: "+a.resourcePath);
    }

    public static KickstandMapDocument Upgrade(KickstandMapDocument d)
    {
        // Already upgraded documents are returned untouched, so calling Upgrade twice is harmless.
        if(d.formatVersion>=2)return d;
        d.formatVersion=2;d.revision="phase2-world-data";d.representation="sampled-road-with-saved-world-settings-v2";d.settings=KickstandMapWorld.Baseline();
        d.objects=KickstandMapObjects.Capture(d);
        for(int i=0;i<d.structures.Length;i++)d.structures[i].id="structure/"+i;
        for(int i=0;i<d.barriers.Length;i++)d.barriers[i].id="barrier/"+i;
        // Landmark IDs come from the asset key, so two landmarks with the same key get the same
        // ID.
        for(int i=0;i<d.landmarks.Length;i++)d.landmarks[i].id="landmark/"+d.landmarks[i].assetKey;
        d.world.deferredDefinitions=new[]{"Shared mesh construction, scenery art/collision rules, AI/traffic/audio remain shared code."};
        d.limitations=new[]{"Germany2 only; road-query encoding unchanged.","No visual editor, packaging or streaming.","Procedural forest identity uses tile/attempt coordinates and pinned seed; recipe changes require explicit migration."};
        KickstandMapDocument.Validate(d);return d;
    }

    public static void ValidateRecipeMetadata(KickstandMapDocument document)
    {
        // Format 2 documents get only structural validation. Format 1 documents must match a fresh
        // capture of their own course, which throws unless the generator path is eligible at the
        // current tier.
        if(document.formatVersion>=2){KickstandMapDocument.Validate(document);return;}
        KickstandMapDocument expected=Capture(document.course);
        if(document.structures.Length!=expected.structures.Length||document.barriers.Length!=expected.barriers.Length
            ||document.landmarks.Length!=expected.landmarks.Length)
            throw new InvalidOperationException("World recipe inventory mismatch.");
        for(int i=0;i<expected.structures.Length;i++)Same(document.structures[i],expected.structures[i]);
        for(int i=0;i<expected.barriers.Length;i++)Same(document.barriers[i],expected.barriers[i]);
        for(int i=0;i<expected.landmarks.Length;i++)Same(document.landmarks[i],expected.landmarks[i]);
        Same(document.world,expected.world);
    }
    /// <summary>
    /// Comparison is by JsonUtility output, so fields that JsonUtility does not serialize are
    /// ignored.
    /// </summary>
    static void Same(object a,object b)
    {if(JsonUtility.ToJson(a)!=JsonUtility.ToJson(b))throw new InvalidOperationException("World definition differs from the supported Phase 1 recipe.");}
}

public static class KickstandGermanyTestAudio
{
    static readonly Dictionary<string,AudioClip> clips=new Dictionary<string,AudioClip>();
    public static bool Active { get { return RashRemaster.Enabled; } }
    public static AudioClip Load(string name)
    {
        // With the remaster off, nothing is cached and Resolve always returns the fallback.
        if(!Active)return null;
        AudioClip clip;
        // A missing clip is cached as null, so later calls skip Resources.Load and fall back.
        if(!clips.TryGetValue(name,out clip)){clip=Resources.Load<AudioClip>("Remaster/GermanyPolish/Audio/"+name);clips[name]=clip;}
        return clip;
    }
    public static AudioClip Resolve(string name,AudioClip fallback){return Load(name)??fallback;}
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset(){clips.Clear();}
}
