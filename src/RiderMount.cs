using System.Collections.Generic;
using UnityEngine;

// Geometric attachment of an already-authored human body to a bike. The saddle,
// legs, torso and arms are independent transforms solved against the bike.
internal sealed class RiderMount {
  const int Left = 0, Right = 1;
  const float StepSide = 0.31f;
  const float ShoulderCentreWidth = 0.332f;
  const float ShoulderHeight = 1.034f;
  const float GripLift = 0.065f;
  readonly RiderRagdoll.Bone[] bones;
  readonly RiderAssets.Geometry body;
  readonly RiderAssets.Manifest fit;
  readonly int[,] marks;
  readonly Quaternion[] restFrames;
  readonly Matrix4x4[] motion;
  readonly Matrix4x4[] correction, seated, shading;
  readonly Vector3 seatDelta;
  int weaponHand;
  Quaternion barRotation = Quaternion.identity, steeringTwist = Quaternion.identity;
  Vector3 barOffset;
  float stand, stride;
  float lockWeight;
  readonly float longReach;
  // Blends the torso under a released belt arm from the seated lean toward upright.
  internal float BeltClearanceBlend;
  // Posture weights supplied by the riding simulation.
  internal float Victory, CornerWeight, LoadPitch, WheelieWeight, ForwardTuck;
  readonly float lean;
  readonly Vector3[] leftSole, rightSole;
  internal readonly Vector3[] RestVertices;

  internal void SetParking(Quaternion rotation, Vector3 offset, float weight, float phase) {
    if (rotation != barRotation) {
      // Lock weight is full at 24 degrees of bar rotation, so 12 degrees gives 0.5. It is
      // recomputed only when the rotation changes.
      lockWeight = Mathf.Min(1f, Quaternion.Angle(Quaternion.identity, rotation) / 24f);
      // The torso follows most of the bar motion; the arm solve finishes the grip.
      steeringTwist = Quaternion.Slerp(Quaternion.identity, rotation, 0.76f);
    }
    barRotation = rotation;
    barOffset = offset;
    stand = weight;
    stride = phase;
  }
  static Vector3 Mirror(Vector3 p, bool flip) => new(flip ? -p.x : p.x, p.y, p.z);
  static Matrix4x4 Map(Vector3 from, Vector3 to, Quaternion q) =>
      Matrix4x4.TRS(to - q * from, q, Vector3.one);
  static Quaternion Frame(Vector3 a, Vector3 b, Vector3 c) =>
      Quaternion.LookRotation((b - a).normalized, Vector3.Cross(b - a, c - a).normalized);

