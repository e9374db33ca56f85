using System.Collections.Generic;
using UnityEngine;
public sealed class RashDonnyVisual:MonoBehaviour{
 RashRoadActors.Actor actor;RashPrototype prototype;SpriteRenderer image;Sprite[] frames=new Sprite[5];Sprite[] smoke=new Sprite[16];
 Sprite native,nativeHit;Material smokeMaterial;readonly SpriteRenderer[] puffs=new SpriteRenderer[6];public bool IsDown=>actor!=null&&actor.Down>0;
 public void Initialize(RashRoadActors.Actor value,RashPrototype race){actor=value;prototype=race;image=GetComponent<SpriteRenderer>();
  for(int f=0;f<5;f++){var tex=Resources.Load<Texture2D>("Remaster/Donny/donny_"+f);frames[f]=Sprite.Create(tex,new Rect(0,0,tex.width,tex.height),new Vector2(.5f,3f/32),125.86249f);}
  var source=Resources.Load<Texture2D>("RoadRash3/Population/pedestrian_0_idle");native=Sprite.Create(source,new Rect(0,0,source.width,source.height),new Vector2(.5f,.05f),source.height/RashPedestrianClips.ReferenceHeight);
  var hit=Resources.Load<Texture2D>("RoadRash3/Population/pedestrian_0_hit");nativeHit=Sprite.Create(hit,new Rect(0,0,hit.width,hit.height),new Vector2(.5f,.05f),source.height/RashPedestrianClips.ReferenceHeight);
  image.sprite=frames[0];
  var smokeTex=Resources.Load<Texture2D>("Remaster/Brazil/smoke");float size=smokeTex.width/4f;
  // Texture rects start at the bottom row, so 3-i/4 makes index 0 the top-left cell of the 4x4
  // sheet.
  for(int i=0;i<16;i++)smoke[i]=Sprite.Create(smokeTex,new Rect(i%4*size,(3-i/4)*size,size,size),new Vector2(.5f,.5f),size);
  smokeMaterial=new Material(Shader.Find("Rash/HD Smoke"));
  for(int i=0;i<puffs.Length;i++){puffs[i]=new GameObject("Donny exhale puff").AddComponent<SpriteRenderer>();puffs[i].transform.SetParent(transform,false);puffs[i].sharedMaterial=smokeMaterial;puffs[i].sortingOrder=2;puffs[i].enabled=false;}}
 /// <summary>
 /// The sprite is chosen and faced separately for each camera just before it culls.
 /// </summary>
 void OnEnable(){Camera.onPreCull+=Prepare;}
 void OnDisable(){Camera.onPreCull-=Prepare;foreach(var puff in puffs)if(puff)puff.enabled=false;}
void Prepare(Camera camera){if(!image||!prototype||actor==null)return;
 // This is a 7.9 s idle loop: frame 0 for 2 s, frame 1 until 2.9 s, then frame 2 while the puffs
 // exhale. A knocked-down actor shows frame 3 while Down exceeds 4.82, then frame 4.
 float cycle=Mathf.Repeat(prototype.RacePresentationTime,7.9f);int animation=IsDown?actor.Down>4.82f?3:4:cycle<2?0:cycle<2.9f?1:2;image.sprite=RashRemaster.Enabled?frames[animation]:IsDown?nativeHit:native;
 image.flipX=false;transform.rotation=Quaternion.Euler(0,camera.transform.eulerAngles.y,0);
 // Each puff starts 0.12 s after the previous one and lives 1.25 s. Puff 5 spans cycle times 3.5
 // to 4.75.
 for(int i=0;i<puffs.Length;i++){var puff=puffs[i];float age=(cycle-2.9f-i*.12f)/1.25f;
  bool show=RashRemaster.Enabled&&!IsDown&&age>=0&&age<1;puff.enabled=show;if(!show)continue;
  puff.gameObject.layer=gameObject.layer;puff.sprite=smoke[Mathf.Min(15,Mathf.FloorToInt(age*16))];
  puff.transform.position=transform.position+(Vector3.up*(3.57f+age*.3f)+camera.transform.right*(.1f+age*.85f))*RashPedestrianClips.FigureScale;puff.transform.rotation=transform.rotation;
  puff.transform.localScale=Vector3.one*((.16f+age*.42f)*RashPedestrianClips.FigureScale);puff.color=new Color(.85f,.88f,.9f,(1-age)*.6f);}}
 /// <summary>
 /// Sprites and the material created here are owned by this component. The loaded textures are not
 /// destroyed.
 /// </summary>
 void OnDestroy(){foreach(var sprite in frames)if(sprite)Destroy(sprite);foreach(var sprite in smoke)if(sprite)Destroy(sprite);if(native)Destroy(native);if(nativeHit)Destroy(nativeHit);if(smokeMaterial)Destroy(smokeMaterial);}
}
public static class RashDriveControl{
 public static float Step(float speed,float topSpeed,float acceleration,float throttle,float brake,float dt){
  throttle=Mathf.Clamp01(throttle);brake=Mathf.Clamp01(brake);dt=Mathf.Max(0,dt);
  // Braking overrides throttle. Full brake slows by 45 units per second.
  if(brake>.015f)return Mathf.MoveTowards(speed,0,(7+38*brake)*dt);
  float target=throttle>.015f?topSpeed*throttle:0;
  // Rising toward the target, or at full throttle, uses the acceleration rate. Otherwise the speed
  // eases toward the target at 7 per second.
  float rate=target>speed||throttle>=.999f?acceleration*throttle:7;return Mathf.MoveTowards(speed,target,rate*dt);}}
