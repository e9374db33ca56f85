using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;

public partial class RashPrototype : MonoBehaviour, Kickstand.Menus.ITourMenuState {

	private void RenderShopBike() {
		Vector3 e = showroomBounds.extents;
		// These are the bounds' half-extents as seen from the orbit camera. With yaw 35, pitch 13
		// and extents (1, .6, .3): fore = .819 + .172 = .991, silhouette = .974*.6 + .225*.991 ≈
		// .81, and 1.08 * .81 ≈ .87 half-height before zoom.
		float incline = showroomPitch * Mathf.Deg2Rad,
			turn = showroomYaw * Mathf.Deg2Rad,
			fore = Mathf.Abs(Mathf.Cos(turn)) * e.x + Mathf.Abs(Mathf.Sin(turn)) * e.z,
			silhouette = Mathf.Cos(incline) * e.y + Mathf.Abs(Mathf.Sin(incline)) * fore,
			fit = Mathf.Max(showroomFit, 1.08f * silhouette) * showroomZoom,
			width = fit * ShowroomAspect;
		Vector3 toward = new Vector3(Mathf.Cos(turn) * Mathf.Cos(incline), Mathf.Sin(incline),
			Mathf.Sin(turn) * Mathf.Cos(incline));
		// The camera sits 3.6 units out from the bounds centre and looks back at it. The 1.5 to 6
		// depth range keeps the centre inside the clip range with room on both sides.
		Matrix4x4 pose = Matrix4x4.TRS(showroomBounds.center + toward * 3.6f, Quaternion.LookRotation(-toward),
			Vector3.one);
		// Flips Z so the view looks down -Z, the camera-space convention that Matrix4x4.Ortho and
		// GetGPUProjectionMatrix expect.
		Matrix4x4 view = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * pose.inverse;
		Matrix4x4 projection = Matrix4x4.Ortho(-width, width, -fit, fit, 1.5f, 6f);
		// Passing true adjusts the projection for drawing into a render texture.
		showroomView.SetMatrix("_ShopClip", GL.GetGPUProjectionMatrix(projection, true) * view);
		showroomView.SetMatrix("_ShopView", view);
		showroomView.SetVector("_RacePaint", showroomIndex == garage.OwnedBike && playerProfile.bikeColor != 0
			? RiderAssets.ShaderPaint(RashRiderAppearance.ForPlayer(playerProfile.bikeColor, playerProfile.riderColor).BikeLight) : Color.clear);
		showroomDraw.Clear();
		showroomDraw.SetRenderTarget(showroomImage);
		showroomDraw.SetViewport(new Rect(0f, 0f, showroomImage.width, showroomImage.height));
		showroomDraw.ClearRenderTarget(true, true, Color.clear);
		foreach (ShopSurface surface in showroomOpaque) {
			DrawShopSurface(surface);
		}
		// Insertion sort of the transparent surfaces by bounds centre along the view direction,
		// ascending. Because toward points from the bike to the camera, a smaller dot product
		// means farther away, so the glass draws back to front after every opaque surface. The
		// order carries over between frames, so small turns need only a few swaps.
		for (int i = 1; i < showroomGlass.Count; i++) {
			ShopSurface surface = showroomGlass[i];
			float depth = Vector3.Dot(surface.mesh.bounds.center, toward);
			int j = i;
			while (j > 0 && Vector3.Dot(showroomGlass[j - 1].mesh.bounds.center, toward) > depth) {
				showroomGlass[j] = showroomGlass[j - 1];
				j--;
			}
			showroomGlass[j] = surface;
		}
		foreach (ShopSurface surface in showroomGlass) {
			DrawShopSurface(surface);
		}
		showroomDraw.GenerateMips(showroomImage);
		// Executing the buffer can leave a different render target active, so the previous one is
		// put back even if execution throws.
		RenderTexture previous = RenderTexture.active;
		try {
			Graphics.ExecuteCommandBuffer(showroomDraw);
		}
		finally {
			RenderTexture.active = previous;
		}
	}

	private void DrawShopSurface(ShopSurface surface) {
		showroomDraw.DrawMesh(surface.mesh, Matrix4x4.identity, surface.material, 0, 0, showroomView);
	}

	private void ReleaseShopBike() {
		showroomDraw?.Clear();
		showroomOpaque.Clear();
		showroomGlass.Clear();
		foreach (UnityEngine.Object resource in showroomResources) {
			Destroy(resource);
		}
		showroomResources.Clear();
		showroomReady = false;
		showroomIndex = -1;
	}