  internal RiderMount(RiderRagdoll.Rig rig, RiderAssets.Geometry body,
                      RiderAssets.Manifest fit) {
    bones = rig.bones; this.body = body; this.fit = fit;
    int count = bones.Length;
    shading = new Matrix4x4[count];
    marks = new int[count, 3];
    restFrames = new Quaternion[count];
    correction = new Matrix4x4[count];
    motion = new Matrix4x4[count];
    // Build a deterministic orthonormal frame from three well-separated
    // vertices directly bound to each bone. Motion then follows those vertices
    // exactly instead of cascading an invented joint transform through the body.
    for (int b = 0; b < count; b++) {
      Vector3 center = (bones[b].head + bones[b].tail) * 0.5f;
      int first = -1, second = -1, third = -1;
      float best = float.MaxValue;
      for (int v = 0; v < body.Rest.Length; v++)
        if (body.Weights[v].boneIndex0 == b && body.Weights[v].weight0 >= 0.7f) {
          float d = (body.Rest[v] - center).sqrMagnitude;
          if (d < best) { best = d; first = v; }
        }
      if (first < 0) throw new System.InvalidOperationException(
        bones[b].name + " has no rigid vertices");
      float second_distance = 0f;
      for (int v = 0; v < body.Rest.Length; v++)
        if (body.Weights[v].boneIndex0 == b && body.Weights[v].weight0 >= 0.7f) {
          float d = (body.Rest[v] - body.Rest[first]).sqrMagnitude;
          if (d > second_distance) { second_distance = d; second = v; }
        }
      float area = 0f;
      for (int v = 0; v < body.Rest.Length; v++)
        if (body.Weights[v].boneIndex0 == b && body.Weights[v].weight0 >= 0.7f) {
          float a = Vector3.Cross(body.Rest[second] - body.Rest[first],
                          body.Rest[v] - body.Rest[first]).sqrMagnitude;
          if (a > area) { area = a; third = v; }
        }
      marks[b, 0] = first; marks[b, 1] = second; marks[b, 2] = third;
      // These three indices are fixed here; SolvePose rebuilds each frame from the same vertices.
      restFrames[b] = Frame(body.Rest[first], body.Rest[second], body.Rest[third]);
    }
    leftSole = SoleOffsets(8, body); rightSole = SoleOffsets(14, body);
    // Without a manifest the constructor stops here. seatDelta, lean and longReach stay zero, and
    // RestVertices and seated stay null.
    if (fit == null) return;
    // 0 when the grip sample is 0.80 ahead of the seat sample, 1 at 1.00; 0.90 gives 0.5.
    longReach = Mathf.InverseLerp(0.80f, 1.00f,
                                  fit.gripSample.z - fit.seatSample.z);
    float hip = bones[0].head.z;
    var tris = body.Mesh.triangles;
    float restSurface = SeatHeight(body.Rest, tris, hip);
    seatDelta = new Vector3(0f, fit.seatSample.y - restSurface, fit.seatSample.z - hip);
    // Lean the seated hip forward, one degree at a time, until both shoulders
    // can reach their grips.
    lean = 0f;
    // If no step reaches, lean ends at 42 degrees. Reaching here means within 94% of the two arm
    // segments.
    for (int step = 0; step <= 42; step++) {
      lean = step;
      Matrix4x4 posed = Map(bones[0].head, bones[0].head + seatDelta,
                            Quaternion.Euler(lean, 0f, 0f));
      bool reaches = true;
      for (int side = 0; side < 2; side++) {
        int chain = side == 0 ? 3 : 9;
        reaches &= Vector3.Distance(posed.MultiplyPoint3x4(bones[chain].head),
          Wrist(side, false, out _)) < (Length(chain) + Length(chain + 1)) * 0.94f;
      }
      if (reaches) break;
    }
    RestVertices = (Vector3[])body.Rest.Clone();
    // Iterate the rendered seatbone correction against the saddle mesh until the seat plane is exact.
    for (int step = 0; step < 5; step++) {
      System.Array.Copy(body.Rest, RestVertices, body.Rest.Length);
      Apply(RestVertices, null, false, 0f);
      float error = SeatHeight(RestVertices, tris, fit.seatSample.z) - fit.seatSample.y;
      if (Mathf.Abs(error) < 0.0005f || step == 4) break;
      seatDelta += Vector3.down * error;
    }
    // The last neutral pass is kept as the seated pose for FitTrousersToSaddle and RestPoint.
    seated = (Matrix4x4[])correction.Clone();
  }

  /// <summary>
  /// Both mirrored samples must hit, or the sum stays infinite and this throws.
  /// </summary>
  float SeatHeight(Vector3[] vertices, int[] tris, float z) {
    float height = (Surface(vertices, tris, fit.seatSample.x, z) +
                    Surface(vertices, tris, -fit.seatSample.x, z)) * 0.5f;
    if (float.IsInfinity(height)) throw new System.InvalidOperationException(
      "Saddle sample misses rider");
    return height;
  }
  /// <summary>
  /// Casts a vertical line at (x, z) against every triangle projected onto XZ; det is that
  /// projection's signed area, so vertical triangles are skipped. It returns an infinity when
  /// nothing is hit.
  /// </summary>
  float Surface(Vector3[] vertices, int[] tris, float x, float z, bool top = false) {
    float best = top ? float.NegativeInfinity : float.PositiveInfinity;
    for (int t = 0; t < tris.Length; t += 3) {
      Vector3 a = vertices[tris[t]];
      Vector3 ab = vertices[tris[t + 1]] - a, ac = vertices[tris[t + 2]] - a;
      float det = ab.x * ac.z - ab.z * ac.x;
      if (Mathf.Abs(det) < 1e-9f) continue;
      float u = ((x - a.x) * ac.z - (z - a.z) * ac.x) / det;
      float v = (ab.x * (z - a.z) - ab.z * (x - a.x)) / det;
      if (u < 0f || v < 0f || u + v > 1f) continue;
      float height = a.y + u * ab.y + v * ac.y;
      if (top) best = Mathf.Max(best, height);
      else if (height > bones[0].head.y - 0.28f) best = Mathf.Min(best, height);
    }
    return best;
  }

