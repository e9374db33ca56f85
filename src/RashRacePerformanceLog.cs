using System;
using System.Globalization;
using System.IO;
using System.Text;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;

/// <summary>
/// Writes five-second race performance samples and a per-frame trace to CSV files.
/// </summary>
public sealed class RashRacePerformanceLog : MonoBehaviour
{
   double mainMs, renderMs, gpuMs, waitMs;
   int cpuFrames, gpuFrames;
   readonly FrameTiming[] timings = new FrameTiming[1];
   StreamWriter writer;
   readonly StringBuilder line = new StringBuilder(512);
   readonly RaceFrameTrace trace = new RaceFrameTrace();
   public int PlayerBikeModel = -2;
   string path;
   bool failed;
   int samples, tier;
   double seconds, totalMs, maxMs, age;
   float lastMile;
   int rows;

   public string GeometryDisplay { get { return trace.Display; } }
   public int WorldWidth { get; set; }
   public int WorldHeight { get; set; }

   public RashRaceState Race;
   string activeCourse, activeMap;

   public string CurrentPath { get { return path; } }
   public int RowsWritten { get; private set; }

   public void Step(bool running, bool collecting, float mile, int level, string course, string map)
   {
      // Audit timing runs only while a race is running and frames are being collected.
      RashPerformanceAudit.Enabled = running && collecting;
      if (!running) { Close(); return; }
      // failed is never cleared, so after an IO error no further files are opened.
      if (failed) return;
      // A new file starts when the tier, course or map changes, or when the mile drops by more
      // than 0.2. Close writes the pending partial row first.
      if (writer != null && (level != tier || mile < lastMile - .2f || course != activeCourse || map != activeMap)) Close();
      if (writer == null)
      {
         try
         {
            string folder = Path.Combine(Application.persistentDataPath, "RacePerformance");
            Directory.CreateDirectory(folder);
            activeCourse = course;
            activeMap = map;
            // Millisecond precision keeps files from restarts within the same second distinct.
            path = Path.Combine(folder, course + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".csv");
            writer = new StreamWriter(path, false, new UTF8Encoding(false), 16384);
            RashPerformanceAudit.Clear();
            // Column order must match the Add calls in Sample. The audit header sits where Drain's
            // columns are appended.
            writer.WriteLine("utc,real_seconds,mile,race_tier,frames,mean_ms,max_ms,fps,total_allocated_mb,mono_used_mb,scenery_definitions,resident_scenery_models,nearby_scenery,cached_model_types,vsync,target_fps,editor,screen_width,screen_height,world_width,world_height,cpu_main_ms,render_thread_ms,gpu_ms,present_wait_ms,map_id,ai_level,lead_gap_m,nearby_rivals,fallen_rivals,mean_ai_mph,mean_ai_target_mph" + RashPerformanceAudit.Header + ",physics_simulate_ms,player_bike_model,player_remount_suit,player_attack_suit");
            // age is not reset per row, so real_seconds counts from the start of the file.
            tier = level; seconds = maxMs = totalMs = age = 0; RowsWritten = rows = samples = 0;
            writer.Flush();
            trace.Start(path);
            Debug.Log("KICKSTAND race performance log: " + path);
         }
         catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
         { failed = true; Debug.LogWarning("Race performance logging unavailable: " + e.Message); Close(); return; }
      }
      lastMile = mile;
      // Frames that are not collected are not counted. The break keeps the next trace row from
      // spanning the gap.
      if (!collecting) { trace.BreakContinuity(); return; }
      if (FrameTimingManager.IsFeatureEnabled())
      {
         FrameTimingManager.CaptureFrameTimings();
         if (FrameTimingManager.GetLatestTimings(1, timings) > 0)
         {
            FrameTiming ft = timings[0];
            // A zero timing means no data. CPU and GPU keep separate counts because either can be
            // missing on its own.
            if (ft.cpuMainThreadFrameTime > 0)
            {
               mainMs += ft.cpuMainThreadFrameTime; renderMs += ft.cpuRenderThreadFrameTime; waitMs += ft.cpuMainThreadPresentWaitTime;
               cpuFrames++;
            }
            if (ft.gpuFrameTime > 0) { gpuMs += ft.gpuFrameTime; gpuFrames++; }
         }
      }
      double dt = Time.unscaledDeltaTime;
      if (dt <= 0) return;
      seconds += dt; age += dt; totalMs += dt * 1000; maxMs = Math.Max(maxMs, dt * 1000); samples++;
      trace.Capture(age, dt * 1000, mile);
      // One row covers about five seconds of unscaled time, e.g. roughly 300 frames at 60 fps.
      if (seconds >= 5) { Sample(); trace.Flush(); }
      // The snapshot is taken after Capture, so the next Capture measures exactly one frame.
      trace.RememberAudit();
   }