	private void SelectShowroomBike(int index, bool master) {
		// Clears the previous bike first. showroomIndex stays -1 until the whole load succeeds,
		// and anything created before a throw is already in showroomResources, so the next release
		// destroys it.
		ReleaseShopBike();
		string prefix = "PurchasedRider/" + RiderAssets.ModelResource(index) + "-fleet";
		showroomMaster = master;
		RiderAssets.Manifest manifest = JsonUtility.FromJson<RiderAssets.Manifest>(
			Resources.Load<TextAsset>(prefix).text);
		TextAsset asset = Resources.Load<TextAsset>(prefix + (master ? "-studio" : "-showroom"));
		byte[] gzip = asset.bytes;
		Resources.UnloadAsset(asset);
		using (GZipStream gzipStream = new GZipStream(new MemoryStream(gzip), System.IO.Compression.CompressionMode.Decompress))
		using (BinaryReader model = new BinaryReader(gzipStream)) {
			// The stream must start with this format tag. Anything else is rejected with the
			// resource path as the message.
			if (model.ReadInt32() != 0x3142534B)
				throw new InvalidDataException(prefix);
			Shader surfaceShader = Resources.Load<Shader>("PurchasedRider/ShowroomSurface");
			if (surfaceShader == null || !surfaceShader.isSupported)
				throw new InvalidOperationException("Shop surface shader unavailable");
			RiderAssets.Paint bodyCoat = RiderAssets.FindBodyCoat(manifest.materials);
			int surfaces = model.ReadInt32();
			for (int surfaceIndex = 0; surfaceIndex < surfaces; surfaceIndex++) {
				RiderAssets.Paint paint = manifest.materials[model.ReadInt32()];
				float opacity = model.ReadSingle();
				int vertexCount = model.ReadInt32();
				int indexCount = model.ReadInt32();
				Mesh mesh = new Mesh {
					name = paint.name,
					indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
				};
				showroomResources.Add(mesh);
				RiderAssets.ReadSurfaceVertices(model, mesh, vertexCount, false, RiderAssets.BikeArtScale(index));
				int[] indices = new int[indexCount];
				// checked makes a huge index count throw instead of wrapping. A short read throws
				// EndOfStreamException rather than leaving the tail of the index array
				// zero-filled.
				byte[] indexBytes = model.ReadBytes(checked(indexCount * 4));
				if (indexBytes.Length != indexCount * 4)
					throw new EndOfStreamException();
				Buffer.BlockCopy(indexBytes, 0, indices, 0, indexBytes.Length);
				mesh.subMeshCount = 1;
				mesh.SetTriangles(indices, 0, false);
				// Tangents, bounds and everything else that needs CPU-side data must come before
				// UploadMeshData(true), which drops the readable copy.
				if (!string.IsNullOrEmpty(paint.normalMap))
					mesh.RecalculateTangents();
				// The first surface seeds the bounds. Encapsulating into a default Bounds would
				// pull the origin into the box.
				if (surfaceIndex == 0)
					showroomBounds = mesh.bounds;
				else
					showroomBounds.Encapsulate(mesh.bounds);
				mesh.UploadMeshData(true);
				Material material = new Material(surfaceShader) {
					name = paint.name,
					color = RiderAssets.Decode(paint.color)
				};
				showroomResources.Add(material);
				RiderAssets.ConfigureBikePaint(material, paint, bodyCoat, index);
				material.SetFloat("_Metallic", paint.metallic);
				material.SetFloat("_Glossiness", paint.smoothness);
				material.SetFloat("_Opacity", opacity);
				material.SetFloat("_Cutoff", paint.alphaCutoff);
				if (!string.IsNullOrEmpty(paint.texture))
					material.mainTexture = Resources.Load<Texture2D>("PurchasedRider/" + paint.texture);
				if (!string.IsNullOrEmpty(paint.normalMap)) {
					material.SetTexture("_TreadNormal", Resources.Load<Texture2D>("PurchasedRider/" + paint.normalMap));
					material.SetFloat("_TreadStrength", paint.normalStrength);
				}
				// Anything below .999 opacity counts as glass: transparent queue, alpha blending
				// and no depth writes. It also goes into the per-frame sorted list.
				if (opacity < .999f) {
					material.renderQueue = 3000;
					material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
					material.SetInt("_ZWrite", 0);
				}
				(opacity < .999f ? showroomGlass : showroomOpaque).Add(new ShopSurface {
					mesh = mesh,
					material = material
				});
			}
			Vector3 extents = showroomBounds.extents;
			// Fallback fit for the orbit. With extents (1, .6, .3) and an aspect of 1.5, the
			// horizontal diagonal 1.044 / 1.5 = .696 beats the .6 height, giving 1.1 * .696 ≈ .77.
			showroomFit = 1.1f * Mathf.Max(extents.y, new Vector2(extents.x, extents.z).magnitude / ShowroomAspect);
			// A bike with no opaque surface or with zero size is rejected. The view defaults below
			// are reset only on success.
			if (showroomOpaque.Count == 0 || showroomBounds.size.sqrMagnitude == 0f)
				throw new InvalidDataException(prefix);
			showroomFailed = -1;
			showroomIndex = index;
			showroomYaw = 35f;
			showroomPitch = 13f;
			showroomZoom = 1f;
			showroomNextFrame = 0f;
			showroomManual = false;
		}
	}