public sealed class RashEngineVoice:MonoBehaviour{
 public static bool Enabled;AudioSource voice;AudioClip clip;readonly AudioClip[] loops=new AudioClip[16];readonly HashSet<AudioClip> recordedLoops=new HashSet<AudioClip>();
 float volume,requestedAt;bool running;public int Gear{get;private set;}=1;public static float RpmNormalized=.16f;
 static readonly string[] scrapperLoopNames={"LS125Sprint_3600rpm","Tobi150_3600rpm","Saetta125_3600rpm","Mira125_3600rpm","SeraV250_3600rpm"};
 public AudioClip LoopClip=>clip;
 float playerGain=1;readonly System.Random misfireRandom=new System.Random();float sputterGain=1,nextMisfire,misfireStart,secondMissDelay;float engineGain;bool damagedEngine,wasOnThrottle;
 /// <summary>
 /// A misfire ramps to full in 20 ms and fades over the last 55 ms of its 120 ms. For example, age
 /// 0.01 gives 0.5 and age 0.1 gives about 0.36.
 /// </summary>
 static float MissEnvelope(float age){if(age<0||age>=.12f)return 0;return Mathf.Min(Mathf.Clamp01(age/.02f),Mathf.Clamp01((.12f-age)/.055f));}
 internal void UpdateSputter(float health,bool riding,bool onThrottle,float now){
  // Sputter applies only while riding with health in (0,25]. Distress runs from 0 at 25 health to
  // nearly 1 at 0.
  if(!riding||health<=0||health>25){damagedEngine=false;sputterGain=1;return;}float distress=1-health/25;
  // Starting misfireStart one second back keeps the envelope silent until the first miss, 0.35 s
  // later.
  if(!damagedEngine){misfireStart=now-1;nextMisfire=now+.35f;damagedEngine=true;}
  else if(onThrottle&&!wasOnThrottle&&now-misfireStart>.4f)nextMisfire=Mathf.Min(nextMisfire,now+.07f);
  // The gap shrinks from 2.6 s to 1.05 s as distress grows, is scaled by a random 0.8 to 1.3, and
  // is 1.5 times longer off throttle. At 10 health or below there is a 65% chance of a second miss
  // 0.18 s after the first.
  wasOnThrottle=onThrottle;if(now>=nextMisfire){misfireStart=now;secondMissDelay=health<=10&&misfireRandom.NextDouble()<.65?.18f:0;float interval=Mathf.Lerp(2.6f,1.05f,distress)*(.8f+.5f*(float)misfireRandom.NextDouble());nextMisfire=now+interval*(onThrottle?1:1.5f);}
  float age=now-misfireStart;float missed=MissEnvelope(age);if(secondMissDelay>0)missed=Mathf.Max(missed,MissEnvelope(age-secondMissDelay));
  // At the worst point of a miss, volume falls to 8% on throttle and 28% off.
  sputterGain=1-missed*(onThrottle?.92f:.72f);}
 /// <summary>
 /// Statics are reset here because they can survive between play sessions when domain reload is
 /// off.
 /// </summary>
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]static void Reset(){Enabled=false;RpmNormalized=.16f;}
 public void Motion(float speed,RashBikeCatalog.Stats stats,bool throttle,bool active,float dt){Enabled=true;requestedAt=Time.unscaledTime;running=active;
  // gears[0] holds the number of upshift points and gears[7+g] the wheel-rpm threshold that ends
  // gear g+1. Gear is reported 1-based, and the last gear never upshifts.
  int[] gears=stats.Engine;int gear=0;float wheelRpm=speed*12100f/58;while(gear<gears[0]&&wheelRpm>=gears[7+gear])gear++;Gear=gear+1;
  // Rpm scales linearly within the current gear. For example, at 0.5 of gearMax with a 9000 tach
  // maximum the target is 4500, always clamped to 1400..redline. An inactive engine idles at 1400.
  float gearMax=gear==gears[0]?stats.MaxSpeed:gears[7+gear]*58/12100f;float tachMax=RashConceptHud.PeakRpm>0?RashConceptHud.PeakRpm:RashConceptHud.RedlineRpm;float target=active?Mathf.Clamp(speed/Mathf.Max(1,gearMax)*tachMax,1400,RashConceptHud.RedlineRpm):1400;
  RpmNormalized=Mathf.MoveTowards(RpmNormalized,target/RashConceptHud.MaxRpm,Mathf.Max(0,dt)*3.2f);
  volume=active?(speed<.5f?.065f:throttle?.105f:.075f)*1.265f:0;}
 public void Rev(float throttle,float dt){Enabled=true;requestedAt=Time.unscaledTime;Gear=1;throttle=Mathf.Clamp01(throttle);
  RpmNormalized=Mathf.MoveTowards(RpmNormalized,Mathf.Lerp(1400,RashConceptHud.RedlineRpm,throttle)/RashConceptHud.MaxRpm,Mathf.Max(0,dt)*2.7f);volume=(.065f+.045f*throttle)*1.265f;}
 internal AudioClip BikeLoop(int model){
  // The cache has 16 slots, so model must be 0..15. Slot 15 is the boss variant.
  if(loops[model])return loops[model];
  if(model<scrapperLoopNames.Length){var recorded=Resources.Load<AudioClip>("Remaster/Audio/"+scrapperLoopNames[model]);if(recorded){recordedLoops.Add(recorded);return loops[model]=recorded;}}
  bool bossVariant=model==15;var bike=RashBikeCatalog.Get(model);string description=bike.engineDescription??"";bool inline=description.Contains("inline-four");
  bool v=description.Contains("V-twin")||model==4||bossVariant;bool twin=description.Contains("parallel twin");bool boxerTwin=model==3;
  // These are firing offsets within one cycle: four even hits for an inline-four, uneven 0 and
  // 0.375 for a V-twin, 0 and 0.5 for twins, otherwise a single hit at 0.
  double[] impulses=inline?new[]{0,.25,.5,.75}:v?new[]{0,.375}:twin||boxerTwin?new[]{0,.5}:new double[1];
  int horsepower=bossVariant?85:bike.horsepower;int peakRpm=bossVariant?7200:bike.peakRpm>0?bike.peakRpm:8800+model*420;
  float highFrequency=Mathf.InverseLerp(40,178,horsepower);float[] output=new float[512*40];double mean=0;double peak=0;
  for(int i=0;i<512;i++){double phase=i/512.0;double impulse=0;foreach(double center in impulses){double elapsed=(phase-center+1)%1;double decay=System.Math.Exp(-elapsed*(inline?23:15))*(1-System.Math.Exp(-elapsed*165));double angle=System.Math.PI*2*elapsed;impulse+=decay*(System.Math.Cos(angle*4)+(.32+.23*highFrequency)*System.Math.Cos(angle*9)+(boxerTwin?.48:.12)*System.Math.Sin(angle*17));}output[i]=(float)impulse;mean+=impulse/512;}
  // The mean is removed, then the cycle is scaled so its largest swing is 0.58.
  for(int i=0;i<512;i++)peak=System.Math.Max(peak,System.Math.Abs(output[i]-mean));
  for(int i=0;i<512;i++)output[i]=(float)((output[i]-mean)*.58/peak);
  // The clip is 40 identical copies of one cycle, so looping has no seam.
  for(int cycle=1;cycle<40;cycle++)System.Array.Copy(output,0,output,cycle*512,512);
  // One 512-sample cycle plays peakRpm/240 times per second at pitch 1. For example, peakRpm 9600
  // gives a 20480 Hz clip and 40 cycles per second.
  int playbackRate=Mathf.RoundToInt(512*peakRpm/240f);var generated=AudioClip.Create((bossVariant?"P-88":bike.name)+" engine",output.Length,1,playbackRate,false);generated.SetData(output,0);return loops[model]=generated;}
 /// <summary>
 /// Changing the clip stops the voice, and Update restarts it while the engine is audible.
 /// </summary>
 internal void SelectBike(int model){AudioClip selected=BikeLoop(model);playerGain=recordedLoops.Contains(selected)?3:model<2?2:1;if(selected==clip)return;clip=selected;voice.Stop();voice.clip=clip;}
 internal static float PlaybackPitch(float rpm)=>Mathf.Lerp(.24f,2.45f,rpm);
 internal float BikePitch(AudioClip engineClip,float normalizedRpm,float tachMaxRpm)
 {return recordedLoops.Contains(engineClip)?Mathf.Clamp(normalizedRpm*tachMaxRpm/3600f,.3888889f,3):PlaybackPitch(normalizedRpm);}
 void Awake(){clip=BikeLoop(0);var child=new GameObject("Motorcycle engine audio");child.transform.SetParent(transform,false);child.AddComponent<RashCategoryGain>().Group=2;voice=child.AddComponent<AudioSource>();voice.clip=clip;voice.loop=true;voice.playOnAwake=false;voice.spatialBlend=0;voice.volume=0;voice.priority=120;voice.dopplerLevel=0;}
 /// <summary>
 /// Motion or Rev must be called every frame. After 0.12 s without a call the target volume drops
 /// to 0 and the sound fades out.
 /// </summary>
 void Update(){if(!voice)return;if(Time.unscaledTime-requestedAt>.12f)volume=0;
  // The fade rate scales with playerGain, so fades take the same time whichever gain applies.
  engineGain=Mathf.MoveTowards(engineGain,volume*playerGain,Time.unscaledDeltaTime*.6f*playerGain);
  voice.volume=engineGain*sputterGain;voice.pitch=BikePitch(clip,RpmNormalized,RashConceptHud.MaxRpm);if(engineGain>.001f){if(!voice.isPlaying)voice.Play();}else if(voice.isPlaying)voice.Stop();}
 /// <summary>
 /// Only generated clips are destroyed. Recorded ones come from Resources.
 /// </summary>
 void OnDestroy(){Enabled=false;if(voice)Destroy(voice.gameObject);foreach(var loop in loops)if(loop&&!recordedLoops.Contains(loop))Destroy(loop);}
}
public sealed class RashExitPrompt{public bool Visible{get;private set;}public bool Yes{get;private set;}
 public void Open(){Visible=true;Yes=false;}public void Close(){Visible=false;Yes=false;}
 /// <summary>
 /// Back always cancels and returns false. Any nonzero direction toggles the choice, which starts
 /// at No.
 /// </summary>
 public bool Input(int direction,bool select,bool back){if(!Visible)return false;if(back){Close();return false;}
  if(direction!=0)Yes=!Yes;if(!select)return false;bool chosen=Yes;Close();return chosen;}}