   void Sample()
   {
      // An empty interval writes nothing, which avoids dividing by zero in mean.
      if (writer == null || samples == 0) return;
      try
      {
         double mean = totalMs / samples;
         line.Clear();
         line.Append(DateTime.UtcNow.ToString("o"));
         // fps comes from the mean, e.g. a mean of 16.667 ms gives 60.
         Add(age); Add(lastMile); Add(tier); Add(samples); Add(mean); Add(maxMs); Add(1000 / mean);
         Add(Profiler.GetTotalAllocatedMemoryLong() / 1048576.0);
         Add(Profiler.GetMonoUsedSizeLong() / 1048576.0);
         Add(RashBrazilScenery3D.InstanceCount);
         Add(RashBrazilScenery3D.ResidentModelCount);
         Add(RashBrazilScenery3D.NearbyCount);
         Add(RashBrazilScenery3D.CachedModelCount);
         Add(QualitySettings.vSyncCount);
         Add(Application.targetFrameRate);
         Add(Application.isEditor ? 1 : 0);
         Add(Screen.width); Add(Screen.height);
         Add(WorldWidth); Add(WorldHeight);
         // -1 marks an interval with no frame-timing data.
         Add(cpuFrames > 0 ? mainMs / cpuFrames : -1);
         Add(cpuFrames > 0 ? renderMs / cpuFrames : -1);
         Add(gpuFrames > 0 ? gpuMs / gpuFrames : -1);
         Add(cpuFrames > 0 ? waitMs / cpuFrames : -1);
         line.Append(',');
         line.Append(activeMap);
         Add(Race != null ? Race.StageLevel : 0);
         // With no rivals the sentinel survives and 0 is written. Otherwise this is the furthest
         // rival ahead of the player, negative when the player leads.
         float lead = -100000;
         float speed = 0;
         float target = 0;
         int nearby = 0;
         int down = 0;
         int active = 0;
         if (Race != null)
         {
            foreach (RashRaceState.Rival r in Race.Rivals)
            {
               lead = Mathf.Max(lead, r.Distance - Race.PlayerDistance);
               if (Mathf.Abs(r.Distance - Race.PlayerDistance) < 100) ++nearby;
               if (r.Down > 0) ++down;
               // Finished rivals are left out of both speed means.
               if (!r.Finished) { speed += r.Speed; target += r.PaceTarget; ++active; }
            }
         }
         Add(lead > -99999 ? lead : 0);
         Add(nearby);
         Add(down);
         Add(active > 0 ? speed / active * 2.1f : 0);
         Add(active > 0 ? target / active * 2.1f : 0);
         line.Append(RashPerformanceAudit.Drain(samples));
         Add(trace.TakePhysicsMean());
         // Models 0 to 14 use the catalog name and -1 is "Legacy". Any other value, including the
         // default -2, is "Unavailable".
         string bike = PlayerBikeModel >= 0 && PlayerBikeModel < 15 ? RashBikeCatalog.Get(PlayerBikeModel).name : PlayerBikeModel == -1 ? "Legacy" : "Unavailable";
         // The name is quoted and embedded quotes are doubled, as CSV requires.
         line.Append(',').Append('"').Append(bike.Replace("\"", "\"\"")).Append('"');
         Add(RashGraphicsSettings.PlayerRemountSuit ? 1 : 0);
         Add(RashGraphicsSettings.PlayerAttackSuit ? 1 : 0);
         writer.WriteLine(line.ToString());
         ++RowsWritten;
         // Flushing every sixth row bounds the loss to about 30 seconds.
         if (++rows % 6 == 0) writer.Flush();
      }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
      {
         failed = true;
         Debug.LogWarning("Race performance log stopped: " + e.Message);
         try { writer.Dispose(); } catch (IOException) { }
         writer = null;
      }
      finally
      {
         // Counters reset even after a failed write, so each row covers only its own interval.
         seconds = totalMs = maxMs = mainMs = renderMs = gpuMs = waitMs = 0; cpuFrames = gpuFrames = samples = 0;
      }
   }