	private void DisposeShowroom() {
		ReleaseShopBike();
		showroomDraw?.Release();
		showroomDraw = null;
		showroomView = null;
		if (showroomImage) {
			showroomImage.Release();
			Destroy(showroomImage);
		}
		showroomImage = null;
		showroomFailed = -1;
	}

	private IEnumerator RunStandalonePileup(bool surface) {
		string[] commands = Environment.GetCommandLineArgs();
		// The folder comes from the argument after -kickstand-results. Otherwise it falls back to
		// persistentDataPath/PileupTests, with a millisecond timestamp so runs never share a
		// folder.
		int output = Array.IndexOf(commands, "-kickstand-results");
		string root = output >= 0 && output + 1 < commands.Length ? commands[output + 1]
			: System.IO.Path.Combine(Application.persistentDataPath, "PileupTests");
		string folder = System.IO.Path.Combine(root, System.DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
		System.IO.Directory.CreateDirectory(folder);
		string summary = System.IO.Path.Combine(folder, "Result.txt");
		List<float> frames = new List<float>(8192);
		// Written first so a hang or crash still leaves a file. Every exit path overwrites it.
		System.IO.File.WriteAllText(summary, "Running the Isle of Man opening.\n");
		Application.runInBackground = true;
		QualitySettings.vSyncCount = 0;
		Application.targetFrameRate = -1;
		setupCourse = 2;
		trackTestSession = true;
		EnsureRaceModels();
		// A fixed seed keeps rival behaviour repeatable between runs.
		UnityEngine.Random.InitState(271126);
		QueueCourseLoad(StartPreviewSelection);
		while (courseLoading) {
			yield return null;
		}
		string racePath = null;
		// Building a rig must take exactly one prepared rig from the pool, and destroying it must
		// hand that rig back. The second pass checks that a returned rig can be taken again.
		if (Array.IndexOf(commands, "-kickstand-check-pool") >= 0) {
			for (int i = 0; i < 2; i++) {
				int before = crashPool.Ready;
				RiderRagdoll rig = new RiderRagdoll(trackRiderAssets, trackView, Vector3.zero, Vector3.zero,
					Vector3.zero, null, TrackPreviewScale, false, null, crashPool);
				if (crashPool.Ready != before - 1)
					throw new InvalidOperationException("Prepared rig missing");
				rig.TakeControl();
				rig.Destroy();
				if (crashPool.Ready != before)
					throw new InvalidOperationException("Crash rig did not return");
				yield return null;
			}
			Debug.Log("KICKSTAND crash rig reuse passed");
		}
		trackPreviewPilot = true;
		trackPilotCrashes = 2;
		trackPilotAttack = 4;
		bool staged = false;
		int usesAtImpact = 0;
		float previousMile = 0f;
		// There are 240 real seconds to reach mile 0.55. Otherwise the run exits with code 1.
		double deadline = Time.realtimeSinceStartupAsDouble + 240.0;
		// Travel is offset by 18 m and 1609.344 m is one mile. A frame is recorded only once
		// staging happened on an earlier frame, so the first sample is the frame right after
		// impact.
		while (previousMile < 0.55f) {
			yield return null;
			if (staged && previousMile >= 0.35f) {
				frames.Add(Time.unscaledDeltaTime * 1000f);
			}
			float mile = (travel - RashRaceState.StartDistance) / RashRaceState.UnitsPerMile;
			if (Time.realtimeSinceStartupAsDouble > deadline) {
				System.IO.File.WriteAllText(summary,
					string.Format("Replay timed out at mile {0:F3}.\n", mile));
				Application.Quit(1);
				yield break;
			}
			if (!staged && mile >= .35f) {
				usesAtImpact = crashPool.Uses;
				// Picks up to five rivals who are upright and out of crash grace, closest to 16 m
				// ahead of the player.
				int[] targets = Enumerable.Range(0, opponents.Count)
					.Where(i => race.Rivals[i].Down == 0f && race.Rivals[i].CrashGrace <= 0f)
					.OrderBy(i => Mathf.Abs(race.Rivals[i].Distance - travel - 16f))
					.Take(5).ToArray();
				for (int i = 0; i < targets.Length; i++) {
					// i / 3 is integer division, giving two rows: riders 0-2 at +16 m and riders
					// 3-4 at +24 m. Lateral offsets cycle -2.8, 0 and +2.8 m.
					race.CrashRival(targets[i], travel + 16f + i / 3 * 8f, (i % 3 - 1) * 2.8f);
				}
				// Fewer than five targets, or any target still upright, fails the run with code 1.
				if (targets.Length != 5 || targets.Any(i => race.Rivals[i].Down == 0f)) {
					System.IO.File.WriteAllText(summary, "The five-rider crash could not be staged.\n");
					Application.Quit(1);
					yield break;
				}
				staged = true;
			}
			previousMile = mile;
		}
		racePath = racePerformance?.CurrentPath;
		racePerformance?.Close();
		if (!string.IsNullOrEmpty(racePath) && System.IO.File.Exists(racePath)) {
			System.IO.File.Copy(racePath, System.IO.Path.Combine(folder, "Race.csv"));
			string framePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(racePath),
				"Frames", System.IO.Path.GetFileName(racePath));
			if (System.IO.File.Exists(framePath)) {
				System.IO.File.Copy(framePath, System.IO.Path.Combine(folder, "Frames.csv"));
			}
		}
		// Sorting puts the worst frame last. The percentile uses nearest rank, so 200 frames gives
		// index ceil(190) - 1 = 189.
		frames.Sort();
		float average = frames.Average();
		float percentile95 = frames[Mathf.CeilToInt(frames.Count * .95f) - 1];
		// 16.6666667 ms is 1000 / 60.
		float slow = 100f * frames.Count(ms => ms > 16.6666667f) / frames.Count;
		System.IO.File.WriteAllLines(summary, new[] {
			"KICKSTAND | Isle of Man five-rider pileup",
			string.Format("{0} | {1} | {2} MB RAM", SystemInfo.processorType, SystemInfo.graphicsDeviceName, SystemInfo.systemMemorySize),
			string.Format("Unity {0} | {1} | {2}", Application.unityVersion, SystemInfo.graphicsDeviceType, SystemInfo.operatingSystem),
			string.Format("World {0} x {1}, {2}x samples | display {3} x {4} | VSync {5} | cap {6}",
				lowRes.width, lowRes.height, lowRes.antiAliasing, Screen.width, Screen.height, QualitySettings.vSyncCount,
				Application.targetFrameRate),
			string.Format("Simulation {0:P0} | {1}", RashDevTools.SimulationMultiplier, surface ? "Surface 720p" : "Desktop comparison"),
			string.Format("Five rivals crashed at mile 0.35. Measured {0} frames through mile 0.55.", frames.Count),
			string.Format("Prepared rig activations from impact through end of sample: {0}", crashPool.Uses - usesAtImpact),
			string.Format("Average {0:F1} FPS | 95th percentile {1:F2} ms | worst frame {2:F2} ms",
				1000f / average, percentile95, frames[frames.Count - 1]),
			string.Format("{0:F1}% of measured frames exceeded the 16.67 ms budget for 60 FPS.", slow)
		});
		Debug.Log("KICKSTAND pileup replay complete: " + summary);
		Application.Quit(0);
	}

