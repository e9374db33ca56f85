using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Replaces recognised raster actors at draw time.
///
/// HD sheets are addressed through a local manifest. Original Unity objects,
/// scales, materials, sprites and property blocks are restored immediately
/// after each camera renders. The manager can therefore be detached without an
/// asset rewrite or a persistent scene migration.
/// </summary>
public sealed class RashHdPresentation : MonoBehaviour
{
	/// <summary>
	/// Canvas, anchor and tire values are in 256 px cell space, while width and height are the
	/// source sprite's pixel size. The lamp arrays need at least four values.
	/// </summary>
	[Serializable]
	public class Entry
	{
		public string name, folder, source;
		public int sheet, cell, width, height, canvasX, canvasY, canvasWidth, canvasHeight, columns, rows;
		public float anchorX, anchorY, bodyHeight, tireX,tireY,tireW,tireH;
		public bool fallen, hero, mounted;
		public bool actorPose;
		public float[] lamp0, lamp1;
	}

	[Serializable] public class Manifest { public Entry[] entries; }
	[Serializable] class AlphaBounds { public string sheet; public int x, y, w, h, left, bottom, width, height; }
	[Serializable] class AlphaLibrary { public AlphaBounds[] bounds; }
	sealed class RenderBlocks
	{
		public readonly MaterialPropertyBlock saved = new MaterialPropertyBlock();
		public readonly MaterialPropertyBlock working = new MaterialPropertyBlock();
	}
	sealed class HeadlampSource
	{
		public SpriteRenderer image;
		public Transform root;
		public RashRiderAnimation animation;
		public RashRiderPixels pixels;
	}
	struct SpriteRole
	{
		internal RashRoadActorVisual actor;
		internal RashTrafficVisual traffic;
		internal RashFlagAnimation marshal;
		internal RashRiderAnimation rider;
		internal bool shaded;
		internal bool scenery;
		internal bool clearanceSprite;
	}
	readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
	readonly Dictionary<string, Texture2D> sheets = new Dictionary<string, Texture2D>();
	/// <summary>
	/// Keyed by Sprite instance; entries whose key was destroyed are pruned on rebuild.
	/// </summary>
	readonly Dictionary<Sprite, Sprite> replacements = new Dictionary<Sprite, Sprite>();
	readonly Dictionary<(string name, float ppu, Vector2 pivot), Sprite> stableReplacements = new Dictionary<(string, float, Vector2), Sprite>();
	readonly List<Sprite> retired = new List<Sprite>();
	readonly List<SpriteRenderer> distanceHidden = new List<SpriteRenderer>();
	readonly Dictionary<SpriteRenderer, Sprite> originals = new Dictionary<SpriteRenderer, Sprite>();
	readonly Dictionary<SpriteRenderer, MaterialPropertyBlock> blocks = new Dictionary<SpriteRenderer, MaterialPropertyBlock>();
	readonly Dictionary<Material, Vector2> textureScales = new Dictionary<Material, Vector2>();
	readonly Dictionary<Material, Vector2> textureOffsets = new Dictionary<Material, Vector2>();
	readonly Dictionary<Material, int> renderQueues = new Dictionary<Material, int>();
	readonly Dictionary<Material, Shader> shaders = new Dictionary<Material, Shader>();
	readonly Dictionary<Material, Texture> textures = new Dictionary<Material, Texture>();
	/// <summary>
	/// Starts at -1 so the first road camera always rebuilds.
	/// </summary>
	int registryVersion = -1;
	SpriteRenderer[] images = Array.Empty<SpriteRenderer>();
	readonly List<Material> surfaceMaterials = new List<Material>();
	readonly List<Material> roadPaintMaterials = new List<Material>();
	readonly Dictionary<Material, Color> roadPaintColors = new Dictionary<Material, Color>();
	readonly List<Material> surfaceScratch = new List<Material>();
	bool shadeDirty = true;
	int shadeCountry = -1, shadeLevel = -1;
	readonly Dictionary<SpriteRenderer, Color> shadedColors = new Dictionary<SpriteRenderer, Color>();
	readonly Dictionary<SpriteRenderer, bool> flips = new Dictionary<SpriteRenderer, bool>();
	readonly Dictionary<Transform, Quaternion> rotations = new Dictionary<Transform, Quaternion>();
	readonly Dictionary<SpriteRenderer, Material> materials = new Dictionary<SpriteRenderer, Material>();
	readonly Dictionary<Transform, Vector3> scales = new Dictionary<Transform, Vector3>();
	readonly Dictionary<(Texture2D texture, Rect rect), Vector2> visiblePixels = new Dictionary<(Texture2D, Rect), Vector2>();
	readonly Dictionary<string, List<AlphaBounds>> alphaBySheet = new Dictionary<string, List<AlphaBounds>>();
	readonly Dictionary<(Texture2D texture, Rect rect), Rect> alphaRects = new Dictionary<(Texture2D, Rect), Rect>();
	readonly Dictionary<SpriteRenderer, SpriteRole> spriteRoles = new Dictionary<SpriteRenderer, SpriteRole>();
	readonly Dictionary<SpriteRenderer, RenderBlocks> blockCache = new Dictionary<SpriteRenderer, RenderBlocks>();
	readonly Dictionary<string, Texture2D> surfaceCache = new Dictionary<string, Texture2D>();
	readonly Plane[] cameraPlanes = new Plane[6];
	readonly List<HeadlampSource> headlampSources = new List<HeadlampSource>();
	/// <summary>
	/// Eight slots, ordered nearest the camera first.
	/// </summary>
	readonly Vector4[] headlamps = new Vector4[8], rearLamps = new Vector4[8], lampStates = new Vector4[8];
	readonly float[] headlampDistances = new float[8];
	float refresh;
	Material hdMaterial, approvedMaterial, pedestrianTransitionMaterial, trafficPaintMaterial, sceneryFogMaterial;
	RashSpriteGroundClearance clearance;
	RashNightTrafficLighting nightTraffic;
	RashApprovedRiderArt approved;
	RashSceneShade sceneShade;

	public int SurfaceMaterialCount => surfaceMaterials.Count;
	public int ApprovedAssetCount => approved?.Count ?? 0;
	public int LastApprovedReplacements { get; private set; }
	public int AtlasReadbacks { get; private set; }
	public int StableReplacementCount => stableReplacements.Count;
	/// <summary>
	/// Failed loads are cached as null too, so a missing sheet is not reloaded on every call.
	/// </summary>
	Texture2D Sheet(string key)
	{
		if (sheets.TryGetValue(key, out var texture)) return texture;
		texture = Resources.Load<Texture2D>(key); sheets[key] = texture;
		// Alpha bounds are attached only when their sheet first loads. The visible rect is offset
		// by left and bottom inside the cell rect.
		if (texture && alphaBySheet.TryGetValue(key, out var alphaBounds)) foreach (var item in alphaBounds) { var rect = new Rect(item.x, item.y, item.w, item.h); visiblePixels[(texture, rect)] = new Vector2(item.width, item.height); alphaRects[(texture, rect)] = new Rect(item.x + item.left, item.y + item.bottom, item.width, item.height); }
		return texture;
	}
	/// <summary>
	/// Preloads sheets for shared entries and for the active country only. A negative country index
	/// is treated as country 0.
	/// </summary>
	public void WarmForCourse()
	{
		var active = "Countries/" + RashCountryCatalog.Get(Mathf.Max(0, RashCourse.CountryIndex)).key + "/";
		foreach (var entry in entries.Values)
			if (!entry.source.StartsWith("Countries/") || entry.source.StartsWith(active))
				Sheet("Remaster/" + (string.IsNullOrEmpty(entry.folder) ? "Brazil" : entry.folder) + "/sheet_" + entry.sheet.ToString("00"));
		Invalidate();
	}
	/// <summary>
	/// Returns the visible size in world units, falling back to the full rect when no bounds match
	/// the exact texture and rect.
	/// </summary>
	public Vector2 VisibleSize(Sprite sprite)
	{
		return (visiblePixels.TryGetValue((sprite.texture, sprite.rect), out var pixels) ? pixels : sprite.rect.size) / sprite.pixelsPerUnit;
	}
	public Rect VisibleRect(Sprite sprite) => alphaRects.TryGetValue((sprite.texture, sprite.rect), out var alpha) ? alpha : sprite.textureRect;
	public Sprite PresentationSprite(Sprite source) => Replacement(source);
	/// <summary>
	/// Every HD sprite is recorded in both caches; OnDestroy relies on stableReplacements to find
	/// and destroy them.
	/// </summary>
	Sprite Remember(Sprite original, Sprite hd)
	{
		replacements[original] = hd; stableReplacements[(original.texture.name, original.pixelsPerUnit, original.pivot)] = hd; return hd;
	}