   void Add(double value)
   {
      line.Append(',');
      // Invariant culture keeps '.' as the decimal separator so commas only split columns. Up to
      // three decimals are kept, with trailing zeros dropped.
      line.Append(value.ToString("0.###", CultureInfo.InvariantCulture));
   }

   public void Close()
   {
      trace.Close();
      if (writer == null) return;
      // Sample can null the writer on failure, hence the second check.
      Sample();
      if (writer == null) return;
      try { writer.Dispose(); } catch (IOException e) { Debug.LogWarning("Race performance log close: " + e.Message); }
      writer = null;
   }

   void OnDisable() { Close(); }
   void OnApplicationQuit() { Close(); }
}

internal sealed class RaceFrameTrace
{
   /// <summary>
   /// The 30 fps frame budget, about 33.333 ms.
   /// </summary>
   const double SlowMs = 1000.0 / 30;
   static readonly RashPerformanceAudit.Area[] areas =
   {
      RashPerformanceAudit.Area.RiderPose, RashPerformanceAudit.Area.PackRiders,
      RashPerformanceAudit.Area.DriveChain, RashPerformanceAudit.Area.RagdollSetup, RashPerformanceAudit.Area.CrashUpdate,
      RashPerformanceAudit.Area.RecoveryOnFoot, RashPerformanceAudit.Area.RecoveryJog, RashPerformanceAudit.Area.Remount,
      RashPerformanceAudit.Area.Gameplay, RashPerformanceAudit.Area.HdPrepare, RashPerformanceAudit.Area.Scenery,
      RashPerformanceAudit.Area.HdClearance
   };
   /// <summary>
   /// The recovery areas must stay contiguous from RagdollSetup to Remount. Capture scans this
   /// range, and the physics column goes after Remount to match the header.
   /// </summary>
   static readonly int firstRecoveryArea = System.Array.IndexOf(areas, RashPerformanceAudit.Area.RagdollSetup);
   static readonly int lastRecoveryArea = System.Array.IndexOf(areas, RashPerformanceAudit.Area.Remount);
   readonly long[] previous = new long[areas.Length];
   readonly StringBuilder auditRow = new StringBuilder(180);
   StreamWriter output;
   ProfilerRecorder triangles, vertices, draws, gcBytes, physics;
   int previousTick = -1, previousCollections;
   long lastTriangles = -1, lastVertices = -1;
   double physicsSum;
   int physicsFrames;
   int nextBaselineSecond;

   /// <summary>
   /// Returns -1 when no physics frames were recorded, then starts a new interval.
   /// </summary>
   public double TakePhysicsMean()
   {
      double value = physicsFrames > 0 ? physicsSum / physicsFrames : -1;
      physicsSum = 0;
      physicsFrames = 0;
      return value;
   }

   public string Display
   {
      get
      {
         return lastTriangles >= 0 && lastVertices >= 0
                   ? string.Format("Rendered {0:N0} tris / {1:N0} verts", lastTriangles, lastVertices)
                   : "Render counters unavailable";
      }
   }

   public void Start(string summaryPath)
   {
      // Closing first releases any earlier file and recorders before reopening.
      Close();
      try
      {
         // The frame trace has the same file name as its summary, in a Frames subfolder.
         string folder = Path.Combine(Path.GetDirectoryName(summaryPath), "Frames");
         Directory.CreateDirectory(folder);
         output = new StreamWriter(Path.Combine(folder, Path.GetFileName(summaryPath)), false,
                                     new UTF8Encoding(false), 16384);
         output.WriteLine("completed_frame,race_seconds,mile,frame_ms,triangles,vertices,draw_calls,gc_allocated_bytes" +
                            ",rider_pose_ms,pack_update_ms,drive_chain_ms,ragdoll_setup_ms,crash_update_ms" +
                            ",recovery_on_foot_ms,recovery_jog_ms,remount_ms,physics_simulate_ms,gameplay_update_ms,hd_prepare_ms,scenery_prepare_ms,hd_clearance_ms,gc_collections");
         triangles = Counter(ProfilerCategory.Render, "Triangles Count");
         vertices = Counter(ProfilerCategory.Render, "Vertices Count");
         draws = Counter(ProfilerCategory.Render, "Draw Calls Count");
         gcBytes = Counter(ProfilerCategory.Memory, "GC Allocated In Frame");
         physics = Counter(ProfilerCategory.Physics, "Physics.Simulate");
         physicsSum = 0;
         physicsFrames = 0;
         nextBaselineSecond = 0;
      }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
      { StopAfterError(e); }
   }