  // Let the original avatar sit inside its saddle. The model is animated, so deform a mesh
  // copy and preserve the original; its skin cannot later carry a mutated static vertex.
  internal RiderAssets.Geometry FitTrousersToSaddle(RiderAssets.Geometry saddle) {
    Vector3 sample = fit.seatSample;
    // Measure the gap between the seated trousers and the saddle top behind the
    // seat sample, then push the trousers down onto the saddle by that amount.
    var trousers = body.Mesh.GetTriangles(1);
    var sadTris = saddle.Mesh.triangles;
    float[] amount = new float[5];
    // amount[0] stays zero at the seat sample. Steps 1 to 4 sample 2.5, 5, 7.5 and 10cm behind it,
    // each with 2mm added and clamped to 0 to 7.5cm. A step where both sides miss repeats the
    // previous value.
    for (int step = 1; step < amount.Length; step++) {
      float z = sample.z - step * 0.025f;
      float gap = 0f;
      int valid = 0;
      for (int side = -1; side <= 1; side += 2) {
        float x = side * sample.x;
        float under = Surface(RestVertices, trousers, x, z) -
                      Surface(saddle.Rest, sadTris, x, z, true);
        if (float.IsInfinity(under)) continue;
        gap += under;
        valid++;
      }
      amount[step] = valid > 0 ? Mathf.Clamp(gap / valid + 0.002f, 0f, 0.075f)
                               : amount[step - 1];
    }
    Vector3[] seatedVertices = (Vector3[])body.Rest.Clone();
    bool[] moved = new bool[seatedVertices.Length];
    foreach (int i in trousers) {
      // Trouser indices repeat across triangles; each vertex is pushed only once.
      if (moved[i]) continue;
      moved[i] = true;
      Vector3 p = RestVertices[i];
      float behind = sample.z - p.z;
      if (behind <= 0f || behind > 0.23f || p.y > sample.y + 0.23f ||
          Mathf.Abs(p.x) > 0.21f) continue;
      // Behind 6cm gives position 2.4, so 40% of the way from amount[2] to amount[3]. From 10cm
      // back amount[4] is used.
      float position = Mathf.Min(behind / 0.025f, amount.Length - 1);
      int low = (int)position;
      float support = Mathf.Lerp(amount[low], amount[Mathf.Min(low + 1, amount.Length - 1)],
                                 position - low);
      // The push fades out from 12 to 23cm behind the sample, from 12 to 21cm sideways and from
      // 10.5 to 23cm above the seat.
      support *= Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(0.12f, 0.23f, behind));
      support *= Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(0.12f, 0.21f, Mathf.Abs(p.x)));
      support *= Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(0.105f, 0.23f, p.y - sample.y));
      if (support <= 0f) continue;
      var weight = body.Weights[i];
      var a = seated[weight.boneIndex0]; var b = seated[weight.boneIndex1];
      var c0 = seated[weight.boneIndex2]; var d = seated[weight.boneIndex3];
      var skin = Matrix4x4.identity;
      for (int r = 0; r < 3; r++) for (int column = 0; column < 3; column++)
        skin[r, column] = a[r, column] * weight.weight0 + b[r, column] * weight.weight1 +
                          c0[r, column] * weight.weight2 + d[r, column] * weight.weight3;
      // Only the 3x3 part of the seated skin is blended and inverted, turning a world-space drop
      // of support metres into a rest-space offset that skins back to that same drop.
      seatedVertices[i] += skin.inverse.MultiplyVector(Vector3.down * support);
    }
    var mesh = Object.Instantiate(body.Mesh);
    mesh.name = body.Mesh.name + " seated on " + saddle.Info.name;
    mesh.vertices = seatedVertices;
    mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
    return new RiderAssets.Geometry { Info = body.Info, Mesh = mesh,
      Rest = seatedVertices, Weights = body.Weights, BikeModel = body.BikeModel };
  }
  // Rest segment lengths, so the solved arms and legs keep their bind lengths.
  float Length(int b) => Vector3.Distance(bones[b].head, bones[b].tail);
  Vector3 Head(int b) => motion[b].MultiplyPoint3x4(bones[b].head);
  // Bike-relative wrist targets. With a fitted bike both wrists derive from one
  // common seated shoulder and the fitted grip axes; the bar rotation and
  // offset are applied last.
  Vector3 Wrist(int side, bool mirror, out Quaternion turn) {
    // Negating y and z reflects the rotation across the YZ plane, matching Mirror on points.
    var rotation = mirror ? new Quaternion(barRotation.x, -barRotation.y, -barRotation.z,
                                            barRotation.w) : barRotation;
    var offset = Mirror(barOffset, mirror);
    if (fit == null) { turn = rotation; return rotation * bones[side == 0 ? 5 : 11].head + offset; }
    int sign = side * 2 - 1;
    // A mirrored rider takes the opposite side's grip and reflects it.
    int sample = mirror ? 1 - side : side;
    var shoulder = new Vector3(sign * ShoulderCentreWidth, ShoulderHeight,
                               0.266f) * 1.0229148f;
    turn = Quaternion.FromToRotation(new Vector3(sign, -0.30f, -0.55f),
                                     Mirror(fit.gripAxes[sample], mirror));
    var target = Mirror(fit.grips[sample], mirror) +
        turn * (bones[side == 0 ? 5 : 11].head - shoulder);
    turn = rotation * turn;
    return rotation * target + offset;
  }

  internal void Apply(Vector3[] points, RiderAssets.Clip clip, bool mirror, float recoil,
                      float footDown = 0f, Plane road = default, float cornerKnee = 0f) {
    SolvePose(points, clip, mirror, recoil, footDown, road, cornerKnee);
    // Skinning in place works because each vertex reads and writes only its own index.
    SkinVertices(points, points);
  }

  internal void SolvePose(Vector3[] points, RiderAssets.Clip clip, bool mirror,
                          float recoil, float footDown, Plane road,
                          float cornerKnee) {
    // Each bone's animated motion is recovered from its three marked vertices in points, so points
    // must share body.Rest's vertex order and must not yet carry correction.
    for (int b = 0; b < bones.Length; b++) {
      int i = marks[b, 0];
      var restFrame = Frame(points[i], points[marks[b, 1]], points[marks[b, 2]]) *
                      Quaternion.Inverse(restFrames[b]);
      motion[b] = Map(body.Rest[i], points[i], restFrame);
    }
    Vector3 hip = Head(0);
    int side = mirror ? Right : Left;
    int foot = side == Left ? 6 : 12;
    float roadSide = mirror ? 1f : -1f;
    var idle = Quaternion.Euler(9f, 0f, 0f);
    var feetOffset = Vector3.zero;
    var footTilt = Quaternion.identity;
    Vector3 stepLeft = default, stepRight = default;
    // The default Plane has a zero normal, so stepping needs a real road. normal.y > 0.1 also
    // keeps the divisions by normal.y below finite.
    float held = road.normal.y > 0.1f ? stand : 0f;
    Vector3 mounted = bones[0].head + seatDelta;
    mounted.z += Mathf.Max(held, lockWeight) * Mathf.Lerp(0.025f, 0.14f, longReach);
    if (held > 0f) {
      Vector3 normal = Mirror(road.normal, mirror);
      Vector3 StepTarget(int limbSide) {
        // The right boot runs half a cycle behind the left. Over the first half z goes linearly
        // from 0 to 1; over the second it eases back while the boot lifts up to 4.5cm.
        float phase = Mathf.Repeat(stride + (limbSide == Right ^ mirror ? 0.5f:0f), 1f);
        float swing = Mathf.Clamp01((phase - 0.5f) * 2f);
        float z = phase < 0.5f ? 2f * phase : 1f - Mathf.SmoothStep(0f,1f,swing);
        float sideReach = fit == null ? StepSide : Mathf.Max(StepSide,
                                    Mathf.Abs(fit.pegs[limbSide].x) + 0.055f);
        var floor = new Vector3((limbSide*2-1)*sideReach, 0,
                    mounted.z + Mathf.Lerp(-0.16f, 0.14f, z));
        float sole = float.PositiveInfinity;
        foreach (var e in limbSide == Left ? leftSole : rightSole)
          sole = Mathf.Min(sole, Vector3.Dot(normal, e));
        floor.y = -(Vector3.Dot(normal, floor) + road.distance + sole) / normal.y +
                  0.045f * Mathf.Sin(swing * Mathf.PI);
        return floor;
      }
      stepLeft = StepTarget(Left); stepRight = StepTarget(Right);
      // The hip rises by at most 5.5cm, and less (or drops) when a leg cannot reach its stepped
      // boot at 99% length.
      float needed = 0.055f;
      // Let the pelvis touch one stepped boot exactly. The other leg is then
      // solved from that pelvis, so both isolated foot targets are reached.
      for (int limbSide = 0; limbSide < 2; limbSide++) {
        int leg = limbSide == Left ? 6 : 12;
        Vector3 boot = mounted + Head(leg) - hip -
                       (limbSide == Left ? stepLeft : stepRight);
        float reach = (Length(leg) + Length(leg + 1)) * 0.99f;
        needed = Mathf.Min(needed, Mathf.Sqrt(Mathf.Max(0,
                           reach*reach - boot.x*boot.x - boot.z*boot.z)) - boot.y);
      }
      mounted.y += needed * held;
      // A stepping rider never also plants a boot.
      footDown *= 1f - held;
    }
    if (footDown > 0f) {
      // Plant one boot on the road beside the bike and shift the hip so that
      // leg can reach it.
      Vector3 normal = Mirror(road.normal, mirror);
      Vector3[] sole = side == Left ? leftSole : rightSole;
      // The planted boot is later pitched by idle, so the road normal is taken into the unpitched
      // boot frame before finding the lowest sole point.
      Vector3 surface = Quaternion.Inverse(idle) * normal;
      float contact = float.PositiveInfinity;
      foreach (var s in sole) contact = Mathf.Min(contact, Vector3.Dot(surface, s));
      float floorSide = fit == null ? 0.37f : Mathf.Max(0.34f, Mathf.Abs(fit.pegs[0].x) + 0.065f);
      feetOffset = new Vector3(roadSide*floorSide, 0f, mounted.z + 0.025f);
      // Requires a road whose normal has a positive y whenever footDown is above zero.
      feetOffset.y = -(Vector3.Dot(normal, feetOffset) + road.distance + contact)
                     / normal.y;
      footTilt = Quaternion.AngleAxis(-roadSide*15f, Vector3.forward);
      var contactMove = new Vector3(roadSide*0.1f, -0.025f, 0);
      Vector3 hipSolve = mounted + contactMove +
                         footTilt * (Head(foot) - hip);
      var horizontal = Vector3.ProjectOnPlane(hipSolve - feetOffset, Vector3.up);
      float reachable = (Length(foot) + Length(foot + 1)) * 0.985f;
      float solvedY = feetOffset.y + Mathf.Sqrt(Mathf.Max(0, reachable*reachable -
           horizontal.sqrMagnitude));
      // Lowers the hip further when the leg at 98.5% length cannot reach the planted boot
      // horizontally.
      contactMove.y -= Mathf.Max(0, hipSolve.y - solvedY);
      mounted += contactMove * footDown;
      footTilt = Quaternion.Slerp(Quaternion.identity, footTilt, footDown);
    }
    // Mirrored banks load the opposite side; load pitch splits into braking
    // and drive weights.
    float corner = CornerWeight * (mirror ? -1 : 1) * (1f - footDown);
    float pitch = LoadPitch * (1f - footDown);
    // Braking is full at pitch 4 and drive at pitch -1.4; pitch 2 gives braking 0.5.
    float braking = Mathf.Clamp01(pitch / 4f), drive = Mathf.Clamp01(-pitch / 1.4f);
    float wheelie = WheelieWeight * (1f - footDown);
    mounted.x += 0.072f * corner;
    // Acceleration/braking move the whole torso over the saddle, while banking
    // loads the inside peg.
    float tuck = ForwardTuck * (1f - wheelie);
    mounted.z += 0.034f*tuck + 0.047f*braking - 0.032f*drive - 0.045f*wheelie;
    mounted.y += 0.018f * Mathf.Abs(corner) - 0.012f * drive;
    var roll = Quaternion.AngleAxis(recoil * (mirror ? 1 : -1) * Mathf.Rad2Deg - 12 * corner, Vector3.forward);
    var shoulderTurn = Quaternion.AngleAxis(recoil * (mirror ? -1 : 1) * Mathf.Rad2Deg * 0.4f + 5 * corner, Vector3.up);
    var twist = mirror ? new Quaternion(steeringTwist.x, -steeringTwist.y, -steeringTwist.z,
                                         steeringTwist.w) : steeringTwist;
    bool kick = clip != null && clip.name.StartsWith("kick",
                                                    System.StringComparison.Ordinal);
    // If the seated lean cannot reach the grips, bisect up to 16 more degrees
    // of torso pitch. An animated arm that has left its rest pose is ignored.
    int spine = 1;
    bool Reaches(Matrix4x4 pose) {
      for (int arm = 0; arm < 2; arm++) {
        int upper = arm == 0 ? 3 : 9;
        if (!kick && clip != null &&
            arm == (clip.left ? Left : Right)) {
          Vector3 matched = Head(upper + 2) - bones[upper + 2].head;
          // 6.4e-5 is 8mm squared, the same distance at which Solve starts releasing the hand.
          if (matched.sqrMagnitude > 6.4e-5f) continue;
        }
        float limit = (Length(upper) + Length(upper + 1)) *
                      Mathf.Lerp(0.97f, 0.985f, wheelie) + 0.023f * wheelie;
        Vector3 error = pose.MultiplyPoint3x4(Head(upper)) -
                        Wrist(arm, mirror, out _);
        if (error.sqrMagnitude > limit * limit) return false;
      }
      return true;
    }
    float LeanTowardReach(float authored) {
      float low = authored, high = authored + 16f;
      // Eight halvings of 16 degrees leave 1/16 degree. When nothing reaches, authored + 16 is
      // returned.
      for (int step = 0; step < 8; step++) {
        float mid = (low + high) * 0.5f;
        if (Reaches(Chest(mid))) high = mid; else low = mid;
      }
      return high;
    }
    Matrix4x4 Chest(float angle) => Map(hip, mounted, roll * shoulderTurn * twist *
      Quaternion.AngleAxis(angle - 10f * braking + 12f * drive - 13f * wheelie +
      16 * tuck, Vector3.right));
    float lean = this.lean;
    var chest = Chest(lean);
    if (!Reaches(chest)) {
      lean = LeanTowardReach(this.lean);
      chest = Chest(lean);
    }
    // Victory is applied after the reach search, so a raised rider may no longer reach the grips.
    if (Victory > 0f) {
      lean = Mathf.Lerp(lean, 0f, Victory);
      chest = Chest(lean);
    }
    // The hip takes the seated lean and foot tilt but none of the roll, steering or load pitch
    // given to the chest.
    correction[0] = Map(hip, mounted, footTilt * Quaternion.AngleAxis(lean, Vector3.right));
    correction[spine] = correction[2] = chest;

    // Recoil, cornering and load pitch turn the head part of the way back
    // toward an upright, leaned pose.
    if (Mathf.Abs(recoil) > 0.0005f || Mathf.Abs(corner) > 0.001f || Mathf.Abs(pitch) > 0.01f) {
      Vector3 shoulder = Head(2);
      var intendedHead = Quaternion.AngleAxis(18 * corner, Vector3.forward) *
                         Quaternion.AngleAxis(lean, Vector3.right);
      var blendedHead = Quaternion.Slerp(chest.rotation, intendedHead,
                                         0.32f + 0.13f * Mathf.Abs(corner));
      // Re-rooted at bone 2's posed head so it stays joined to the chest.
      correction[2] = Map(shoulder, chest.MultiplyPoint3x4(shoulder), blendedHead);
    }

    weaponHand = clip != null && clip.left ? 5 : 11;
    for (int limbSide = 0; limbSide < 2; limbSide++) {
      int upper = limbSide == 0 ? 3 : 9, leg = upper + 3;
      Quaternion tangent;
      Vector3 sweepTarget = Wrist(limbSide, mirror, out tangent);
      bool matched = clip != null && limbSide == (clip.left ? Left : Right);
      Matrix4x4? releasedParent = matched && clip.belt != null && fit != null
          ? Chest(Mathf.Lerp(lean, 0f, BeltClearanceBlend)) : null;
      if (Victory > 0f) {
        var raised = chest.MultiplyPoint3x4(Head(upper)) +
          new Vector3((limbSide * 2 - 1) * 0.13f,
                      Length(upper) + Length(upper + 1) - 0.045f, 0.045f);
        sweepTarget = Vector3.Lerp(sweepTarget, raised, Victory);
        tangent = Quaternion.Slerp(tangent,
          Quaternion.AngleAxis((limbSide * 2 - 1) * 12f, Vector3.forward) *
          Quaternion.Euler(-100f, 0f, 0f), Victory);
      }
      // The arm solves from the steered upper body; the legs below run from the hip.
      Solve(upper, chest, releasedParent?.rotation ?? chest.rotation,
            sweepTarget, tangent, matched && !kick, 0f, releasedParent);
      int handSide = mirror ? 1 - limbSide : limbSide;
      Vector3 grip = bones[leg + 2].head;
      if (fit != null)
        grip += Mirror(fit.pegs[handSide], mirror) -
          new Vector3((limbSide * 2 - 1) * 0.3f, 0.402f, -0.274f);
      bool steps = footDown > 0f && limbSide == side;
      if (steps) {
        grip = Vector3.Lerp(grip, feetOffset, footDown);
        // 4·f·(1 - f) peaks at f = 0.5, swinging the boot out by GripLift there and by nothing at
        // either end.
        grip.x += roadSide * GripLift * 4 * footDown * (1 - footDown);
      }
      if (held > 0f) grip = Vector3.Lerp(grip, limbSide == Left ? stepLeft : stepRight, held);
      Solve(leg, correction[0], footTilt, grip,
            steps ? Quaternion.Slerp(Quaternion.identity, idle, footDown) :
                    Quaternion.identity, matched && kick && !steps,
            held > 0f ? (limbSide * 2 - 1) * 0.45f * held :
            steps || kick || !(handSide == Right ? cornerKnee > 0f : cornerKnee < 0f) ? 0 :
            (limbSide * 2 - 1) * Mathf.Abs(cornerKnee));
    }
  }
  internal Bounds SetRidingBones(Transform[] transforms, Bounds rest) {
    Vector3 min = default, max = default;
    for (int i = 0; i < transforms.Length; i++) {
      var pose = correction[i];
      transforms[i].SetLocalPositionAndRotation(pose.GetColumn(3), pose.rotation);
      // Each bone moves the rest box through the absolute values of its 3x3 part; the union over
      // all bones is returned.
      Vector3 c = pose.MultiplyPoint3x4(rest.center), e = rest.extents;
      Vector3 world = new(
        Mathf.Abs(pose.m00)*e.x + Mathf.Abs(pose.m01)*e.y + Mathf.Abs(pose.m02)*e.z,
        Mathf.Abs(pose.m10)*e.x + Mathf.Abs(pose.m11)*e.y + Mathf.Abs(pose.m12)*e.z,
        Mathf.Abs(pose.m20)*e.x + Mathf.Abs(pose.m21)*e.y + Mathf.Abs(pose.m22)*e.z);
      min = i == 0 ? c - world : Vector3.Min(min, c - world);
      max = i == 0 ? c + world : Vector3.Max(max, c + world);
    }
    var box = new Bounds(); box.SetMinMax(min, max); box.Expand(0.002f); return box;
  }
  // Skin the cached rest normals and tangents with the same bone transforms
  // as the vertices, so the posed mesh keeps its authored shading.
  internal void ApplySuitLighting(Mesh mesh) {
    // A mounted model carries authoritative shading normals from its source
    // rig. Recalculating after the rider/bike merge would replace that source
    // shading with triangle normals from a different topology.
    if (body.RestNormals == null) {
      body.RestNormals = body.Mesh.normals; body.RestTangents = body.Mesh.tangents;
      body.PoseNormals = new Vector3[body.RestNormals.Length];
      body.PoseTangents = new Vector4[body.RestTangents.Length];
    }
    // Map always builds unit scale, so MultiplyVector can carry normals without an inverse
    // transpose.
    for (int b = 0; b < bones.Length; b++) shading[b] = correction[b] * motion[b];
    for (int v = 0; v < body.Weights.Length; v++) {
      var w = body.Weights[v];
      Vector3 n = body.RestNormals[v]; Vector4 t = body.RestTangents[v];
      var m = shading[w.boneIndex0];
      Vector3 normal = m.MultiplyVector(n) * w.weight0;
      Vector3 tangent = m.MultiplyVector(t) * w.weight0;
      if (w.weight1 > 0f) { m = shading[w.boneIndex1]; normal += m.MultiplyVector(n) * w.weight1; tangent += m.MultiplyVector(t) * w.weight1; }
      if (w.weight2 > 0f) { m = shading[w.boneIndex2]; normal += m.MultiplyVector(n) * w.weight2; tangent += m.MultiplyVector(t) * w.weight2; }
      if (w.weight3 > 0f) { m = shading[w.boneIndex3]; normal += m.MultiplyVector(n) * w.weight3; tangent += m.MultiplyVector(t) * w.weight3; }
      normal.Normalize(); tangent = Vector3.ProjectOnPlane(tangent, normal).normalized;
      body.PoseNormals[v] = normal;
      // The rest tangent's w is kept so bitangent handedness survives.
      body.PoseTangents[v] = new Vector4(tangent.x, tangent.y, tangent.z, t.w);
    }
    mesh.normals = body.PoseNormals;
    mesh.tangents = body.PoseTangents;
  }
  internal void SkinVertices(Vector3[] source, Vector3[] destination) {
    for (int i = 0; i < source.Length; i++) {
      var p = source[i]; var w = body.Weights[i];
      // Source points already carry motion; only correction is applied here. weight0 is always
      // added, even when zero.
      var v = correction[w.boneIndex0].MultiplyPoint3x4(p) * w.weight0;
      if (w.weight1 > 0f) v += correction[w.boneIndex1].MultiplyPoint3x4(p) * w.weight1;
      if (w.weight2 > 0f) v += correction[w.boneIndex2].MultiplyPoint3x4(p) * w.weight2;
      if (w.weight3 > 0f) v += correction[w.boneIndex3].MultiplyPoint3x4(p) * w.weight3;
      destination[i] = v;
    }
  }

  void Solve(int upper, Matrix4x4 parent, Quaternion poleFrame, Vector3 target,
             Quaternion contact, bool release, float knee = 0,
             Matrix4x4? releasedPose = null) {
    int lower = upper + 1, hand = upper + 2;
    var upperHead = Head(upper); var lowerHead = Head(lower); var handHead = Head(hand);
    Vector3 root = parent.MultiplyPoint3x4(upperHead);
    // As the animated hand leaves its rest pose, the target blends over to
    // the animated hand carried by the released parent.
    float release01 = release ? Mathf.SmoothStep(0,1,Mathf.InverseLerp(0.008f,0.135f,
                        Vector3.Distance(handHead,bones[hand].head))) : 0;
    var releaseMatrix = releasedPose ?? parent;
    target = Vector3.Lerp(target, releaseMatrix.MultiplyPoint3x4(handHead), release01);
    var toTarget = target - root;
    Vector3 axis = toTarget.normalized;
    float first = Length(upper), second = Length(lower);
    if (upper == 3 || upper == 9) {
      // Move the shoulder toward the target by at most 2.5cm when the arm is
      // slightly too short to reach it.
      float shortage = Vector3.Distance(target, root) - (first + second) * 0.985f;
      root += axis * Mathf.Clamp(shortage, 0f, 0.025f) * (1f - release01);
    }
    // Keeping reach 1mm inside |first - second| and first + second keeps the elbow square root
    // real and the triangle from going flat.
    float reach = Mathf.Clamp(Vector3.Distance(target, root),
                              Mathf.Abs(first - second) + 0.001f,
                              first + second - 0.001f);
    var pole = Vector3.ProjectOnPlane(poleFrame * (lowerHead - upperHead), axis);
    // When the current bend lies along the axis, the rest bend is used as the pole, so the elbow
    // or knee never loses its direction.
    if (pole.sqrMagnitude < 1e-7f) pole =
      Vector3.ProjectOnPlane(bones[lower].head - bones[upper].head, axis);
    if (knee != 0f) {
      var sidePole = Vector3.ProjectOnPlane(Vector3.right * Mathf.Sign(knee), axis);
      pole = Vector3.Slerp(pole.normalized, sidePole.normalized, .68f * Mathf.Abs(knee));
    }
    // Law of cosines gives the elbow's distance along the axis. With first 0.3, second 0.25 and
    // reach 0.5: along 0.2775, elbow offset sqrt(0.09 - 0.077) ≈ 0.114.
    float along = (first*first - second*second + reach*reach) / (2 * reach);
    var joint = root + axis * along + pole.normalized *
                  Mathf.Sqrt(Mathf.Max(0, first*first - along*along));
    var end = root + axis * reach;
    correction[upper] = Map(upperHead, root, Quaternion.FromToRotation(lowerHead - upperHead,
                                                                       joint - root));
    correction[lower] = Map(lowerHead, joint, Quaternion.FromToRotation(handHead - lowerHead,
                                                                          end - joint));
    // Contact is multiplied by the inverse of the hand's animated rotation so that the rendered
    // rotation, correction times motion, comes out as contact itself; release01 then blends toward
    // the released parent's rotation.
    correction[hand] = Map(handHead, end, Quaternion.Slerp(contact *
      Quaternion.Inverse(motion[hand].rotation), releaseMatrix.rotation, release01));
  }
  internal Vector3 PosedPoint(int bone, Vector3 p) => correction[bone].MultiplyPoint3x4(
    motion[bone].MultiplyPoint3x4(p));
  internal Vector3 RestPoint(Vector3 p) {
    int bone = 1; float best = float.MaxValue;
    for (int b = 0; b < bones.Length; b++) {
      float distance = Mathf.Min((bones[b].head - p).sqrMagnitude,
                                 (bones[b].tail - p).sqrMagnitude);
      if (distance < best) { best = distance; bone = b; }
    }
    // The seated pose of the bone whose head or tail lies nearest p. Bone 1 is used when there are
    // no bones.
    return seated[bone].MultiplyPoint3x4(p);
  }

  // The belt still references the mirrored idle model. Convert that pose into
  // the static right-hand reference before blending to the gripping hand, so a
  // left-sided rider starts from exactly the same neutral anchor.
  internal Pose FitBeltPose(Pose pose, float held, bool mirror) {
    var rest = correction[0] * motion[0];
    var grip = correction[weaponHand];
    if (mirror) {
      var x = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));
      // Conjugating by the X reflection mirrors the rest transform without leaving a negative
      // scale in it.
      rest = x * rest * x;
    }
    // held 0 keeps the idle anchor; held 1 follows the gripping hand.
    return new Pose(Vector3.Lerp(rest.MultiplyPoint3x4(pose.position),
                                 grip.MultiplyPoint3x4(pose.position), held),
                    Quaternion.Slerp(rest.rotation, grip.rotation, held) * pose.rotation);
  }
  Vector3[] SoleOffsets(int boot, RiderAssets.Geometry a) {
    var offsets = new List<Vector3>();
    // Boot vertices only, relative to the boot bone's head.
    for (int i=0; i<a.Rest.Length; i++)
      if (a.Weights[i].boneIndex0==boot && a.Weights[i].weight0>.95f)
        offsets.Add(a.Rest[i]-bones[boot].head);
    return offsets.ToArray();
  }
}