	/// <summary>
	/// The returned factor multiplies localScale. It is computed from the visible height of the HD
	/// sprite in world units, and the 0.1 minimums keep a degenerate sprite from dividing by zero.
	/// </summary>
	public Vector3 PresentationScale(SpriteRenderer image, Sprite replacement)
	{
		if (image.GetComponent<RashRiderPixels>()) return Vector3.one * 0.96f;
		var traffic = image.GetComponent<RashTrafficVisual>();
		if (traffic)
		{
			// Only Y is scaled. For a sedan, 4.18 × 0.75 = 3.135, so a replacement 2.5 units tall
			// gets a Y factor of 1.254.
			var roleScale = traffic.Family == "roadster" ? 0.66f : traffic.Family == "pickup" ? 0.89f
				: traffic.Family == "sedan" ? 0.75f : traffic.Family == "suv" ? 0.94f
				: traffic.Family == "sports" ? 0.64f : 1.12f;
			// Shared normalised platform: 4.18·role metres is the visible vehicle envelope.
			return new Vector3(1f, 4.18f * roleScale / Mathf.Max(0.1f, VisibleSize(replacement).y), 1f);
		}
		var prop = image.GetComponent<RashCourseProp>();
		var scenery = image.GetComponent<RashSceneryDetail>();
		var model = prop ? RashCourse.FindModel(prop.Model) : scenery ? RashCourse.FindModel(scenery.Model) : null;
		// Buildings are sized toward 5.2 world units tall but never scaled below 1.2×. A 2-unit
		// building at lossy scale 1 gets 2.6×.
		if (model != null && model.category == "building")
			// Authored HD skyline bitmaps retain their physical ratios; one
			// depth-aware constant restores same-distance building readability.
			return Vector3.one * Mathf.Max(1.2f, 5.2f / Mathf.Max(0.1f, VisibleSize(replacement).y * image.transform.lossyScale.y));
		var roadPost = image.GetComponent<RashCourseProp>();
		// Model 84 targets 3.416427 world units of visible height.
		if (roadPost && roadPost.Model == 84)
			return Vector3.one * (3.416427f / Mathf.Max(0.1f, VisibleSize(replacement).y * image.transform.lossyScale.y));
		var actor = image.GetComponent<RashRoadActorVisual>();
		// Roadside models 68–71 use 6.1/4.2 m body-envelope references.
		if (actor && !actor.IsPedestrian && actor.StandingSprite && actor.NativeModel >= 68 && actor.NativeModel <= 71)
		{
			// The standing sprite is measured instead of the current pose, so the scale does not
			// jump between poses.
			var visible = VisibleSize(Replacement(actor.StandingSprite)).y * image.transform.lossyScale.y;
			return Vector3.one * ((actor.NativeModel <= 69 ? 6.1f : 4.2f) / Mathf.Max(0.1f, visible));
		}
		if (actor && actor.IsPedestrian && actor.StandingSprite)
		{
			var visible = VisibleSize(Replacement(actor.StandingSprite)).y * image.transform.lossyScale.y;
			// Model 86 targets 4.7 × 0.8541067 ≈ 4.014, and every other pedestrian 3.416. The
			// result is divided by the visible world height.
			var targetHeight = (actor.NativeModel == 86 ? 4.7f : 4f) * RashPedestrianClips.FigureScale;
			return Vector3.one * (targetHeight / Mathf.Max(0.1f, visible));
		}
		// The two reaction sheets are drawn at 60 %.
		return replacement.name.Contains("REACTIONS-08") || replacement.name.Contains("REACTIONS-09") ? Vector3.one * 0.6f : Vector3.one;
	}
	void ScaleForCamera(SpriteRenderer image, Sprite replacement)
	{
		var scale = PresentationScale(image, replacement);
		// Only changed transforms are recorded, so Restore touches nothing this call left alone.
		if (scale == Vector3.one) return;
		scales[image.transform] = image.transform.localScale;
		image.transform.localScale = Vector3.Scale(image.transform.localScale, scale);
	}
	/// <summary>
	/// Roles are cached per renderer until the next rebuild clears them, so components added later
	/// are picked up only then.
	/// </summary>
	SpriteRole ResolveRole(SpriteRenderer image)
	{
		if (spriteRoles.TryGetValue(image, out var role)) return role;
		image.TryGetComponent(out role.actor);
		image.TryGetComponent(out role.traffic);
		image.TryGetComponent(out role.marshal);
		image.TryGetComponent(out role.rider);
		var hasPixels = image.TryGetComponent<RashRiderPixels>(out var pixels);
		role.clearanceSprite = hasPixels || role.marshal || image.TryGetComponent<RashDonnyVisual>(out _);
		role.shaded = role.traffic || hasPixels || image.TryGetComponent<RashPoliceVehicleVisual>(out _);
		role.scenery = role.actor || image.TryGetComponent<RashCourseProp>(out _)
			|| image.TryGetComponent<RashSceneryDetail>(out _);
		spriteRoles.Add(image, role);
		return role;
	}
	/// <summary>
	/// The working block is re-read from the renderer on every call, and the saved block only on
	/// the first call of a pass. The working block therefore starts
	/// with properties the renderer already carries, such as _TireBand and _WheelActive, which are
	/// read further down. Saved is the block Restore writes back.
	/// </summary>
	RenderBlocks BlocksFor(SpriteRenderer image)
	{
		if (!blockCache.TryGetValue(image, out var value)) { value = new RenderBlocks(); blockCache[image] = value; }
		value.working.Clear();
		image.GetPropertyBlock(value.working);
		if (!blocks.ContainsKey(image)) { value.saved.Clear(); image.GetPropertyBlock(value.saved); blocks[image] = value.saved; }
		return value;
	}
	/// <summary>
	/// Forces the next road camera to rebuild its lists and to refresh scene shade.
	/// </summary>
	public void Invalidate() { RashRenderRegistry.Capture(); refresh = -1; shadeDirty = true; }
	public int MappedAssetCount => entries.Count;
	public int LastCameraReplacements { get; private set; }
	/// <summary>
	/// Later manifests overwrite entries of the same name. The Buildings manifest wins over every
	/// other, and the Brazil manifest loses to all of them.
	/// </summary>
	void Awake()
	{
		sceneShade = GetComponent<RashSceneShade>();
		var alpha = Resources.Load<TextAsset>("Remaster/ClassicFeel/visible_bounds");
		if (alpha)
			foreach (var item in JsonUtility.FromJson<AlphaLibrary>(alpha.text).bounds)
			{
				if (!alphaBySheet.TryGetValue(item.sheet, out var list)) alphaBySheet[item.sheet] = list = new List<AlphaBounds>();
				list.Add(item);
			}
		var asset = Resources.Load<TextAsset>("Remaster/Brazil/manifest");
		if (asset) foreach (var entry in JsonUtility.FromJson<Manifest>(asset.text).entries) entries[entry.name] = entry;
		var campaign = Resources.Load<TextAsset>("Remaster/Campaign/manifest");
		if (campaign) foreach (var entry in JsonUtility.FromJson<Manifest>(campaign.text).entries) entries[entry.name] = entry;
		var fixes = Resources.Load<TextAsset>("Remaster/BrazilFixes/manifest");
		if (fixes) foreach (var entry in JsonUtility.FromJson<Manifest>(fixes.text).entries) entries[entry.name] = entry;
		var customSprites = Resources.Load<TextAsset>("Remaster/UserSprites/manifest");
		if (customSprites) foreach (var entry in JsonUtility.FromJson<Manifest>(customSprites.text).entries) entries[entry.name] = entry;
		var grounding = Resources.Load<TextAsset>("Remaster/BrazilGrounding/manifest");
		if (grounding) foreach (var entry in JsonUtility.FromJson<Manifest>(grounding.text).entries) entries[entry.name] = entry;
		var buildings = Resources.Load<TextAsset>("Remaster/ClassicFeel/Buildings/manifest");
		if (buildings) foreach (var entry in JsonUtility.FromJson<Manifest>(buildings.text).entries) entries[entry.name] = entry;
		clearance = new RashSpriteGroundClearance();
		sceneryFogMaterial = new Material(Shader.Find("Rash/Atmospheric Sprite"));
		trafficPaintMaterial = new Material(Shader.Find("Rash/Traffic Paint"));
		pedestrianTransitionMaterial = new Material(Shader.Find("Rash/Pedestrian Transition"));
		hdMaterial = new Material(Shader.Find("Rash/HD Rider"));
		var approvedShader = Shader.Find("Rash/Approved Rider");
		// Approved rider art is used only when its shader exists; otherwise approved stays null
		// and that path is skipped.
		if (approvedShader) { approvedMaterial = new Material(approvedShader); approved = new RashApprovedRiderArt(); approved.Prewarm(); }
		WarmForCourse();
	}
	void OnEnable()
	{
		Camera.onPreRender += Prepare; Camera.onPostRender += Restore;
	}
	void OnDisable()
	{
		Camera.onPreRender -= Prepare; Camera.onPostRender -= Restore;
		Shader.SetGlobalVector("_PatrolRoadColor", Vector4.zero);
		// Undoes any pending swap at once, so nothing stays replaced after the component is
		// detached.
		Restore(null);
	}
	/// <summary>
	/// Returns the original when its texture name has no manifest entry or the sheet fails to load.
	/// Every other caller relies on this to index entries directly.
	/// </summary>
	public Sprite Replacement(Sprite original)
	{
		if (!original || !entries.TryGetValue(original.texture.name, out var entry)) return original;
		// A cached HD sprite that has been destroyed fails the Unity bool check and is rebuilt.
		if (replacements.TryGetValue(original, out var cached) && cached) return cached;
		// A source sprite recreated with the same texture name, pixels per unit and pivot reuses
		// the existing HD sprite instead of creating another.
		if (stableReplacements.TryGetValue((original.texture.name, original.pixelsPerUnit, original.pivot), out cached) && cached) return Remember(original, cached);
		var source = "Remaster/" + (string.IsNullOrEmpty(entry.folder) ? "Brazil" : entry.folder) + "/sheet_" + entry.sheet.ToString("00");
		var sheet = Sheet(source);
		if (!sheet) return original;
		// Missing or zero grid sizes default to a 6 × 6 sheet.
		var columns = entry.columns > 0 ? entry.columns : 6;
		var rows = entry.rows > 0 ? entry.rows : 6;
		var cell = sheet.width / (float)columns;
		// Manifest coordinates are in 256 px cell units. A 3072 px sheet of 6 columns has 512 px
		// cells, so scale is 2.
		var scale = cell / 256f;
		// Fallen entries anchor at the horizontal centre, 5 % above the bottom of the source
		// sprite.
		var sourceAnchor = entry.fallen ? new Vector2(entry.width * 0.5f, entry.height * 0.05f) : original.pivot;
		// The source pivot, in source pixels, is mapped onto the canvas inside the 256 cell and
		// normalised. Y is flipped because canvas Y runs downward and sprite pivots run upward.
		var pivot = new Vector2((entry.canvasX + sourceAnchor.x / entry.width * entry.canvasWidth) / 256f, 1f - (entry.canvasY + (1f - sourceAnchor.y / entry.height) * entry.canvasHeight) / 256f);
		// Cells are numbered row-major from the top left, while texture Y starts at the bottom.
		// With 6 columns, cell 7 lands at x = 1·cell and y = 4·cell.
		var rect = new Rect((entry.cell % columns) * cell, (rows - 1 - entry.cell / columns) * cell, cell, cell);
		if (entry.actorPose && entry.bodyHeight > 0)
		{
			// Use the source body contact point, not a transparent canvas edge.
			var bodyPivot = new Vector2((entry.canvasX + entry.canvasWidth * 0.5f) / 256f, 1f - (entry.canvasY + entry.canvasHeight) / 256f);
			// The body height spans 4 world units. A body height of 200 at scale 2 gives 100
			// pixels per unit, so 400 px equals 4 units.
			cached = Sprite.Create(sheet, rect, bodyPivot, entry.bodyHeight * scale / 4f, 0, SpriteMeshType.FullRect);
			cached.name = "HD " + original.texture.name;
			return Remember(original, cached);
		}
		if (entry.mounted && entry.bodyHeight > 0)
		{
			// Mounted bodies span 3.8 world units, pivoted on the manifest anchor.
			cached = Sprite.Create(sheet, rect, new Vector2(entry.anchorX / 256f, 1f - entry.anchorY / 256f), entry.bodyHeight * scale / 3.8f, 0, SpriteMeshType.FullRect);
			cached.name = "HD " + original.texture.name;
			return Remember(original, cached);
		}
		if (entry.hero)
		{
			// Remove authored transparent air from the sprite rectangle so the
			// actor sits on one visual-body base rather than the 256 px source cell.
			if (alphaRects.TryGetValue((sheet, rect), out var visibleRect)) rect = visibleRect;
			// The rect, trimmed to its visible pixels where bounds exist, is 3.8 units tall with a
			// bottom-centre pivot.
			cached = Sprite.Create(sheet, rect, new Vector2(0.5f, 0f), rect.height / 3.8f, 0, SpriteMeshType.FullRect);
			cached.name = "HD " + original.texture.name;
			return Remember(original, cached);
		}
		// This keeps the world width of the original. A 32 px source at 16 pixels per unit (2
		// units), with canvasWidth 128 and scale 2, gets 128 pixels per unit, so 256 sheet pixels
		// still draw as 2 units.
		cached = Sprite.Create(sheet, rect, pivot, original.pixelsPerUnit * entry.canvasWidth / entry.width * scale, 0, SpriteMeshType.FullRect);
		cached.name = "HD " + original.texture.name;
		return Remember(original, cached);
	}
	/// <summary>
	/// Lean is clamped to ±1 and turns the flattened forward vector by up to 25° about the
	/// vertical, so lean 0.4 gives 10°. A purely vertical forward vector yields a zero direction.
	/// </summary>
	public static Vector3 BikeBeamDirection(Vector3 forward, float lean)
	{
		return Quaternion.AngleAxis(Mathf.Clamp(lean, -1f, 1f) * 25f, Vector3.up)
			* Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
	}