public sealed class RashFinishScene:MonoBehaviour{
 public enum Outcome{Win,Lose,Wreck,Arrest,LevelClear}
 [System.Serializable]public class Clip{public string category,path;public int variant,frames;public float frameSeconds;}
 [System.Serializable]class Library{public Clip[] clips;}
 Library library;Texture2D[] frames;readonly Dictionary<Outcome,int> previous=new Dictionary<Outcome,int>();
 RashAnimatedFilm hdAnimation;Texture2D hdBackground,hdFrame;void Awake(){var child=new GameObject("Original cutscene effects");child.transform.SetParent(transform,false);effects=child.AddComponent<AudioSource>();child.AddComponent<RashCategoryGain>();effects.playOnAwake=false;effects.spatialBlend=0;effects.volume=.8f;}
 void LoadLibrary(){if(library!=null)return;
  var text=Resources.Load<TextAsset>("RoadRash3/Scenes/Native/ending_clips");library=text?JsonUtility.FromJson<Library>(text.text):new Library{clips=new Clip[0]};}
 public int FrameCount=>clip==null?0:clip.frames;
 public float Duration=>clip==null?0:FrameCount*clip.frameSeconds;public bool Complete=>elapsed>=Duration;
 public Outcome Category{get;private set;}public int Variant=>clip==null?-1:clip.variant;public AudioClip Effects=>effects?effects.clip:null;
 AudioSource effects;Clip clip;float elapsed;bool audioPaused;
 public int VariantCount(Outcome category){LoadLibrary();int count=0;foreach(var item in library.clips)if(item.category==category.ToString())count++;return count;}
 public void Begin(bool won){Begin(won?Outcome.Win:Outcome.Lose);}
 public void Begin(Outcome category,int variant=-1,bool preview=false){Clear();LoadLibrary();Category=category;
  // Outside previews, remastered wrecks always use variant 0, which draws without the background.
  if(!preview&&RashRemaster.Enabled&&category==Outcome.Wreck)variant=0;
  var candidates=new List<Clip>();foreach(var item in library.clips)if(item.category==category.ToString())candidates.Add(item);if(candidates.Count==0)return;
  // A random pick avoids repeating the category's last variant whenever another exists.
  if(variant<0){int avoid=previous.TryGetValue(category,out int last)?last:-1;var fresh=candidates.FindAll(item=>item.variant!=avoid);if(fresh.Count==0)fresh=candidates;clip=fresh[UnityEngine.Random.Range(0,fresh.Count)];}else clip=candidates.Find(item=>item.variant==variant)??candidates[0];
  // Previews leave the repeat history unchanged.
  if(!preview)previous[category]=clip.variant;
  if(hdAnimation==null)hdAnimation=new RashAnimatedFilm();hdAnimation.Load(category.ToString(),clip.variant,clip.frames);
  hdBackground=Resources.Load<Texture2D>("Remaster/ClassicFeel/film_background");hdFrame=Resources.Load<Texture2D>("Remaster/ClassicFeel/dialogue_frame");
  if(!RashRemaster.Enabled)LoadNativeFrames();
  effects.clip=Resources.Load<AudioClip>(clip.path+"/effects");if(effects.clip)effects.Play();elapsed=0;if(RashRemaster.Enabled)hdAnimation.Frame(0);}
 public void Step(float dt){if(audioPaused)return;elapsed+=Mathf.Max(0,dt);if(RashRemaster.Enabled&&clip!=null)hdAnimation?.Sample(elapsed/clip.frameSeconds);if(Complete&&effects)effects.Stop();}
 void LateUpdate(){if(RashRemaster.Enabled&&clip!=null)hdAnimation?.Sample(elapsed/clip.frameSeconds);}
 public void SetPaused(bool value){if(audioPaused==value)return;audioPaused=value;if(value)effects.Pause();else effects.UnPause();}
 /// <summary>
 /// Clear unloads the effects clip and frames, which are reloaded on demand afterwards.
 /// </summary>
 public void Clear(){if(effects){effects.Stop();if(effects.clip){var old=effects.clip;effects.clip=null;Resources.UnloadAsset(old);}}
  if(frames!=null)foreach(var image in frames)if(image)Resources.UnloadAsset(image);hdAnimation?.Clear();frames=null;clip=null;elapsed=0;audioPaused=false;}
 void OnDestroy(){hdAnimation?.Dispose();}
 /// <summary>
 /// Frames play in ordinal name order, so names must sort in playback order.
 /// </summary>
 void LoadNativeFrames(){if(frames!=null||clip==null)return;frames=Resources.LoadAll<Texture2D>(clip.path);System.Array.Sort(frames,(a,b)=>string.CompareOrdinal(a.name,b.name));foreach(var image in frames)image.filterMode=FilterMode.Point;}
 public int AnimationFrameIndex=>FrameCount==0?0:Mathf.Min(FrameCount-1,(int)(elapsed/clip.frameSeconds));
 public Texture AnimatedActors=>hdAnimation?.Output;
 /// <summary>
 /// After completion the index stays on the last frame. The folder must hold at least FrameCount
 /// textures.
 /// </summary>
 public Texture2D CurrentFrame{get{if(FrameCount==0)return null;LoadNativeFrames();return frames[Mathf.Min(FrameCount-1,(int)(elapsed/clip.frameSeconds))];}}
 public void Draw(float width,float height,string continueHint="ENTER / ESC - CONTINUE"){
  var oldColor=GUI.color;GUI.color=Color.black;GUI.DrawTexture(new Rect(0,0,width,height),Texture2D.whiteTexture);GUI.color=oldColor;
  // The 320x224 film is scaled uniformly and centred. At 1280x720 the scale is 3.214, giving a
  // 1028.6-wide rect at x 125.7.
  if(RashRemaster.Enabled&&AnimatedActors){var scale=Mathf.Min(width/320,height/224);var rect=new Rect((width-320*scale)*.5f,(height-224*scale)*.5f,320*scale,224*scale);
   if(hdBackground&&(Category!=Outcome.Wreck||Variant!=0))GUI.DrawTexture(rect,hdBackground);GUI.DrawTextureWithTexCoords(rect,AnimatedActors,hdAnimation.UV);
   if(hdFrame){GUI.DrawTextureWithTexCoords(new Rect(rect.x,rect.y+16f*scale,rect.width,8*scale),hdFrame,new Rect(0,.89f,1,.08f));GUI.DrawTextureWithTexCoords(new Rect(rect.x,rect.y+184f*scale,rect.width,8*scale),hdFrame,new Rect(0,.04f,1,.08f));}
   GUI.Label(new Rect(rect.x+60f*scale,rect.y+14f*scale,200f*scale,20f*scale),"ROAD RASH 3",new GUIStyle(GUI.skin.label){fontSize=Mathf.Max(15,(int)(10f*scale)),fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter,normal={textColor=new Color(.62f,.61f,.75f)}});}
  else if(CurrentFrame)GUI.DrawTexture(new Rect(0,0,width,height),CurrentFrame);GUI.Label(new Rect(width*.3f,height*.92f,width*.4f,height*.06f),continueHint,new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,fontSize=Mathf.Max(12,(int)(height*.026f)),normal={textColor=Color.white}});}
}