	private void StartSwitchbackTest() {
		StartSwitchbackTest(false);
	}

	private void StartSwitchbackTest(bool curveLab) {
		KickstandIsleOfMan.Active = false;
		RashGermanyCourse.Active = false;
		RashCurveLab.Active = curveLab;
		CaptureTestReturn();
		if (devFreeCamera) SetDevFreeCamera(false);
		brazilTestLevel = true;
		RashSwitchbackCourse.Active = true;
		RashBrazilTestWorld.Active = false;
		RashRemaster.Enabled = RashBrazilScenery3D.Enabled = true;
		RashDevTools.AutoPolice = false;
		trackIndex = 2;
		level = 1;
		RashCourse.Select(trackIndex, level);
		RebuildCourseWorld();
		ApplyTrackTheme();
		StartRace();
		devOptionsFromRace = false;
		UpdateChaseCamera();
		optionsMenu.Message = "SWITCHBACK TEST: BRAKE BEFORE HAIRPINS";
	}

	// Return state is captured only on the first entry, so switching between test courses
	// never overwrites it with test values. The JSON round trip gives the test its own profile
	// copy.
	private void CaptureTestReturn() {
		if (!brazilTestLevel) {
			brazilReturnCountry = trackIndex;
			brazilReturnLevel = level;
			brazilReturnProfile = playerProfile;
			brazilReturnWeapon = inventory.HeldWeapon;
			brazilReturnUses = inventory.RemainingUses;
			brazilReturnRemaster = RashRemaster.Enabled;
			brazilReturnScenery = RashBrazilScenery3D.Enabled;
			testReturnAutoPolice = RashDevTools.AutoPolice;
			playerProfile = JsonUtility.FromJson<RashPlayerProfile>(JsonUtility.ToJson(playerProfile));
		}
	}