	/// <summary>
	/// Packs the XZ start point and the XZ span from start to end.
	/// </summary>
	static Vector4 FogSection(Vector3 start, Vector3 end)
	{
		return new Vector4(start.x, start.z, end.x - start.x, end.z - start.z);
	}

	/// <summary>
	/// The first section runs from 65 behind to 125 ahead of the given distance, and the second
	/// from 125 to 420 ahead.
	/// </summary>
	static void SetIsleFogCorridor(float distance)
	{
		var rearRefuge = RashCourse.Point(distance - 65f, 0f);
		var activeWindow = RashCourse.Point(distance + 125f, 0f);
		var nextRefuge = RashCourse.Point(distance + 420f, 0f);
		Shader.SetGlobalVector("_IsleFogSection0", FogSection(rearRefuge, activeWindow));
		Shader.SetGlobalVector("_IsleFogSection1", FogSection(activeWindow, nextRefuge));
	}

	void PrepareHeadlights(Camera camera, RashPrototype owner)
	{
		// The flag also requires the remaster, while the early return below does not. On a night
		// stage with the remaster off, the arrays still fill but stay disabled.
		Shader.SetGlobalFloat("_RashNightLamps", RashRemaster.Enabled && (RashHdGrade.NightStage || RashCourse.IsSwitchback) ? 1f : 0f);
		// Off night and switchback courses, the lamp arrays are not cleared and keep their last
		// upload; the 0 flag above is what switches them off.
		if (!RashHdGrade.NightStage && !RashCourse.IsSwitchback) return;
		// Empty slots carry a zero vector and an infinite distance, so any real lamp sorts ahead
		// of them.
		for (var i = 0; i < headlamps.Length; i++)
		{
			headlamps[i] = rearLamps[i] = lampStates[i] = Vector4.zero;
			headlampDistances[i] = float.MaxValue;
		}
		foreach (var source in headlampSources)
		{
			var image = source.image;
			if (!image || !image.gameObject.activeInHierarchy || !image.sprite || !source.root) continue;
			var mounted = owner ? owner.TrackMountedLighting(source.root) : null;
			if (mounted != null ? !mounted.LampsPowered : !image.enabled) continue;
			var pose = image.sprite.texture.name;
			// Riders off the bike (running, thrown, fallen and so on) emit no lamp unless
			// track-mounted lighting drives them.
			if (mounted == null && (pose.StartsWith("run_") || pose.StartsWith("pickup_")
				|| pose.StartsWith("throw_") || pose.StartsWith("fallen_") || pose.StartsWith("bike_")
				|| pose.StartsWith("prone_") || pose.StartsWith("getup_"))) continue;
			var beamSource = (mounted != null ? mounted.Root : null) ?? source.root;
			var visible = mounted != null ? mounted.HeadlightsLit
				: RashHdGrade.NightStage || RashTunnelWorld.LightsAt(beamSource.position);
			if (!visible) continue;
			var cameraDistance = (beamSource.position - camera.transform.position).sqrMagnitude;
			var lean = source.animation ? source.animation.PresentationLean : 0f;
			var forward = Vector3.ProjectOnPlane(beamSource.forward, Vector3.up).normalized;
			var right = Vector3.Cross(Vector3.up, forward);
			var beamDirection = BikeBeamDirection(forward, lean);
			// The headlight sits 0.8 ahead and shifts 0.58 sideways per unit of lean; the tail
			// sits 0.45 behind and shifts 0.2 per unit of lean. At lean 0.5 the headlight moves
			// 0.29 to the right.
			var headlight = beamSource.position + forward * 0.8f + right * (lean * 0.58f);
			var tail = beamSource.position - forward * 0.45f + right * (lean * 0.2f);
			var braking = source.pixels && source.pixels.Braking ? 1f : 0f;
			var tailRadius = 1.75f;
			if (mounted != null)
			{
				headlight = mounted.HeadlampWorld;
				tail = mounted.TailWorld;
				beamDirection = Vector3.ProjectOnPlane(beamSource.rotation
					* Quaternion.Euler(5f, 0f, 0f)
					* Vector3.forward, Vector3.up).normalized;
				// The tail radius follows the lamp height above the bike root, with a minimum of
				// 0.5.
				tailRadius = Mathf.Max(0.5f, headlight.y - beamSource.position.y);
				braking = mounted.BrakeLightAmount;
			}
			// This is an insertion into a list of eight sorted nearest first by squared camera
			// distance. Later entries shift down one slot and the ninth is dropped, so only the
			// eight nearest lamps reach the shader.
			for (var i = 0; i < headlampDistances.Length; i++)
			{
				if (cameraDistance >= headlampDistances[i]) continue;
				for (var j = headlampDistances.Length - 1; j > i; j--)
				{
					headlampDistances[j] = headlampDistances[j - 1];
					headlamps[j] = headlamps[j - 1];
					rearLamps[j] = rearLamps[j - 1];
					lampStates[j] = lampStates[j - 1];
				}
				headlampDistances[i] = cameraDistance;
				headlamps[i] = new Vector4(headlight.x, headlight.z,
					beamDirection.x, beamDirection.z);
				rearLamps[i] = new Vector4(tail.x, tail.z, forward.x, forward.z);
				lampStates[i] = new Vector4(braking,
					source.animation && source.animation.Airborne ? 0f : 1f, tailRadius, 0f);
				break;
			}
		}
		Shader.SetGlobalVectorArray("_RashHeadlamps", headlamps);
		Shader.SetGlobalVectorArray("_RashRearLamps", rearLamps);
		Shader.SetGlobalVectorArray("_RashLampStates", lampStates);
	}