   static ProfilerRecorder Counter(ProfilerCategory category, string name)
   {
      // Capacity 1 is enough because only the last value is read. A counter that cannot start
      // yields an invalid recorder, and Last turns that into -1.
      try { return ProfilerRecorder.StartNew(category, name, 1, ProfilerRecorderOptions.Default); }
      catch (ArgumentException) { return default(ProfilerRecorder); }
      catch (InvalidOperationException) { return default(ProfilerRecorder); }
   }

   static long Last(ProfilerRecorder recorder)
   {
      return recorder.Valid && recorder.Count > 0 ? recorder.LastValue : -1;
   }

   static long Ticks(RashPerformanceAudit.Area area)
   {
      return RashPerformanceAudit.Ticks(area);
   }

   static double Since(RashPerformanceAudit.Area area, long previous)
   {
      return RashPerformanceAudit.Milliseconds(Ticks(area) - previous);
   }

   public void Capture(double age, double frameMs, float mile)
   {
      // Rows are written only when the last snapshot was from the immediately preceding frame. The
      // first frame after Start or a break is therefore skipped.
      if (output == null || previousTick != Time.frameCount - 1 || previousTick < 0)
         return;
      lastTriangles = Last(triangles);
      lastVertices = Last(vertices);
      long physicsTicks = Last(physics);
      // Divides by a million, e.g. 2,500,000 becomes 2.5 ms.
      double physicsMs = physicsTicks < 0 ? -1 : physicsTicks / 1000000.0;
      // Physics is summed for every captured frame, not only the frames written.
      if (physicsMs >= 0) { physicsSum += physicsMs; physicsFrames++; }
      bool baselineDue = age >= nextBaselineSecond;
      // Frames faster than 60 fps are dropped. Frames between 60 and 30 fps are kept only if a
      // recovery area ran. Slow frames and the once-per-second baseline are always written.
      if (!baselineDue && frameMs < SlowMs)
      {
         if (frameMs < 1000.0 / 60) return;
         bool recoveryActivity = false;
         for (int i = firstRecoveryArea; i <= lastRecoveryArea; i++)
            if (Ticks(areas[i]) != previous[i]) { recoveryActivity = true; break; }
         if (!recoveryActivity) return;
      }
      // The next baseline is due at the next whole second, e.g. age 4.7 gives 5.
      if (baselineDue) nextBaselineSecond = (int)age + 1;
      try
      {
         auditRow.Clear();
         for (int i = 0; i < areas.Length; i++)
         {
            auditRow.Append(',');
            double areaMs = Since(areas[i], previous[i]);
            auditRow.Append(areaMs.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
            if (i == lastRecoveryArea)
               auditRow.Append(',').Append(physicsMs.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
         }
         output.WriteLine(FormattableString.Invariant($"{previousTick},{age:F3},{mile:F4},{frameMs:F3},{lastTriangles},{lastVertices},{Last(draws)},{Last(gcBytes)}{auditRow},{GC.CollectionCount(0) - previousCollections}"));
      }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
      { StopAfterError(e); }
   }

   public void RememberAudit()
   {
      if (output == null) return;
      previousTick = Time.frameCount;
      previousCollections = GC.CollectionCount(0);
      for (int i = 0; i < areas.Length; i++) previous[i] = Ticks(areas[i]);
   }

   public void BreakContinuity()
   {
      previousTick = -1;
   }

   public void Flush()
   {
      try { output?.Flush(); }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { StopAfterError(e); }
   }

   void StopAfterError(Exception e)
   {
      Debug.LogWarning("Frame trace unavailable: " + e.Message);
      Close();
   }

   public void Close()
   {
      // Only valid recorders are disposed. Defaults from a failed Counter call are skipped.
      if (triangles.Valid) triangles.Dispose();
      if (vertices.Valid) vertices.Dispose();
      if (draws.Valid) draws.Dispose();
      if (gcBytes.Valid) gcBytes.Dispose();
      if (physics.Valid) physics.Dispose();
      try { output?.Dispose(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
      output = null;
      // The reset makes Display report unavailable and keeps Capture idle until RememberAudit runs
      // again.
      previousTick = -1;
      lastTriangles = lastVertices = -1;
   }
}