	// The Alpine test: map 3 is Alpine Assault, map 2 the Germany2 baseline, raced at the
	// options' test tier. The campaign state is kept aside as for the other test courses.
	private void StartGermanyTest() {
		KickstandIsleOfMan.Active = false;
		RashCurveLab.Active = false;
		CaptureTestReturn();
		if (devFreeCamera) SetDevFreeCamera(false);
		brazilTestLevel = true;
		RashBrazilTestWorld.Active = false;
		RashRemaster.Enabled = RashBrazilScenery3D.Enabled = true;
		KickstandGermany2Map.SelectAlpine(optionsMenu.GermanyDevMap == 3);
		RashSwitchbackCourse.Active = RashGermanyCourse.Active = true;
		RashGermanyCourse.Variant = 2;
		trackIndex = 2;
		level = RashGermanyCourse.Tier = Mathf.Clamp(optionsMenu.GermanyTestTier, 1, 5);
		RashCourse.Select(trackIndex, level);
		RebuildCourseWorld();
		ApplyTrackTheme();
		StartRace();
		devOptionsFromRace = false;
		UpdateChaseCamera();
		optionsMenu.Message = "ALPINE TEST: TIER " + level;
	}

	// The Alpine hint names the stretch of the route (one per 7-mile tier) with the mile and the
	// height above sea level.
	private void DrawGermanyHint() {
		if (screen != GameScreen.Racing) return;
		float along = Mathf.Max(0f, travel - RashRaceState.StartDistance);
		string[] stretches = RashGermanyCourse.Segments;
		string text = stretches[Mathf.Clamp(Mathf.FloorToInt(along / (7f * RashGermanyCourse.Mile)), 0, stretches.Length - 1)]
			+ "  |  MILE " + (along / RashGermanyCourse.Mile).ToString("0.0") + " OF " + ((RashCourse.FinishDistance - RashRaceState.StartDistance) / RashGermanyCourse.Mile).ToString("0")
			+ "\n" + RashGermanyCourse.ElevationFeet(along).ToString("0") + " FT  |  TIER " + RashGermanyCourse.Tier;
		GUIStyle hint = new GUIStyle(GUI.skin.box) {
			fontSize = 15, alignment = TextAnchor.MiddleLeft,
			normal = { textColor = new Color(1f, .9f, .65f) }
		};
		GUI.Box(new Rect(12f, 80f, 540f, 48f), text, hint);
	}

	// The Alpine rails (hairpin outsides, open gallery sides, the map's barriers) hold the rider
	// at their limit. The speed into the rail is lost, a fifth of it comes off the road speed, and
	// the rail scrapes 6 m/s off every second it is touched. A knock harder than 2 m/s rumbles and
	// sounds, at most every 0.4 s.
	private void ResolveGermanyRailContact(float dt, float previousLateral) {
		germanyRailFeedback = Mathf.Max(0f, germanyRailFeedback - dt);
		int side = RashGermanyRoad.RailSide(travel, lateral);
		if (side == 0) return;
		float into = (lateral - previousLateral) * side / Mathf.Max(0.001f, dt);
		lateral = side * RashGermanyRoad.RailLimit(travel);
		speed = Mathf.Max(0f, speed - Mathf.Max(0f, into) * .2f - 6f * dt);
		if (into > 2f && germanyRailFeedback <= 0f) {
			germanyRailFeedback = .4f;
			haptics.Pulse(0.35f, 0.5f, 0.12f);
			if (sound) sound.SignImpact(side * .6f, Mathf.Clamp01(into / 12f));
		}
	}