	void Prepare(Camera camera)
	{
		var drawsRoad = RashWorldVisibility.DrawsRoad(camera);
		if (RashPerformanceAudit.Enabled) RashPerformanceAudit.RecordCamera(camera, drawsRoad);
		if (!drawsRoad) return;
		using (RashPerformanceAudit.Measure(RashPerformanceAudit.Area.HdPrepare))
			PrepareAuditedCore(camera);
	}

	void PrepareAuditedCore(Camera camera)
	{
		// Undo every swap from the previous camera before recording anything. If a post-render
		// restore were skipped, the HD sprite, scale and material would otherwise be saved as this
		// camera's "original" and then written back for good.
		Restore(null);
		LastCameraReplacements = LastApprovedReplacements = 0;
		var owner = GetComponent<RashPrototype>();
		var country = RashCourse.CountryIndex;
		// Country 2 gets 0.82 air density and country 1 gets 0.72. Every other country, and any
		// country with the remaster off, gets 0.
		var airDensity = RashRemaster.Enabled ? country == 2 ? 0.82f : country == 1 ? 0.72f : 0f : 0f;
		// Each later fog block overwrites these globals. The priority is tunnel, then the Germany
		// test, then Isle of Man, then the mirror, then this default.
		Shader.SetGlobalVector("_RashFogParams", new Vector4(35f, 260f, airDensity, 0f));
		Shader.SetGlobalColor("_RashFogColor", new Color(0.66f, 0.7f, 0.73f, 1f));
		if (RashWorldVisibility.Mirror(camera) && RashRemaster.Enabled)
		{
			var cutoff = 330f;
			Shader.SetGlobalVector("_RashFogParams", new Vector4(90f, cutoff, 1f, 0f));
			Shader.SetGlobalColor("_RashFogColor", country == 4
				? new Color(0.18f, 0.16f, 0.27f)
				: country == 2 ? new Color(0.69f, 0.75f, 0.8f)
				: new Color(0.48f, 0.57f, 0.54f));
		}
		if (KickstandIsleOfMan.IsActive)
		{
			var mirror = RashWorldVisibility.Mirror(camera);
			var intensity = KickstandRainWeather.Intensity;
			if (!mirror && owner) SetIsleFogCorridor(owner.PresentationDistance);
			// Rain narrows the fog. At intensity 0.5 the start is 97.5 and the end 690. The w
			// component is 2 only when an owner exists, which is the case in which the corridor
			// above was set.
			Shader.SetGlobalVector("_RashFogParams", mirror
				? new Vector4(35f, 185f, 1f, 1f)
				: new Vector4(Mathf.Lerp(120f, 75f, intensity), Mathf.Lerp(800f, 580f, intensity), 1f, owner ? 2f : 1f));
			Shader.SetGlobalColor("_RashFogColor", KickstandWeatherProfiles.Get(country).horizon * (RashHdGrade.NightStage ? 0.2f : 1f));
		}
		if (RashCourse.IsGermanyTest && !RashWorldVisibility.Mirror(camera))
		{
			var environment = KickstandMapRuntime.World.environment;
			var fog = environment.fog;
			if (RashGermanyCourse.Variant == 2)
			{
				// Use the existing Germany-rain profile for the authored fixture.
				var rain = Shader.GetGlobalVector("_RashWeather").x;
				// Rain 0.5 gives a fog start of 425 and an end of 1525.
				fog = new Vector4(Mathf.Lerp(500f, 350f, rain), Mathf.Lerp(1650f, 1400f, rain), 1f, 0f);
			}
			Shader.SetGlobalVector("_RashFogParams", fog);
			Shader.SetGlobalColor("_RashFogColor", environment.fogColor);
		}
		Shader.SetGlobalFloat("_RashPanoramaOffset", 0.5f);
		// The cloud layer drifts 1.5e-6 per unit of distance, so 100000 gives an offset of 0.15.
		Shader.SetGlobalFloat("_RashCloudTravel", owner
			? owner.PresentationDistance * 1.5e-06f : 0f);
		// Fog is already set, but lamps and patrol light are zeroed so that the shaders do not
		// keep values from an earlier remaster frame.
		if (!RashRemaster.Enabled || RashCourse.CountryIndex < 0)
		{
			Shader.SetGlobalFloat("_RashNightLamps", 0f);
			Shader.SetGlobalVector("_PatrolRoadColor", Vector4.zero);
			return;
		}
		// The image list, headlamp sources, roles and surface materials are rebuilt when
		// Invalidate set refresh to -1, when the registry version changed, or when no images are
		// cached yet.
		if (refresh < 0 || registryVersion != RashRenderRegistry.Version || images.Length == 0)
		{
			// Destroyed source sprites are collected first and removed afterwards, because
			// removing from a dictionary while enumerating it throws.
			retired.Clear();
			foreach (var pair in replacements) if (!pair.Key) retired.Add(pair.Key);
			foreach (var dead in retired) replacements.Remove(dead);
			// Scene shade is recomputed only when marked dirty or when the country or level
			// differs from the last refresh.
			if (sceneShade && (shadeDirty || shadeCountry != RashCourse.CountryIndex || shadeLevel != RashCourse.Level))
			{
				sceneShade.Refresh(); shadeDirty = false;
				shadeCountry = RashCourse.CountryIndex; shadeLevel = RashCourse.Level;
			}
			// SpriteRenderer discovery is intentionally amortised; a new
			// registry version refreshes it immediately.
			spriteRoles.Clear();
			images = RashRenderRegistry.Images;
			registryVersion = RashRenderRegistry.Version;
			headlampSources.Clear();
			foreach (var image in images)
				if (image && image.GetComponent<RashRiderPixels>())
				{
					var bike = image.GetComponent<RashBikeView>();
					if (bike && bike.BikeRoot)
						headlampSources.Add(new HeadlampSource {
							image = image, root = bike.BikeRoot,
							animation = image.GetComponent<RashRiderAnimation>(), pixels = image.GetComponent<RashRiderPixels>()
						});
				}
			surfaceMaterials.Clear();
			roadPaintMaterials.Clear();
			foreach (var mesh in RashObjectLookup.All<MeshRenderer>(FindObjectsInactive.Exclude))
			{
				mesh.GetSharedMaterials(surfaceScratch);
				foreach (var item in surfaceScratch)
				{
					if (item && (mesh.name == "Center divider"
						|| mesh.name == "Left white edge"
						|| mesh.name == "Right white edge"
						|| mesh.name == "Cross street divider")
						&& !roadPaintMaterials.Contains(item)) roadPaintMaterials.Add(item);
					// Road-paint materials are collected before this texture check, so paint
					// materials without a main texture are still picked up.
					if (!item || !item.HasProperty("_MainTex") || !item.mainTexture) continue;
					var sourceShader = item.shader ? item.shader.name : "";
					// Named courses already have their exact terrain shader.
					if (sourceShader == "Kickstand/Germany Lab Asphalt"
						|| sourceShader == "Kickstand/Snowy Mountain Road"
						|| sourceShader == "Kickstand/Snowy Roadside"
						|| sourceShader == "Kickstand/Alpine Snow Rock") continue;
					var texture = item.mainTexture.name;
					if ((texture == "road_brazil"
						|| texture == "road"
						|| texture == "grass_brazil"
						|| texture == "ground"
						|| texture.StartsWith("horizon_") || texture.StartsWith("clouds_"))
						&& !surfaceMaterials.Contains(item)) surfaceMaterials.Add(item);
				}
			}
			refresh = Time.unscaledTime + 0.5f;
		}
		// This is set after every other fog block, so tunnel fog wins whenever the camera is more
		// than 55 % covered.
		if (RashTunnelWorld.CoverAt(camera.transform.position) > 0.55f)
		{
			Shader.SetGlobalVector("_RashFogParams", new Vector4(45f, 230f, 0.65f, 0f));
			Shader.SetGlobalColor("_RashFogColor", new Color(0.12f, 0.105f, 0.09f));
		}
		var roadLightOrigin = Vector4.zero; var roadLightColor = Vector4.zero;
		if (owner && RashRemaster.Enabled) owner.PatrolRoadLight(camera.transform.position, out roadLightOrigin, out roadLightColor);
		Shader.SetGlobalVector("_PatrolRoadPoints", roadLightOrigin);
		Shader.SetGlobalVector("_PatrolRoadColor", roadLightColor);
		PrepareHeadlights(camera, owner);
		if (!nightTraffic) nightTraffic = gameObject.AddComponent<RashNightTrafficLighting>();
		GeometryUtility.CalculateFrustumPlanes(camera, this.cameraPlanes);
		IReadOnlyList<SpriteRenderer> candidates;
		using (RashPerformanceAudit.Measure(RashPerformanceAudit.Area.HdCandidates))
			candidates = RashRenderRegistry.Candidates(camera);
		using (RashPerformanceAudit.Measure(RashPerformanceAudit.Area.HdSprites))
	foreach (var image in candidates)
	{
		// Pedestrians are prepared before the layer and frustum checks, so this runs even for ones
		// this camera will not draw.
		if (!image || !image.gameObject.activeInHierarchy || !image.sprite) continue;
		var role = ResolveRole(image);
		role.actor?.PreparePedestrian(camera);
		if ((camera.cullingMask & (1 << image.gameObject.layer)) == 0 || image.forceRenderingOff) continue;
		// In the original test, actors farther than 1200 (300 in the mirror) are hidden for this
		// camera only and are shown again by Restore.
		if (RashCourse.IsOriginalTest)
		{
			var farDistance = RashWorldVisibility.Mirror(camera) ? 300f : 1200f;
			if ((image.transform.position - camera.transform.position).sqrMagnitude > farDistance * farDistance
				&& role.actor)
			{
				image.forceRenderingOff = true;
				distanceHidden.Add(image);
				continue;
			}
		}
		// These bounds still belong to the unswapped sprite. The 3-unit margin lets sprites just
		// outside the frustum still be processed.
		var cameraBounds = image.bounds; cameraBounds.Expand(3f);
		if (!GeometryUtility.TestPlanesAABB(cameraPlanes, cameraBounds)) continue;
		if (sceneShade && role.shaded)
		{
			shadedColors[image] = image.color;
			image.color *= sceneShade.TintAt(image.transform.position);
		}
		var original = image.sprite;
		var marshal = role.marshal;
		// A marshal with a remaster sprite only swaps its sprite and clears flipX; its material
		// and scale stay untouched.
		if (marshal && marshal.RemasterSprite)
		{
			originals[image] = original;
			image.sprite = marshal.RemasterSprite;
			flips[image] = image.flipX; image.flipX = false;
			LastCameraReplacements++;
			clearance.Fit(image, role.actor, role.clearanceSprite); continue;
		}
		// Approved art takes precedence over the manifest for any renderer it selects.
		if (approved != null && approved.TrySelect(image, camera, out var approvedSelection, out var modernPick))
		{
			originals[image] = original; ScaleForCamera(image, modernPick);
			image.transform.localScale *= RashApprovedRiderArt.RearPerspectiveScale(approvedSelection, image, camera);
			image.sprite = modernPick; flips[image] = image.flipX;
			var riderStride = role.rider;
			image.flipX = riderStride && riderStride.RunStrideMirror
				&& !approvedSelection.mounted && approvedSelection.source.StartsWith("run_");
			var properties = BlocksFor(image).working;
			approved.Configure(image, approvedSelection, properties);
			var cover = image.GetComponentInParent<RashPoliceCover>();
			if (cover) cover.Configure(camera, properties);
			image.SetPropertyBlock(properties);
			materials[image] = image.sharedMaterial; image.sharedMaterial = approvedMaterial;
			if (approvedSelection.mounted || approvedSelection.bike)
			{
				rotations[image.transform] = image.transform.rotation;
				var riderAnimation = role.rider;
				var geometryAlreadyLeaned = approvedSelection.bank == "01-riding"
					&& approvedSelection.source == "lean_static"
					|| approvedSelection.source.StartsWith("police_lean_");
				var movingModernBike = approvedSelection.bank == "01-riding"
					&& riderAnimation && riderAnimation.IsRidingPose && !riderAnimation.HitReacting
					&& approvedSelection.id != "01-RIDING-09"
					&& approvedSelection.id != "01-RIDING-10"
					&& approvedSelection.id != "01-RIDING-11";
				// Non-crash bike frames get no roll, moving riders get the bank correction, and
				// pre-leaned art gets none. Everything else keeps its current Z angle.
				var bikeRoll = approvedSelection.bike && !original.texture.name.EndsWith("crash_00")
					&& !original.texture.name.EndsWith("crash_01")
					? 0f : movingModernBike ? RashApprovedRiderArt.BankCorrection(approvedSelection, riderAnimation)
					: geometryAlreadyLeaned ? 0f : image.transform.eulerAngles.z;
				// The rotation is rebuilt from the camera yaw rather than composed with the
				// current one; Restore puts the saved rotation back.
				var heading = camera.transform.eulerAngles.y;
				var pitch = 0f;
				var source = image.GetComponent<RashBikeView>();
				if (approvedSelection.bank == "02-views" && source && source.BikeRoot)
				{
					// Apply the camera's relative bearing and incline only to the view bank.
					var looking = camera.transform.position - source.BikeRoot.position; looking.y = 0f;
					var relative = Vector3.Dot(looking.normalized, source.BikeRoot.right);
					// The view bank yaws up to ±8° with the camera's side bearing, and pitches by
					// a quarter of the camera pitch within −4° to 6°. A camera pitched 20° gives
					// 5°.
					heading -= Mathf.Clamp(relative * 10f, -8f, 8f);
					pitch = Mathf.Clamp(Mathf.DeltaAngle(0f, camera.transform.eulerAngles.x) * 0.25f, -4f, 6f);
				}
				image.transform.rotation = Quaternion.Euler(pitch, heading, bikeRoll);
			}
			LastCameraReplacements++; LastApprovedReplacements++;
			clearance.Fit(image, role.actor, role.clearanceSprite); continue;
		}
		var replacement = Replacement(original);
		if (replacement == original)
		{
			// Unmatched recognised world sprites receive the atmospheric fog material.
			if (role.scenery)
			{
				materials[image] = image.sharedMaterial;
				image.sharedMaterial = sceneryFogMaterial;
			}
			clearance.Fit(image, role.actor, role.clearanceSprite);
			continue;
		}
		// The original is saved before scaling and swapping, so Restore can always return to it.
		originals[image] = original; ScaleForCamera(image, replacement); image.sprite = replacement;
		LastCameraReplacements++;
		var traffic = role.traffic;
		if (traffic)
		{
			var properties = BlocksFor(image).working;
			properties.SetColor("_PaintColor", traffic.PaintColor);
			// Side view applies when the vehicle is flagged side-only or is seen at more than 70°.
			properties.SetFloat("_SideView", traffic.SideViewOnly
				|| Mathf.Abs(traffic.ViewAngle) > 70f ? 1f : 0f);
			properties.SetFloat("_PreservePaint", traffic.Family == "roadster" ? 1f : 0f);
			// The front view is used when the camera lies in front of the vehicle's forward plane.
			properties.SetFloat("_FrontView", Vector3.Dot(traffic.VehicleRoot.forward,
				camera.transform.position - traffic.VehicleRoot.position) > 0 ? 1f : 0f);
			var info = entries[original.texture.name];
			// The paint canvas assumes 4 cells per row of 512 px each, with canvas coordinates
			// doubled. Cell 5 gives x = 512 + 2·canvasX and y = 512 + 2·canvasY.
			properties.SetVector("_PaintCanvas", new Vector4(
				(info.cell % 4) * 512f + info.canvasX * 2f, (info.cell / 4) * 512f + info.canvasY * 2f,
				info.canvasWidth * 2f, info.canvasHeight * 2f));
			var headlampLens0 = info.lamp0 != null
				? new Vector4(info.lamp0[0], info.lamp0[1], info.lamp0[2], info.lamp0[3]) : Vector4.zero;
			var headlampLens1 = info.lamp1 != null
				? new Vector4(info.lamp1[0], info.lamp1[1], info.lamp1[2], info.lamp1[3]) : Vector4.zero;
			if (traffic.Family == "roadster" && traffic.ShowingFront)
			{
				// Texture names ending _2 use the wider lens spacing; names ending _3 fall through
				// to the default pair below.
				var wideRoadster = original.texture.name.EndsWith("_2");
				headlampLens0 = new Vector4(wideRoadster ? 0.08f : 0.16f, 0.36f, 0.11f, 0.15f);
				headlampLens1 = new Vector4(wideRoadster ? 0.49f : 0.73f, 0.36f, 0.11f, 0.15f);
				if (original.texture.name.EndsWith("_3"))
					headlampLens0 = headlampLens1 = Vector4.zero;
			}
			// Front-facing bodies without authored lenses get a default lamp pair.
			if (headlampLens0 == Vector4.zero && traffic.ShowingFront)
			{
				// Only the first lens is tested, so a single authored lens is kept as it is.
				headlampLens0 = new Vector4(0.13f, 0.47f, 0.18f, 0.15f);
				headlampLens1 = new Vector4(0.69f, 0.47f, 0.18f, 0.15f);
			}
			properties.SetVector("_HeadLens0", headlampLens0);
			properties.SetVector("_HeadLens1", headlampLens1);
			// _Lamp0 and _Lamp1 always carry the manifest values, even when _HeadLens was
			// overridden above.
			properties.SetVector("_Lamp0", info.lamp0 != null ? new Vector4(info.lamp0[0], info.lamp0[1], info.lamp0[2], info.lamp0[3]) : Vector4.zero);
			properties.SetVector("_Lamp1", info.lamp1 != null ? new Vector4(info.lamp1[0], info.lamp1[1], info.lamp1[2], info.lamp1[3]) : Vector4.zero);
			image.SetPropertyBlock(properties);
			materials[image] = image.sharedMaterial; image.sharedMaterial = trafficPaintMaterial;
		}
		var runner = role.rider;
		// Run frames on a mirrored stride invert the current flip rather than setting it.
		if (runner && runner.RunStrideMirror && original.texture.name.StartsWith("run_"))
			{ flips[image] = image.flipX; image.flipX = !image.flipX; }
		if (entries[original.texture.name].fallen && role.actor)
		{
			rotations[image.transform] = image.transform.rotation;
			// Topple fallen actors sideways while keeping root yaw and position.
			image.transform.rotation *= Quaternion.Euler(0f, 0f, -82f);
		}
		var actor = role.actor;
		if (entries[original.texture.name].actorPose)
		{
			var actorProperties = BlocksFor(image).working;
			// With _PedMix 1, only the current pose shows, and the "Previous" slot holds the
			// standing pose.
			RashSpriteCutouts.Configure(actorProperties, original.texture.name, replacement);
			RashSpriteCutouts.Configure(actorProperties, actor && actor.StandingSprite ? actor.StandingSprite.texture.name : original.texture.name, replacement, "Previous");
			actorProperties.SetFloat("_PedMix", 1f);
			actorProperties.SetFloat("_PedBlur", 0.28f);
			actorProperties.SetVector("_CurrentRect", new Vector4(replacement.rect.x / replacement.texture.width,
				replacement.rect.y / replacement.texture.height,
				replacement.rect.width / replacement.texture.width,
				replacement.rect.height / replacement.texture.height));
			actorProperties.SetVector("_PreviousRect", Vector4.zero);
			image.SetPropertyBlock(actorProperties);
			materials[image] = image.sharedMaterial; image.sharedMaterial = pedestrianTransitionMaterial;
		}
		if (actor && actor.HitTransitionActive && entries[original.texture.name].actorPose)
		{
			var previousSprite = Replacement(actor.StandingSprite);
			var properties = BlocksFor(image).working;
			// _PreviousMap maps UVs of the replacement into the previous texture, scaling by the
			// ratio of pixels per unit and aligning the two pivots.
			var scale = previousSprite.pixelsPerUnit / replacement.pixelsPerUnit;
			properties.SetTexture("_PreviousTex", previousSprite.texture);
			RashSpriteCutouts.Configure(properties, actor.StandingSprite.texture.name, previousSprite, "Previous");
			properties.SetVector("_PreviousMap", new Vector4(
				replacement.texture.width * scale / previousSprite.texture.width,
				replacement.texture.height * scale / previousSprite.texture.height,
				(previousSprite.rect.x + previousSprite.pivot.x - (replacement.rect.x + replacement.pivot.x) * scale) / previousSprite.texture.width,
				(previousSprite.rect.y + previousSprite.pivot.y - (replacement.rect.y + replacement.pivot.y) * scale) / previousSprite.texture.height));
			properties.SetVector("_PreviousRect", new Vector4(previousSprite.rect.x / previousSprite.texture.width,
				previousSprite.rect.y / previousSprite.texture.height,
				previousSprite.rect.width / previousSprite.texture.width,
				previousSprite.rect.height / previousSprite.texture.height));
			properties.SetVector("_CurrentRect", new Vector4(replacement.rect.x / replacement.texture.width,
				replacement.rect.y / replacement.texture.height,
				replacement.rect.width / replacement.texture.width,
				replacement.rect.height / replacement.texture.height));
			properties.SetFloat("_PedMix", actor.HitTransitionMix);
			// The blur is 0 at both ends of the transition and peaks at 1.25 at a mix of 0.5.
			properties.SetFloat("_PedBlur", Mathf.Sin(actor.HitTransitionMix * Mathf.PI) * 1.25f);
			image.SetPropertyBlock(properties);
			// Keep the material already saved by the pose pass for restoration.
			if (!materials.ContainsKey(image)) materials[image] = image.sharedMaterial;
			image.sharedMaterial = pedestrianTransitionMaterial;
		}
		var pixels = image.GetComponent<RashRiderPixels>();
		if (pixels)
		{
			var properties = BlocksFor(image).working;
			var info = entries[original.texture.name];
			// A 1536 px sheet, 6 cells of 256, gives a ratio of 1.
			var scaleRatio = replacement.texture.width / 1536f;
			// This reads the renderer's own tire band, in source-sprite pixels, before it is
			// overwritten. The fallback branch below converts it into HD sheet pixels.
			var wheelBefore = properties.GetVector("_TireBand");
			properties.SetFloat("_WheelRoll", pixels.VisualWheelTurns);
			var actorScale = (float)replacement.texture.width / (info.columns > 0 ? info.columns : 6) / 256f;
			// The outfit rect is sized from body height: 0.64 wide and 0.45 tall, offset from the
			// anchor by 0.32 and 0.87 of body height. Unmounted entries send zero.
			properties.SetVector("_OutfitRect", info.mounted ? new Vector4(
				(info.cell % (info.columns > 0 ? info.columns : 6) * 256f + info.anchorX - info.bodyHeight * 0.32f) * actorScale,
				(info.cell / (info.columns > 0 ? info.columns : 6) * 256f + info.anchorY - info.bodyHeight * 0.87f) * actorScale,
				info.bodyHeight * 0.64f * actorScale,
				info.bodyHeight * 0.45f * actorScale) : Vector4.zero);
			if (info.mounted && properties.GetFloat("_WheelActive") > 0.5f)
			{
				properties.SetVector("_TireBand", new Vector4(
					(info.cell % (info.columns > 0 ? info.columns : 6) * 256f + info.tireX) * replacement.texture.width / (info.columns > 0 ? info.columns : 6) / 256f,
					(info.cell / (info.columns > 0 ? info.columns : 6) * 256f + info.tireY) * replacement.texture.height / (info.rows > 0 ? info.rows : 6) / 256f,
					info.tireW * replacement.texture.width / (info.columns > 0 ? info.columns : 6) / 256f,
					info.tireH * replacement.texture.height / (info.rows > 0 ? info.rows : 6) / 256f));
			}
			else if (info.hero && wheelBefore.z > 0) properties.SetVector("_TireBand", new Vector4(
				replacement.rect.x + replacement.rect.width * 0.38f,
				replacement.texture.height - replacement.rect.yMax + replacement.rect.height * 0.64f,
				replacement.rect.width * 0.24f,
				replacement.rect.height * 0.35f));
			else properties.SetVector("_TireBand", new Vector4(
				(info.cell % 6 * 256f + info.canvasX + wheelBefore.x * info.canvasWidth / info.width) * scaleRatio,
				(info.cell / 6 * 256f + info.canvasY + wheelBefore.y * info.canvasHeight / info.height) * scaleRatio,
				wheelBefore.z * info.canvasWidth / info.width * scaleRatio,
				wheelBefore.w * info.canvasHeight / info.height * scaleRatio));
			// Read the shader name before the material is swapped to hdMaterial on the next lines;
			// afterwards it would always be the HD shader.
			properties.SetFloat("_MirrorView", image.sharedMaterial && image.sharedMaterial.shader.name == "Rash/MirrorRider" ? 1f : 0f);
			image.SetPropertyBlock(properties);
			materials[image] = image.sharedMaterial; image.sharedMaterial = hdMaterial;
		}
		clearance.Fit(image, role.actor, role.clearanceSprite);
	}
	// Replaced sprites without a material of their own receive the
	// atmospheric fog material.
	foreach (var entry in originals.Keys)
		if (entry && !materials.ContainsKey(entry))
		{
			materials[entry] = entry.sharedMaterial;
			entry.sharedMaterial = sceneryFogMaterial;
		}
	// Surfaces are swapped after the sprites, and nightTraffic was created above before its
	// Prepare is called.
	using (RashPerformanceAudit.Measure(RashPerformanceAudit.Area.HdSurfaces)) PrepareSurfaces();
	using (RashPerformanceAudit.Measure(RashPerformanceAudit.Area.HdLights)) nightTraffic.Prepare(camera);
	}
	void PrepareSurfaces()
	{
		foreach (var material in surfaceMaterials)
		{
			// Materials already swapped in this pass are skipped.
			if (!material || !material.HasProperty("_MainTex") || !material.mainTexture || textures.ContainsKey(material)) continue;
			var name = material.mainTexture.name;
			if (name == "road_brazil" || name == "road")
			{
				if (!shaders.ContainsKey(material))
				{
					var roadTexture = CountryRoadTexture();
					// Without a country road texture the material is left untouched and
					// unrecorded.
					if (!roadTexture) continue;
					shaders[material] = material.shader;
					textures[material] = material.mainTexture;
					material.shader = Shader.Find("Rash/HD Surface");
					material.mainTexture = roadTexture;
					continue;
				}
			}
			var horizon = name.StartsWith("horizon_");
			var clouds = name.StartsWith("clouds_");
			var grass = name == "grass_brazil" || name == "ground";
			var pack = RashCountryCatalog.Get(RashCourse.CountryIndex).key;
			var replacementName = horizon ? "Remaster/Campaign/" + pack + "_horizon"
				: clouds ? RashHdGrade.NightStage ? "Remaster/Modern/japan_clouds"
				: "Remaster/Brazil/clouds" : grass ? "Remaster/Ground/" + pack : null;
			if (replacementName == null) continue;
			if (!surfaceCache.TryGetValue(replacementName, out var replacement))
			{ replacement = Resources.Load<Texture2D>(replacementName); surfaceCache[replacementName] = replacement; }
			if (!replacement) continue;
			textures[material] = material.mainTexture; material.mainTexture = replacement;
			if (horizon || clouds)
			{
				if (!shaders.ContainsKey(material)) shaders[material] = material.shader;
				material.shader = Shader.Find("Rash/Layered Backdrop");
				material.SetFloat("_CloudLayer", clouds ? 1f : 0f);
				textureScales[material] = material.mainTextureScale;
				// The sky is sampled at half height, and clouds at full height.
				material.mainTextureScale = new Vector2(1f, horizon ? 0.5f : 1f);
				replacement.wrapMode = TextureWrapMode.Repeat;
				// The HD atlas is duplicated top/bottom, so half-height
				// sampling from offset 0 shows one sky strip.
				if (horizon)
				{
					textureOffsets[material] = material.mainTextureOffset;
					material.mainTextureOffset = new Vector2(material.mainTextureOffset.x, 0);
					renderQueues[material] = material.renderQueue;
					// The horizon drops to Background + 2, which is queue 1002.
					material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Background + 2;
				}
			}
			if (grass)
			{
				if (!shaders.ContainsKey(material)) shaders[material] = material.shader;
				material.shader = Shader.Find("Rash/HD Ground");
				material.SetVector("_TileRect", new Vector4(0f, 0f, 1f, 1f));
				var prototype = GetComponent<RashPrototype>();
				if (prototype) material.SetColor("_TerrainTint", prototype.TerrainTint);
				// The green channel is boosted to 1.32 for country 0 and to 1.15 for country 1.
				material.SetVector("_CountryTint", new Vector4(1f,
					RashCourse.CountryIndex == 0 ? 1.32f
					: RashCourse.CountryIndex == 1 ? 1.15f : 1f, 1f, 1f));
				// Sampling is clamped; repeating the standalone 256 px ground
				// texture shows multiple source carpets.
				replacement.wrapMode = TextureWrapMode.Clamp;
			}
		}
		var roadPaint = CountryRoadTexture();
		if (roadPaint)
			foreach (var material in roadPaintMaterials)
				if (material && !shaders.ContainsKey(material))
				{
					shaders[material] = material.shader;
					textures[material] = material.mainTexture;
					roadPaintColors[material] = material.color;
					material.shader = Shader.Find("Rash/Worn Road Paint");
					material.mainTexture = roadPaint;
					var pack = RashCountryCatalog.Get(RashCourse.CountryIndex).key;
					// The paint stays white when its original colour is bluish or the country uses
					// white lines; otherwise it is tinted yellow.
					var whitePaint = roadPaintColors[material].b > 0.5f || pack == "uk"
						|| pack == "germany" || pack == "italy"
						|| pack == "australia";
					material.color = whitePaint ? new Color(0.84f, 0.82f, 0.74f)
						: new Color(0.82f, 0.65f, 0.12f);
				}
	}
	Texture2D CountryRoadTexture()
	{
		var resource = "Remaster/Roads/" + RashCountryCatalog.Get(RashCourse.CountryIndex).key;
		if (!surfaceCache.TryGetValue(resource, out var texture))
		{ texture = Resources.Load<Texture2D>(resource); surfaceCache[resource] = texture; }
		return texture;
	}
	void Restore(Camera camera)
	{
		// Prepare swapped nothing for cameras that do not draw the road, so there is nothing of
		// theirs to undo. A null camera, as passed from OnDisable, OnDestroy and Prepare, always
		// restores.
		if (camera && !RashWorldVisibility.DrawsRoad(camera)) return;
		using (RashPerformanceAudit.Measure(RashPerformanceAudit.Area.HdRestore))
			RestoreAuditedCore(camera);
	}

