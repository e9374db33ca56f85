using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class RashGermanyWorld : MonoBehaviour {
	struct RoadSample { public Vector3 p, q; public float s; }
	struct Pad { public Vector3 p; public float radius; }
	/// <summary>
	/// Values a camera had before Prepare, put back by Restore after it renders.
	/// </summary>
	struct CameraState { public float far; public int mask; public float[] distances; public Vector4 scenery; }
	readonly Dictionary<Vector2Int,List<RoadSample>> road=new Dictionary<Vector2Int,List<RoadSample>>();
	/// <summary>
	/// Keyed by the point rounded to whole units, so nearby points share the first computed value.
	/// x is the height, y the horizontal distance to the road.
	/// </summary>
	readonly Dictionary<Vector2Int,Vector2> ground=new Dictionary<Vector2Int,Vector2>();
	readonly List<Pad> pads=new List<Pad>();
	readonly List<Mesh> meshes=new List<Mesh>();
	readonly List<Material> materials=new List<Material>();
	readonly Dictionary<Camera,CameraState> cameras=new Dictionary<Camera,CameraState>();
	KickstandForestEdits.Resolver forestEdits;
	public readonly List<KickstandForestEdits.Tree> ForestCatalog=new List<KickstandForestEdits.Tree>();
	public readonly List<string> ForestConflicts=new List<string>();
	const float PadCellSize=128;
	readonly Dictionary<Vector2Int,List<Pad>> padCells=new Dictionary<Vector2Int,List<Pad>>();
	static readonly List<Pad> noPads=new List<Pad>();
	Vector3 castleHill; bool hasCastleHill;
	Material terrain,forest,mountains;
	public int TerrainChunks{get;private set;}
	public int ForestTrees{get;private set;}
	public int TerrainTriangles{get;private set;}
	public static RashGermanyWorld Current{get;private set;}
	public float SurfaceHeight(Vector3 p){return Ground(XZ(p)).x;}
	KickstandMapWorld w=>KickstandMapRuntime.World;
	static Vector2Int PadCell(Vector2 p){return new Vector2Int(Mathf.FloorToInt(p.x/PadCellSize),Mathf.FloorToInt(p.y/PadCellSize));}
	void BuildPadIndex(){
		padCells.Clear();
		foreach(var landmark in pads){
			// Each pad is stored in every cell its widest reach overlaps. That lets a single-cell
			// lookup serve both the terrain blend (radius+padBlend) and the forest clearance
			// (radius+padMargin).
			float radius=landmark.radius+Mathf.Max(w.terrain.padBlend,w.forest.padMargin);
			var lo=PadCell(XZ(landmark.p)-Vector2.one*radius);var hi=PadCell(XZ(landmark.p)+Vector2.one*radius);
			for(int x=lo.x;x<=hi.x;x++)for(int z=lo.y;z<=hi.y;z++){var k=new Vector2Int(x,z);if(!padCells.TryGetValue(k,out var cell))padCells[k]=cell=new List<Pad>();cell.Add(landmark);}
		}
	}
	List<Pad> PadCandidates(Vector2 point){return padCells.TryGetValue(PadCell(point),out var cell)?cell:noPads;}
	Vector2Int Cell(Vector2 p){return new Vector2Int(Mathf.FloorToInt(p.x/w.terrain.tileSize),Mathf.FloorToInt(p.y/w.terrain.tileSize));}
	static Vector2 XZ(Vector3 p){return new Vector2(p.x,p.z);}
	public void Build(){
		Current=this;
		forestEdits=new KickstandForestEdits.Resolver(KickstandMapRuntime.Master?KickstandGermany2Map.ActiveDocument.forestEdits:null);
		terrain=new Material(Resources.Load<Shader>(w.terrain.shader));
		terrain.SetTexture("_MainTex",Resources.Load<Texture2D>("Remaster/GermanyPolish/roadside"));
		forest=new Material(terrain);forest.SetFloat("_Forest",1);
		mountains=new Material(terrain);mountains.SetFloat("_Forest",2);
		materials.AddRange(new[]{terrain,forest,mountains});
		HashSet<Vector2Int> tiles=new HashSet<Vector2Int>();
		// Road samples run past both ends of the course, but tiles are only queued up to
		// VisibleEnd+afterFinish. Each sample queues a square of tileRadius cells around itself.
		for(float s=-w.terrain.beforeStart;s<KickstandMapRuntime.WorldFinish+w.terrain.afterFinish;s+=w.terrain.roadSampleStep){
			var p=RashCourse.Point(s,0);var q=RashCourse.Point(s+w.terrain.roadSampleStep,0);var c=Cell(XZ(p));
			if(!road.TryGetValue(c,out var samples))road[c]=samples=new List<RoadSample>();
			samples.Add(new RoadSample{p=p,q=q,s=s});
			if(s<=KickstandMapRuntime.VisibleEnd+w.terrain.afterFinish)for(int i=-w.terrain.tileRadius;i<=w.terrain.tileRadius;i++)for(int j=-w.terrain.tileRadius;j<=w.terrain.tileRadius;j++)tiles.Add(c+new Vector2Int(j,i));
		}
		foreach(var p in RashCourse.Data.placements)
			if (RashCourse.FindModel(p.model).category=="building")pads.Add(new Pad{p=RashCourse.Point(RashCourse.Distance(p.nativeDistance),p.side*p.lateral*RashRaceState.RoadWidth/512),radius=w.terrain.buildingPadRadius});
		// Document landmarks are filtered by tier except under Master. Without settings, only tier
		// 5 gets the fixed church and castle.
		if(KickstandGermany2Map.Settings!=null)foreach(var l in KickstandGermany2Map.ActiveDocument.landmarks){if(l.deleted||!(KickstandMapRuntime.Master||RashGermanyCourse.Tier>=l.minimumTier))continue;PlaceLandmark(l.assetKey,l.mile,l.lane,l.height,l.lift,l.relativeYaw,l.revealMile);}
		else if (RashGermanyCourse.Tier==5) {PlaceLandmark("church",33.25f,-72,29,0,135,-1);PlaceLandmark("castle",35.1f,190,68,20,135,-1);}
		// This must run after every pad and the castle hill are known, and before the first Ground
		// call. Ground caches its results, so heights computed earlier would never see the pads.
		BuildPadIndex();
		foreach(var tile in tiles)BuildTile(tile);
		BuildGuardRails();BuildSkiArea();BuildMountains();
		BuildGalleryEarth();
		if(w.terrain.sealRoadApron)BuildRoadApron();
		if(KickstandGermany2Map.ActiveDocument?.events!=null)gameObject.AddComponent<KickstandMapEvents>().Build();
		if(KickstandMapRuntime.Master&&RashGermanyCourse.Tier==5)foreach(var item in forestEdits.Unmatched)ForestConflicts.Add(item+": source tree no longer generated");
		foreach(var item in ForestConflicts)Debug.LogWarning("KICKSTAND forest edit conflict: "+item);
		Camera.onPreCull+=Prepare;Camera.onPostRender+=Restore;
	}
	void Nearest(Vector2 p,out Vector3 closest,out float distance,out float roadS){
		var c=Cell(p);closest=Vector3.zero;roadS=0;float best=float.MaxValue;
		float weightedHeight=0,weight=0;
		// Only a 7x7 block of cells is searched. If it holds no samples, distance becomes
		// sqrt(float.MaxValue), closest stays at zero and roadS stays at 0.
		for(int z=-3;z<=3;z++)for(int x=-3;x<=3;x++)if(road.TryGetValue(c+new Vector2Int(x,z),out var samples))foreach(var s in samples){
			Vector2 a=XZ(s.q-s.p);
			float u=Mathf.Clamp01(Vector2.Dot(p-XZ(s.p),a)/a.sqrMagnitude);var m=Vector3.Lerp(s.p,s.q,u);float d=(p-XZ(m)).sqrMagnitude;
			// The centerline is a chain of straight chords. Blend nearby chords by
			// height as well as distance so consecutive chord grades do not step.
			float influence=1f/Mathf.Pow(d+900f,2f);
			weightedHeight+=m.y*influence;weight+=influence;
			if(d<best){best=d;closest=m;roadS=s.s+u*w.terrain.roadSampleStep;}
		}
		distance=Mathf.Sqrt(best);
		// Within 40 of the road the blended height is ignored. Beyond that it may differ from the
		// nearest chord by .3 per unit, so at 100 away by up to 18.
		float yOld=closest.y,yNew=weightedHeight/Mathf.Max(1e-12f,weight),limit=Mathf.Max(0,distance-40)*.3f;
		closest.y=yOld+Mathf.Clamp(yNew-yOld,-limit,limit);
	}
	Vector2 Ground(Vector2 p){
		var k=new Vector2Int(Mathf.RoundToInt(p.x),Mathf.RoundToInt(p.y));if(ground.TryGetValue(k,out var cached))return cached;
		Vector3 nearest;float d,s;Nearest(p,out nearest,out d,out s);
		float edge=Mathf.SmoothStep(0,1,Mathf.InverseLerp(w.terrain.edgeStart,w.terrain.edgeEnd,d));
		float shape=w.terrain.rollingBase+w.terrain.rollingLarge*Mathf.PerlinNoise(p.x*w.terrain.largeFrequency+w.terrain.largeOffset.x,p.y*w.terrain.largeFrequency+w.terrain.largeOffset.y)+w.terrain.rollingSmall*Mathf.PerlinNoise(p.x*w.terrain.smallFrequency+w.terrain.smallOffset.x,p.y*w.terrain.smallFrequency+w.terrain.smallOffset.y);
		// Within 200 of a covered stretch, the exact centerline height replaces the blended one.
		if(KickstandMapRuntime.Covered(s,200))nearest.y=RashCourse.Point(s,0).y;
		float h=nearest.y+w.terrain.surfaceOffset+edge*shape;
		if(hasCastleHill){
			float hillDistance=Vector2.Distance(p,XZ(castleHill));
			float mass=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(w.terrain.castleInner,w.terrain.castleOuter,hillDistance));
			float nearRoad=Mathf.SmoothStep(0,1,Mathf.InverseLerp(w.terrain.castleRoadNear,w.terrain.castleRoadFar,d));
			// Max means the hill only ever raises terrain. nearRoad keeps it at road level close
			// to the road.
			h=Mathf.Max(h,Mathf.Lerp(nearest.y+w.terrain.surfaceOffset,castleHill.y-.04f,mass*nearRoad));
		}
		float sumY=0,sumW=0,vicinity=0;
		foreach(var landmark in PadCandidates(p)){
			float padDistance=Vector2.Distance(p,XZ(landmark.p));
			if(padDistance>=landmark.radius+w.terrain.padBlend)continue;
			float mass=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(landmark.radius,landmark.radius+w.terrain.padBlend,padDistance));
			// The +25 keeps the weight finite at a pad's center, and the cube favors the nearest
			// pad strongly.
			float weight=mass*mass*mass/(padDistance*padDistance+25);
			sumY+=(landmark.p.y-.08f)*weight;sumW+=weight;vicinity=Mathf.Max(vicinity,mass);
		}
		if(sumW>0)h=Mathf.Lerp(h,sumY/sumW,vicinity);
		// cover ramps from 0 to 1 between Start-coverBlend and Start+coverInner, and back to 0
		// over the same margins at the far end.
		foreach(var ridge in KickstandMapRuntime.Covers){float cover=Mathf.SmoothStep(0,1,Mathf.InverseLerp(ridge.Start-w.terrain.coverBlend,ridge.Start+w.terrain.coverInner,s))*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(ridge.Start+ridge.length-w.terrain.coverInner,ridge.Start+ridge.length+w.terrain.coverBlend,s)));if(cover<=0)continue;
			float a=RashCourse.Heading(s)*Mathf.Deg2Rad,offset=Vector2.Dot(p-XZ(nearest),new Vector2(Mathf.Cos(a),-Mathf.Sin(a)));
			if(ridge.gallery){
				float prox=Mathf.SmoothStep(0,1,Mathf.InverseLerp(w.terrain.galleryNear,w.terrain.galleryFar,Mathf.Abs(offset)));
				// On the negative-offset side the ground rises from 11.6 to galleryRise between 11
				// and 100 out, and it applies fully past 10.8. The other side sinks by up to
				// galleryDrop.
				float native=offset<0?Mathf.Lerp(11.6f,w.terrain.galleryRise,Mathf.SmoothStep(0,1,Mathf.InverseLerp(11,100,Mathf.Abs(offset)))):-w.terrain.galleryDrop*prox;
				float atRoad=offset<-10.8f?1:prox;
				h=Mathf.Lerp(h,nearest.y+native,cover*atRoad);
			}else{
				float prox=Mathf.SmoothStep(0,1,Mathf.InverseLerp(w.terrain.coverNear,w.terrain.coverFar,Mathf.Abs(offset)));
				h=Mathf.Lerp(h,nearest.y+w.terrain.tunnelRise*prox,cover);
			}
		}
		foreach(float junction in RashCourse.Intersections){
			if(Mathf.Abs(s-junction)>230)continue;
			var point=RashCourse.Point(junction,0);
			float a=RashCourse.Heading(junction)*Mathf.Deg2Rad;
			Vector2 delta=p-XZ(point);
			// cross is measured along the main road's heading at the junction, and along is
			// measured perpendicular to it. The ground follows the main road's height at
			// junction+cross, falling .01 per unit of along, minus .15.
			float cross=Vector2.Dot(delta,new Vector2(Mathf.Sin(a),Mathf.Cos(a)));
			float along=Vector2.Dot(delta,new Vector2(Mathf.Cos(a),-Mathf.Sin(a)));
			float across=(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(RashRoadGeometry.HalfJunction+32,RashRoadGeometry.HalfJunction+64,Mathf.Abs(cross))))*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(175,220,Mathf.Abs(along))));
			h=Mathf.Lerp(h,RashCourse.Point(junction+cross,0).y-.01f*Mathf.Abs(along)-.15f,across);
		}
		var v=new Vector2(h,d);ground[k]=v;return v;
	}
	void BuildTile(Vector2Int tile){
		var v=new List<Vector3>();var t=new List<int>();var colors=new List<Color>();var heights=new float[17*17];
		for(int z=0;z<17;z++)for(int x=0;x<17;x++){
			Vector2 p=new Vector2(tile.x*256+x*16,tile.y*256+z*16),g=Ground(p);
			heights[z*17+x]=g.y;v.Add(new Vector3(p.x,g.x,p.y));colors.Add(Color.white);
		}
		for(int z=0;z<16;z++)for(int x=0;x<16;x++){int i=z*17+x;
			// heights holds each vertex's road distance, not its height. A quad is kept only when
			// its closest corner lies between nearRoad and farRoad and its center is at least 20
			// from the road.
			float nearest=Mathf.Min(heights[i],Mathf.Min(heights[i+1],Mathf.Min(heights[i+17],heights[i+18])));
			if(nearest<w.terrain.nearRoad||nearest>w.terrain.farRoad)continue;
			Vector3 center=(v[i]+v[i+18])*.5f;Nearest(XZ(center),out _,out float horizontal,out _);
			if(horizontal<20)continue;
			t.AddRange(new[]{i,i+17,i+1,i+1,i+17,i+18});
		}
		// A tile with no ground quads also gets no forest.
		if(t.Count==0)return;
		TerrainTriangles+=t.Count/3;TerrainChunks++;Add($"Alpine ground tile {tile}",v,t,colors,terrain,25);
		v=new List<Vector3>();t=new List<int>();colors=new List<Color>();
		// Each attempt draws two doubles for position, but the height draw happens only after
		// every filter passes. Changing any filter or ground rule therefore shifts the random
		// stream for later attempts in the tile. The edit ids built from the attempt index then
		// point at different trees, which can show up as unmatched edits or conflicts.
		var random=new System.Random(tile.x*73191^tile.y*43237^w.forest.seed);
		for(int tree=0;tree<w.forest.attemptsPerTile;tree++){
			Vector2 p=new Vector2(tile.x*256+(float)random.NextDouble()*256,tile.y*256+(float)random.NextDouble()*256),g=Ground(p);
			if(g.y<w.forest.nearRoad||g.y>w.forest.farRoad)continue;bool nearHouse=false;
			foreach(var landmark in PadCandidates(p)){if(Vector2.Distance(p,XZ(landmark.p))<landmark.radius+w.forest.padMargin){nearHouse=true;break;}}
			if(nearHouse)continue;Nearest(p,out var n,out _,out float tileRoadS);
			if(KickstandMapRuntime.Covered(tileRoadS,65))continue;
			if(RashCourse.NearIntersection(tileRoadS,50)&&Vector2.Distance(p,XZ(n))<185)continue;
			// Central differences over 6 units. A rise of more than .65 per unit rejects the tree.
			float hx=Ground(p+Vector2.right*3).x-Ground(p-Vector2.right*3).x,hz=Ground(p+Vector2.up*3).x-Ground(p-Vector2.up*3).x;
			if(new Vector2(hx,hz).magnitude/6>.65f)continue;
			float height=w.forest.heightMin+(float)random.NextDouble()*w.forest.heightRange;
			if(!KickstandMapRuntime.Master){
				Tree(v,t,colors,new Vector3(p.x,g.x,p.y),height);
				ForestTrees++;
			}
			else {
				// Under Master, edits may move, resize or delete the generated tree. Every
				// candidate that passes the filters, deleted or not, goes into ForestCatalog.
				var resolved=forestEdits.Resolve($"forest/{tile.x}/{tile.y}/{tree}",new Vector3(p.x,g.x,p.y),height,Ground,w.forest);
				ForestCatalog.Add(resolved);
				if(resolved.conflict)ForestConflicts.Add(resolved.id+": source changed or target violates forest roadside clearance");
				if(resolved.deleted)continue;
				Tree(v,t,colors,resolved.position,resolved.height);
				ForestTrees++;
			}
		}
		if(t.Count>0)Add($"Snowy alpine forest {tile}",v,t,colors,forest,25);
	}
	static void Tree(List<Vector3> v,List<int> t,List<Color> colors,Vector3 p,float h){KickstandAlpineTrees.Append(v,t,colors,p,h,Mathf.RoundToInt(p.x+p.z),false);}
	void BuildRoadApron(){
		for(float start=-100;start<KickstandMapRuntime.VisibleEnd+200;start+=256){
			var v=new List<Vector3>();var t=new List<int>();var colors=new List<Color>();
			foreach(float side in new[]{-1f,1f}){int baseVertex=v.Count;
				for(int i=0;i<=32;i++){float s=start+i*8;for(int j=0;j<13;j++){float lane=side*(8+j*8);
					bool inside=false;
					foreach(var ridge in KickstandMapRuntime.Covers)if(s>=ridge.Start - 8&&s<=ridge.Start+ridge.length+8){
						// Inside a cover (with an 8-unit margin), column 1 moves to the wall lane
						// and columns 0 and 1 are flattened to .12 below the road.
						if(j==1)lane=side*(ridge.wallLane+.5f);
						inside=j<=1;break;}
					var vertex=RashCourse.Point(s,lane);Vector2 g=Ground(XZ(vertex));float nominalHeight=RashCourse.Point(s,0).y,relief=Mathf.Max(0,Mathf.Abs(lane)-24)*.65f;
					// Between lanes 24 and 54 the apron may leave road height by .65 per unit
					// beyond 24, so by 10.4 at lane 40.
					vertex.y=KickstandMapRuntime.Covered(s,200)||Mathf.Abs(lane)>=54?g.x:Mathf.Clamp(g.x,nominalHeight-relief-.12f,nominalHeight+relief-.12f);
					if(RashCourse.NearIntersection(s,RashRoadGeometry.HalfJunction+16))vertex.y=Mathf.Min(vertex.y,nominalHeight-.01f*Mathf.Abs(lane)-.15f);
					if(inside)vertex.y=nominalHeight-.12f;
					v.Add(vertex);colors.Add(Color.white);
				}
					// The winding is reversed on the negative side so both aprons face the same
					// way.
					if(i<32)for(int j=0;j<12;j++){int o=baseVertex+i*13+j;t.AddRange(side>0?new[]{o,o+13,o+1,o+1,o+13,o+14}:new[]{o+1,o+13,o,o+14,o+13,o+1});}}
			}
			var kept=new List<int>();
			// Each side holds 33 rows of 13 vertices, 429 in all. So index%429/13 recovers a
			// vertex's row, and times 8 gives its distance from start. For example, vertex 300 is
			// row 23, which is start+184.
			for(int ti=0;ti<t.Count;ti+=3)if(ApronClear(v,t[ti],t[ti+1],t[ti+2],start+t[ti]%429/13*8))kept.AddRange(new int[]{t[ti],t[ti+1],t[ti+2]});
			Add($"Sealed snowy roadside apron {start}",v,kept,colors,terrain,25);
		}
	}
	/// <summary>
	/// A triangle is dropped only if its nearest road point belongs to another stretch (more than
	/// 100 away in distance), lies within 28 horizontally, and the triangle sits more than .3 above
	/// that road. This keeps an apron from covering a different leg of the road.
	/// </summary>
	bool ApronClear(List<Vector3> v,int ia,int ib,int ic,float ownDistance){
		// Out-of-range indices count as clear, so such triangles are kept.
		if(ia >= v.Count||ib >= v.Count||ic >= v.Count)return true;
		Vector3 centroid=(v[ia]+v[ib]+v[ic])/3;Nearest(XZ(centroid),out Vector3 cm,out float d,out float s);
		return Mathf.Abs(s-ownDistance)<100||d>28||centroid.y<=RashCourse.Point(s,0).y+.3f;
	}
	void BuildGalleryEarth(){
		foreach(var ridge in KickstandMapRuntime.Covers)if(ridge.gallery&&ridge.Start<=KickstandMapRuntime.VisibleEnd){
			// one row per ~4 m of longitudinal resolution, eight cols per bank
			var v=new List<Vector3>();var t=new List<int>();var colors=new List<Color>();
			int rows=Mathf.CeilToInt(ridge.length/4f);
			for(int z=0;z<=rows;z++){float s=ridge.Start+z*ridge.length/rows;
				for(int x=0;x<=8;x++){
					float lane=-10.8f-x*8;var vertex=RashCourse.Point(s,lane);
					float nominalHeight=RashCourse.Point(s,0).y,wall=nominalHeight+ridge.clearHeight;
					// Column 0 sits 1 above the wall top. Outer columns start 2 higher per column
					// and ease into the ground by column 8.
					vertex.y=x==0?wall+1:Mathf.Lerp(wall+1+x*2,Ground(XZ(vertex)).x,Mathf.SmoothStep(0,1,x/8f));
					v.Add(vertex);colors.Add(Color.white);
					if(z<rows&&x<8){int o=z*9+x;t.AddRange(new[]{o,o+1,o+9,o+1,o+10,o+9});}
				}}
			Add($"Gallery uphill snowbank / {ridge.Start}",v,t,colors,terrain,25);}
	}
	void BuildMountains(){
		Bounds bounds=new Bounds(RashCourse.Point(18,0), Vector3.zero);
		for(float s=18; s<KickstandMapRuntime.WorldFinish; s+=200)bounds.Encapsulate(RashCourse.Point(s,0));
		// The ring radius is the horizontal half-diagonal of the course's bounds plus padding.
		float orbit=new Vector2(bounds.extents.x,bounds.extents.z).magnitude+w.mountains.radiusPadding;
		for(int i=0;i<w.mountains.count;i++){float a=i*Mathf.PI*2/w.mountains.count;Vector3 c=bounds.center+new Vector3(Mathf.Sin(a),0,Mathf.Cos(a))*orbit;c.y=w.mountains.baseY;
			float radius=w.mountains.width+i%4*w.mountains.widthVariation,height=w.mountains.height+i%5*w.mountains.heightVariation;
			var v=new List<Vector3>();var t=new List<int>();var cols=new List<Color>();
			for(int z=0;z<=24;z++)for(int x=0;x<=24;x++){float nx=x/24f*2-1,nz=z/24f*2-1;
				float r=Mathf.Sqrt(nx*nx+nz*nz);
				float surface=Mathf.Pow(Mathf.Max(0,1-r),.72f)*height*(.8f+.3f*Mathf.PerlinNoise(nx*5+i,nz*5+39));
				v.Add(c+new Vector3(nx*radius,surface,nz*radius));cols.Add(Color.white);
				if(x<24&&z<24){int o=z*25+x;t.AddRange(new[]{o,o+25,o+1,o+1,o+25,o+26});}
			}Add($"Distant Bavarian massif {i}",v,t,cols,mountains,31);}
	}
	static void BeamMesh(List<Vector3> v,List<int> t,List<Color> colors,Vector3 a,Vector3 b,float width,Color color){
		// For a vertical beam the cross product with up vanishes, so world right is used instead.
		var direction=(b-a).normalized;var right=Vector3.Cross(direction,Vector3.up);if(right.sqrMagnitude<.01f)right=Vector3.right;right=right.normalized*width*.5f;
		var up=Vector3.Cross(right.normalized,direction).normalized*width*.5f;int start=v.Count;
		foreach(var p in new[]{a,b}){v.Add(p-right-up);v.Add(p+right-up);v.Add(p+right+up);v.Add(p-right+up);for(int i=0;i<4;i++)colors.Add(color);}
		foreach(var q in new[]{0,1,2,0,2,3,4,6,5,4,7,6,0,4,5,0,5,1,1,5,6,1,6,2,2,6,7,2,7,3,3,7,4,3,4,0})t.Add(start+q);
	}
	void BuildGuardRails(){
		// With settings present, only document barriers of this kind are built, never the hairpin
		// defaults.
		if(KickstandGermany2Map.Settings!=null){
			foreach(var barrier in KickstandGermany2Map.ActiveDocument.barriers)if(!barrier.deleted&&barrier.kind=="hairpin-outside-rail")BuildRail(barrier.startDistance,barrier.endDistance,barrier.lane,barrier.id);
			return;
		}
		foreach(var turn in RashGermanyCourse.Hairpins){float a=18+turn.Start-35,b=18+turn.Start+turn.Length+35;if(a>KickstandMapRuntime.VisibleEnd)continue;
			var v=new List<Vector3>();var t=new List<int>();var colors=new List<Color>();float offset=-turn.sign*10.2f;
			for(float s=a;s<b;s+=6){float e=Mathf.Min(s + 6, b);var p=RashCourse.Point(s,offset);var q=RashCourse.Point(e,offset);
				BeamMesh(v,t,colors,p+Vector3.up,q+Vector3.up,.2f,new Color(.42f,.45f,.45f));
				BeamMesh(v,t,colors,p,p+Vector3.up*1.2f,.12f,new Color(.3f,.34f,.35f));
			}Add($"Hairpin steel guard rail {turn.mile}",v,t,colors,forest,26);}
	}
	void BuildRail(float from,float to,float lane,string id){
		if(from>KickstandMapRuntime.VisibleEnd)return;
		var v=new List<Vector3>();var t=new List<int>();var colors=new List<Color>();
		for(float s=from;s<to;s+=6){float e=Mathf.Min(s + 6, to);var p=RashCourse.Point(s,lane);var q=RashCourse.Point(e,lane);
			BeamMesh(v,t,colors,p+Vector3.up,q+Vector3.up,.2f,new Color(.42f,.45f,.45f));BeamMesh(v,t,colors,p,p+Vector3.up*1.2f,.12f,new Color(.3f,.34f,.35f));}
		Add(id,v,t,colors,forest,26);
	}
	KickstandMapWorld.Feature Feature(string kind){foreach(var f in w.features)if(f.kind==kind&&!f.deleted&&(KickstandMapRuntime.Master||RashGermanyCourse.Tier>=f.minimumTier))return f;return null;}
	void BuildSkiArea(){
		var lift=Feature("ski-lift");var overlook=Feature("overlook");
		if(lift!=null&&18+lift.mile*RashGermanyCourse.Mile<=KickstandMapRuntime.VisibleEnd){
			var v=new List<Vector3>();var t=new List<int>();var colors=new List<Color>();Vector3 previous=Vector3.zero;
			for(int i=0;i<lift.count;i++){
				var foot=RashCourse.Point(18+(lift.mile+i*lift.spacing)*RashGermanyCourse.Mile,lift.lane);foot.y=Ground(XZ(foot)).x;
				var top=foot+Vector3.up*lift.height;
				BeamMesh(v,t,colors,foot,top,.35f,new Color(.32f,.34f,.35f));
				BeamMesh(v,t,colors,top+Vector3.left*3,top+Vector3.right*3,.2f,new Color(.4f,.42f,.43f));
				if(i>0){
					BeamMesh(v,t,colors,previous,top,.07f,new Color(.12f,.13f,.15f));
					for(int j=1;j<4;j++){var chair=Vector3.Lerp(previous,top,j/4f);
						BeamMesh(v,t,colors,chair,chair-Vector3.up*2,.07f,new Color(.16f,.16f,.16f));
						BeamMesh(v,t,colors,chair-Vector3.up*2-Vector3.right,chair-Vector3.up*2+Vector3.right,.4f,new Color(.44f,.08f,.06f));}
				}
				previous=top;
			}
			Add("Oberjoch ski lift beside village",v,t,colors,forest,26);
		}
		if(overlook!=null&&18+overlook.mile*RashGermanyCourse.Mile<=KickstandMapRuntime.VisibleEnd){
			float s=18+overlook.mile*RashGermanyCourse.Mile;
			var v=new List<Vector3>();var t=new List<int>();var colors=new List<Color>();
			for(int i=0;i<overlook.count;i++){var p=RashCourse.Point(s+i*overlook.spacing,overlook.lane);BeamMesh(v,t,colors,p,RashCourse.Point(s+i*overlook.spacing,overlook.lane+11),.42f,new Color(.36f,.28f,.21f));}
			for(int i=0;i<6;i++){var p=RashCourse.Point(s+i,overlook.lane+11);BeamMesh(v,t,colors,p,p+Vector3.up*overlook.height,.15f,new Color(.28f,.23f,.18f));
				if(i<5)BeamMesh(v,t,colors,p+Vector3.up*1.1f,RashCourse.Point(s+i+1,overlook.lane+11)+Vector3.up*1.1f,.15f,new Color(.28f,.23f,.18f));}
			Add("Ridge overlook timber platform",v,t,colors,forest,26);
		}
	}
	/// <summary>
	/// The castle raises a hill instead of flattening a pad. Only the last castle placed is kept.
	/// </summary>
	void PlaceLandmark(string key,float mile,float lane,float height,float lift,float yaw=135,float reveal=-1){float s=18+mile*RashGermanyCourse.Mile;Vector3 p=RashCourse.Point(s,lane);p.y+=lift;if(key=="castle"){castleHill=p;hasCastleHill=true;}else pads.Add(new Pad{p=p,radius=65});
		var o=new GameObject(key=="castle"?"Neuschwanstein Castle / finish landmark":"St. Coloman Church");o.transform.SetParent(transform,false);o.transform.position=p;o.transform.rotation=Quaternion.Euler(0,RashCourse.Heading(s)+yaw,0);o.AddComponent<RashGermanyLandmark>().Build(key,height,reveal);
	}
	/// <summary>
	/// 32-bit indices allow more than 65535 vertices per mesh. UploadMeshData(true) drops the CPU
	/// copy, so these meshes are not readable afterwards.
	/// </summary>
	void Add(string name,List<Vector3> v,List<int> t,List<Color> colors,Material mat,int layer){var m=new Mesh{name=name,indexFormat=IndexFormat.UInt32};m.SetVertices(v);m.SetColors(colors);m.SetTriangles(t,0);m.RecalculateNormals();m.RecalculateBounds();m.UploadMeshData(true);meshes.Add(m);var o=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer));o.transform.SetParent(transform,false);o.layer=layer;o.GetComponent<MeshFilter>().sharedMesh=m;var r=o.GetComponent<MeshRenderer>();r.sharedMaterial=mat;r.shadowCastingMode=(mat==terrain||mat==mountains)?ShadowCastingMode.On:ShadowCastingMode.Off;r.receiveShadows=true;}
	void Prepare(Camera camera){using(var profile=RashPerformanceAudit.Measure(RashPerformanceAudit.Area.TerrainCamera))PrepareAuditedCore(camera);}
	/// <summary>
	/// Runs at most once per camera until Restore removes the entry, so the saved state is never
	/// overwritten by already-changed values.
	/// </summary>
	void PrepareAuditedCore(Camera camera){if(!RashCourse.IsGermanyTest||(camera.cullingMask&1)==0||cameras.ContainsKey(camera))return;
		var saved=new CameraState{far=camera.farClipPlane,mask=camera.cullingMask,distances=camera.layerCullDistances,scenery=Shader.GetGlobalVector("_RashSceneryRange")};cameras[camera]=saved;
		// Layers 0 to 30 are capped at the saved far plane. Then terrain (25), props (26) and
		// mountains (31) get their own limits, with shorter ones for mirror cameras. Cloning keeps
		// the saved array unchanged for Restore.
		bool mirror=RashWorldVisibility.Mirror(camera);var distances=(float[])saved.distances.Clone();for(int i=0;i<31;i++)distances[i]=distances[i]>0?Mathf.Min(distances[i],saved.far):saved.far;distances[25]=mirror?360:3200;distances[26]=mirror?300:RashGermanyCourse.Variant==2?800:1600;distances[31]=mirror?360:70000;
		if(RashGermanyCourse.Variant==2)Shader.SetGlobalVector("_RashSceneryRange",mirror?new Vector4(240,330,1,2):new Vector4(620,800,1,2));
		camera.farClipPlane=mirror?360:70000;camera.layerCullDistances=distances;camera.cullingMask|=1<<25|1<<26|1<<31;
	}
	void Restore(Camera camera){if(!cameras.TryGetValue(camera,out var saved))return;Shader.SetGlobalVector("_RashSceneryRange",saved.scenery);camera.farClipPlane=saved.far;camera.cullingMask=saved.mask;camera.layerCullDistances=saved.distances;cameras.Remove(camera);}
	/// <summary>
	/// The keys are copied because Restore removes entries while iterating.
	/// </summary>
	void OnDestroy(){if(Current==this)Current=null;Camera.onPreCull-=Prepare;Camera.onPostRender-=Restore;foreach(var c in new List<Camera>(cameras.Keys))if(c)Restore(c);foreach(var mesh in meshes)if(mesh)KickstandMapRuntime.Release(mesh);foreach(var material in materials)if(material)KickstandMapRuntime.Release(material);}
}