	// Rivals riding past an Alpine rail are set back on its limit.
	private void ClampGermanyRivals() {
		foreach (RashRaceState.Rival rival in race.Rivals) {
			int side = RashGermanyRoad.RailSide(rival.Distance, rival.Lane);
			if (side != 0 && rival.Down == 0f) rival.Lane = side * RashGermanyRoad.RailLimit(rival.Distance);
		}
	}

	private void DrawSwitchbackHint() {
		if (RashCurveLab.Active) { DrawCurveLabHint(); return; }
		if (RashCourse.IsGermanyTest) { DrawGermanyHint(); return; }
		if (!RashCourse.IsSwitchback || screen != GameScreen.Racing) return;
		float curvature = Mathf.Abs(Curvature(travel));
		float limit = RashCornering.ApproachSpeed(travel, speed, Curvature, garage.Stats, playerHazards.Grip, false);
		// Below .0001 curvature, a radius of over 10 km, the hint shows APPROACH instead of a
		// radius.
		string text = "SWITCHBACK BRAKE TEST  |  UPHILL / DOWNHILL\n" + (curvature > .0001f
			? "TURN RADIUS ~" + (1f / curvature).ToString("0") + "m" : "APPROACH")
			+ "  |  corner guide " + (Mathf.Min(garage.Stats.MaxSpeed, limit) * 2.1f).ToString("0")
			+ " mph  |  Brake: A / controller brake";
		GUIStyle hint = new GUIStyle(GUI.skin.box) {
			fontSize = 15, alignment = TextAnchor.MiddleLeft,
			normal = { textColor = new Color(1f, .9f, .65f) }
		};
		GUI.Box(new Rect(12f, 80f, 540f, 48f), text, hint);
	}