	/// <summary>
	/// Each saved value is written back and its dictionary cleared, so a second call does nothing.
	/// Keys destroyed since Prepare are skipped.
	/// </summary>
	void RestoreAuditedCore(Camera camera)
	{
		clearance?.Restore();
		foreach (var image in distanceHidden)
			if (image) image.forceRenderingOff = false;
		distanceHidden.Clear();
		foreach (var pair in shadedColors) if (pair.Key) pair.Key.color = pair.Value;
		shadedColors.Clear();
		foreach (var pair in scales) if (pair.Key) pair.Key.localScale = pair.Value;
		scales.Clear();
		foreach (var pair in rotations) if (pair.Key) pair.Key.rotation = pair.Value;
		rotations.Clear();
		foreach (var pair in originals) if (pair.Key) pair.Key.sprite = pair.Value;
		originals.Clear();
		foreach (var pair in blocks) if (pair.Key) pair.Key.SetPropertyBlock(pair.Value);
		blocks.Clear();
		foreach (var pair in materials) if (pair.Key) pair.Key.sharedMaterial = pair.Value;
		materials.Clear();
		foreach (var pair in flips) if (pair.Key) pair.Key.flipX = pair.Value;
		flips.Clear();
		foreach (var pair in textureScales) if (pair.Key) pair.Key.mainTextureScale = pair.Value;
		textureScales.Clear();
		foreach (var pair in textureOffsets) if (pair.Key) pair.Key.mainTextureOffset = pair.Value;
		textureOffsets.Clear();
		foreach (var pair in renderQueues) if (pair.Key) pair.Key.renderQueue = pair.Value;
		renderQueues.Clear();
		foreach (var pair in roadPaintColors) if (pair.Key) pair.Key.color = pair.Value;
		roadPaintColors.Clear();
		// Restore the shader before the texture so that mainTexture targets the main texture
		// property of the original shader.
		foreach (var pair in shaders) if (pair.Key) pair.Key.shader = pair.Value;
		shaders.Clear();
		foreach (var pair in textures) if (pair.Key) pair.Key.mainTexture = pair.Value;
		textures.Clear();
	}
	void OnDestroy()
	{
		Restore(null);
		// Every HD sprite made by Sprite.Create is held here, so destroying these values frees all
		// of them.
		foreach (var hd in stableReplacements.Values) if (hd) Destroy(hd);
		if (hdMaterial) Destroy(hdMaterial);
		if (approvedMaterial) Destroy(approvedMaterial);
		if (pedestrianTransitionMaterial) Destroy(pedestrianTransitionMaterial);
		if (trafficPaintMaterial) Destroy(trafficPaintMaterial);
		if (sceneryFogMaterial) Destroy(sceneryFogMaterial);
		approved?.Dispose();
	}
}