	/// <summary>
	/// Returns the terrain height at an XZ point and outputs the XZ distance to the nearest road
	/// segment. Within 20 m the ground follows the nearest centreline height. By 60 m it becomes an
	/// inverse-square weighted average of all segments. From 25 m to 100 m up to 5 units of Perlin
	/// noise fades in. The result sits .35 below the road.
	/// </summary>
	private static float SwitchbackGround(Vector2 point, Vector3[] path, out float distance) {
		float closest = float.MaxValue, height = 0f, sum = 0f, weight = 0f;
		for (int i = 1; i < path.Length; i++) {
			Vector3 a = path[i - 1], b = path[i];
			Vector2 direction = new Vector2(b.x - a.x, b.z - a.z);
			// The .001 floor keeps duplicate path points from dividing by zero.
			float amount = Mathf.Clamp01(Vector2.Dot(point - new Vector2(a.x, a.z), direction)
				/ Mathf.Max(.001f, direction.sqrMagnitude));
			Vector3 centre = Vector3.Lerp(a, b, amount);
			float planar = (point - new Vector2(centre.x, centre.z)).sqrMagnitude;
			if (planar < closest) { closest = planar; height = centre.y; }
			// The +100 keeps the weight finite on the road itself: at zero distance the weight is
			// 1/10000.
			float influence = 1f / Mathf.Pow(planar + 100f, 2f);
			sum += centre.y * influence;
			weight += influence;
		}
		distance = Mathf.Sqrt(closest);
		float smoothed = sum / Mathf.Max(1e-9f, weight);
		float local = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(20f, 60f, distance));
		float far = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(25f, 100f, distance));
		return Mathf.Lerp(height, smoothed, local) - .35f + far * 5f * Mathf.PerlinNoise(point.x*.012f, point.y*.012f);
	}

	// The Alpine world goes first: it sets RashGermanyWorld.Current, which the road, the tunnels
	// and the roadside population read. The road adds its ice to the obstacles already placed.
	private void CreateGermanyLandscape() {
		GameObject world = new GameObject("Alpine terrain and forest");
		world.transform.SetParent(courseWorld, false);
		world.AddComponent<RashGermanyWorld>().Build();
		GameObject road = new GameObject("Alpine road slab");
		road.transform.SetParent(courseWorld, false);
		road.AddComponent<RashGermanyRoad>().Build(obstacles);
		GameObject tunnels = new GameObject("Alpine tunnels and avalanche galleries");
		tunnels.transform.SetParent(courseWorld, false);
		tunnels.AddComponent<RashTunnelWorld>().Build();
	}

	private void CreateSwitchbackLandscape() {
		if (RashCurveLab.Active) {
			GameObject terrain = new GameObject("Curve radius lab terrain");
			terrain.transform.SetParent(courseWorld, false);
			terrain.AddComponent<RashCurveLabWorld>().Build();
			return;
		}
		GameObject world = new GameObject("Switchback tunnel and avalanche gallery");
		world.transform.SetParent(courseWorld, false);
		world.AddComponent<RashTunnelWorld>().Build();
		GameObject root = new GameObject("Switchback lab mountain terrain");
		root.transform.SetParent(courseWorld, false);
		Material terrainMaterial = new Material(Resources.Load<Shader>("Remaster/Switchback/Terrain"))
		{ mainTexture = Resources.Load<Texture2D>("Remaster/Ground/germany") };
		// Samples every 8 m from -60 to past the finish. With a 2000 m finish that is 270 samples,
		// the last at 2092 m.
		int count = Mathf.CeilToInt((RashCourse.FinishDistance + 160f) / 8f);
		Vector3[] path = new Vector3[count];
		Bounds bounds = new Bounds(RoadPoint(18f, 0f), Vector3.zero);
		for (int i = 0; i < count; i++) { path[i] = RoadPoint(-60 + i * 8, 0f); bounds.Encapsulate(path[i]); }
		// Adds 650 m of terrain on each side in XZ. The grid spacing is 6 m.
		bounds.Expand(new Vector3(650f, 0f, 650f));
		int columns = Mathf.CeilToInt(bounds.size.x / 6f) + 1, rows = Mathf.CeilToInt(bounds.size.z / 6f) + 1;
		Vector3[] vertices = new Vector3[rows * columns];
		float[] roadDistances = new float[vertices.Length];
		List<int> triangles = new List<int>();
		for (int row = 0; row < rows; row++)
		for (int column = 0; column < columns; column++) {
			int index = row * columns + column;
			Vector2 point = new Vector2(bounds.min.x + column * 6f, bounds.min.z + row * 6f);
			vertices[index] = new Vector3(point.x, SwitchbackGround(point, path, out roadDistances[index]), point.y);
		}
		for (int row = 0; row < rows - 1; row++)
		for (int column = 0; column < columns - 1; column++) {
			// p is the cell's corner in this row and n is the matching corner one row up. Each
			// kept cell adds two triangles.
			int p = row * columns + column, n = p + columns;
			if (!((roadDistances[p] + roadDistances[p + 1] + roadDistances[n] + roadDistances[n + 1]) * .25f
				< 15f))
			{
				triangles.AddRange(new[] { p, n, p + 1, p + 1, n, n + 1 });
			}
		}
		Mesh mesh = new Mesh { name = "Continuous switchback hillside", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
		mesh.vertices = vertices;
		mesh.SetTriangles(triangles, 0);
		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
		courseMeshes.Add(mesh);
		GameObject hill = new GameObject("Snow and rock hillside", typeof(MeshFilter), typeof(MeshRenderer));
		hill.transform.SetParent(root.transform, false);
		hill.GetComponent<MeshFilter>().sharedMesh = mesh;
		hill.GetComponent<MeshRenderer>().sharedMaterial = terrainMaterial;
	}

	private void DrawTourBoard(float width, float height) {
		if (tourBoard == null) tourBoard = new Kickstand.Menus.TourMenu();
		RashInputPrompts p = controls.Prompts;
		bool wasEnabled = GUI.enabled;
		try {
			// Menu input is disabled under the exit prompt or pause, and the finally restores it
			// even if drawing throws.
			GUI.enabled = wasEnabled && !exitPrompt.Visible && !pauseControls;
			tourBoard.Draw(new Rect(0, 0, width, height), this, (Kickstand.Menus.TourAction)menuIndex,
				action => ModernMainChoice((int)action), SelectTourPin, TourPinAvailable,
				p.Move + "    Navigate          " + p.Select + "    Select          " + p.Back + "    Back",
				campaign.WorldTourComplete);
		}
		finally {
			GUI.enabled = wasEnabled;
		}
	}

	/// <summary>
	/// The country key "uk" uses the pin id isle-of-man. TourSlot maps pins back and returns -1
	/// when nothing matches.
	/// </summary>
	private static string TourPinId(int slot) { string key = RashCountryCatalog.Get(slot).key; return key == "uk" ? "isle-of-man" : key; }
	private int TourSlot(string pin) {
		for (int i = 0; i < tracks.Length; i++) if (TourPinId(i) == pin) return i;
		return -1;
	}
	private bool TourPinAvailable(string pin) { return RashCampaignProgress.Available(TourSlot(pin), level); }
	private void SelectTourPin(string pin) {
		int slot = TourSlot(pin);
		// Reselecting the current track or a locked track does nothing, so the player is saved
		// only on a real change.
		if (slot == trackIndex || !RashCampaignProgress.Available(slot, level)) return;
		trackIndex = slot; PersistPlayer();
	}

	string Kickstand.Menus.ITourMenuState.TrackNameForPin(string pin) { int slot = TourSlot(pin); return slot < 0 ? null : RashCountryCatalog.Get(slot).name; }
	string Kickstand.Menus.ITourMenuState.SelectedPinId { get { return TourPinId(trackIndex); } }
	string Kickstand.Menus.ITourMenuState.PlayerName { get { return playerProfile.name; } }
	int Kickstand.Menus.ITourMenuState.Level { get { return level; } }
	string Kickstand.Menus.ITourMenuState.FormattedCash { get { return "$" + garage.Cash.ToString("N0"); } }
	string Kickstand.Menus.ITourMenuState.BikeBrand { get { return garage.Bike.name.Split(' ')[0].ToUpperInvariant(); } }
	/// <summary>
	/// With no space in the name, IndexOf gives -1 and the model is the whole name.
	/// </summary>
	string Kickstand.Menus.ITourMenuState.BikeModel { get { return garage.Bike.name.Substring(garage.Bike.name.IndexOf(' ') + 1).ToUpperInvariant(); } }
	Texture Kickstand.Menus.ITourMenuState.BikePhoto {
		// A photo is offered only once the preview holds the owned bike.
		get { return showroomReady && showroomIndex == garage.OwnedBike ? (Texture)showroomImage : null; }
	}
	private Kickstand.Menus.TourSkin MenuSkin { get { return (tourBoard ?? (tourBoard = new Kickstand.Menus.TourMenu())).Skin; } }
	private void TourText(float x, float y, float width, float height, string text, int size = 32, bool title = false) {
		MenuSkin.Label(new Rect(x, y, width, height), text, title ? MenuSkin.Display : MenuSkin.Medium, size,
			title ? Color.white : TourMuted, true);
	}
	private void TourFill(float x, float y, float width, float height, Color color) {
		Kickstand.Menus.TourSkin.Fill(MenuSkin.At(new Rect(x, y, width, height)), color);
	}
	private bool TourButton(float x, float y, float width, float height, string text, bool selected = false, bool setting = false) {
		return MenuSkin.ActionButton(new Rect(x, y, width, height), text, selected, setting);
	}
	private void TourFooter(Action back, string message = null) {
		TourFill(54f, 967f, 1812f, 2f, TourPanel);
		RashInputPrompts p = controls.Prompts;
		TourText(60f, 980f, 1320f, 74f, string.IsNullOrEmpty(message) ? p.Move + "    Navigate          " + p.Select + "    Select" : message, 28);
		if (back != null && TourButton(1530f, 982f, 326f, 66f, p.Back + "    BACK", false, true)) back();
	}
	private void TourDialog(string title, string detail, bool yes, Action accept, Action cancel) {
		// Dialog coordinates are in the 1920x1080 layout that MenuSkin.At maps to the screen.
		TourFill(0, 0, 1920, 1080, new Color(0, 0, 0, .78f));
		TourFill(450, 310, 1020, 425, TourPanel);
		TourFill(450, 310, 1020, 5, new Color(.88f, .08f, .14f));
		TourText(514, 354, 890, 92, title, 52, true);
		TourText(514, 457, 890, 92, detail, 33);
		if (TourButton(514, 595, 420, 85, "YES", yes)) accept();
		if (TourButton(975, 595, 420, 85, "NO", !yes)) cancel();
	}
	private bool DrawModernScreens(float w, float h) {
		if (!RashRemaster.Enabled) return false;
		MenuSkin.Fit(new Rect(0f, 0f, w, h));
		bool wasEnabled = GUI.enabled;
		try {
			GUI.enabled = wasEnabled && !pauseControls;
			switch (screen) {
			case GameScreen.Opening: DrawTourOpening(); break;
			case GameScreen.MainMenu: DrawTourBoard(w, h); if (exitPrompt.Visible) TourDialog("EXIT GAME?", "Return to desktop?", exitPrompt.Yes, QuitGame, () => exitPrompt.Input(0, false, true)); break;
			case GameScreen.TrackSelect: DrawTourTrack(); break;
			case GameScreen.BikeShop: DrawTourShop(); break;
			case GameScreen.Options: DrawTourOptions(); break;
			case GameScreen.Results: DrawTourResults(); break;
			}
		}
		finally {
			GUI.enabled = wasEnabled;
		}
		// Pause is drawn after GUI.enabled is restored, so it stays interactive.
		if (pauseControls) DrawModernPause(w, h);
		return true;
	}
}
