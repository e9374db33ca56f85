using Kickstand.Menus;
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Profiling;

public partial class RashPrototype : MonoBehaviour, ITourMenuState
{
void ResetRace(){
ResetRockChips();
ResetBirdPass();
coastingLast.Clear();
vehicleHudLocked=null;vehicleHudUntil=0;
ClearFatalBridgeFall();
ClearWaterPresentation();
// The theme is reapplied only when the loaded country or level differs from the selection.
if(RashCourse.CountryIndex!=trackIndex||RashCourse.Level!=level)ApplyTrackTheme();
ResetBugSwarms();
if(finishScene)finishScene.Clear();
finishDelay=0;finishRecorded=false;
raceTrackIndex=trackIndex;nextRaceIndex=trackIndex;
var policeCover=policeBike.GetComponent<RashPoliceCover>();
// The component is added only once, so repeated resets reuse the same cover.
if(!policeCover)policeCover=policeBike.gameObject.AddComponent<RashPoliceCover>();
policeCover.BeginCourse(GetComponent<RashHdPresentation>());
// race.PlayerDistance is read each time the delegate runs. A failed TryPlace yields null rather
// than a position.
police.ConcealedPatrolPlacement=(requested,side)=>policeCover.TryPlace(requested,side,race.PlayerDistance,out UnityEngine.Vector2 placed)?placed:(UnityEngine.Vector2?)null;
police.ConfigureEncounters(new float[0],0);police.ConfigureCoursePatrol(trackIndex,RashCourse.FinishDistance);police.SetStageLevel(level);police.Reset();
police.Rider.Name=RashCampaignRules.Get(level).police.name;policeFallsSeen=0;
policeVehicles.Reset(trackIndex,level,RashCourse.UnitsPerNative,RashCourse.Data.nativeStart);ResetSupportingPolice();
oilCans.Reset();UpdateOilVisuals();
haptics.Stop();hapticBumps=0;hapticFalls=0;
// Travel starts at 18, and the HUD subtracts 18, so distance shows 0 at the start. raceId uses the
// "N" format: 32 hex digits with no hyphens.
speed=0;travel=RashRaceState.StartDistance;lateral=0;hits=0;misses=0;raceId=Guid.NewGuid().ToString("N");
nitro.Reset(garage.Stats.Nitro);playerHornCooldown=0;controllerLights.Reset();exitPrompt.Close();
// A positive dev level override takes precedence over the campaign level. CurveLabBike stays null
// unless the curve lab is active.
if(race!=null){race.SetStageLevel(devRaceLevelOverride>0?devRaceLevelOverride:level);race.CurveLabBike=RashCurveLab.Active?RashBikeCatalog.Build(garage.OwnedBike,garage.Upgrades):null;race.BikeCrashDamageScale=garage.CrashDamageScale;race.LifetimeStats=playerProfile.stats;}
ResetBackgroundHelicopter();
traffic.Reset();trafficHorns.Reset();UpdateTrafficVisuals();crossTraffic.Reset();UpdateCrossTrafficVisuals();
policeRamp=playerRamp=false;Array.Clear(rivalRamp,0,rivalRamp.Length);foreach(var o in obstacles)if(o.RampVisual)o.RampVisual.ResetPose();roadActors.Reset();UpdateActorVisuals();
playerJump=policeJump=leanInput=turnHold=lastSteer=laneSteer=laneSteerRate=bankRate=0;playerHazards.Reset();parking=default;handling.Reset(RashCourse.Heading(travel));chaseHeadingReady=false;stabilizedFollow.Reset();foreach(var o in obstacles){o.Broken=false;o.FallTime=0;}playerCrest.Reset();policeCrest.Reset();foreach(var rc in rivalCrests)rc.Reset();playerJumpAudio.Reset();policeJumpAudio.Reset();foreach(var r in rivalJumpAudio)r.Reset();Array.Clear(rivalJump,0,rivalJump.Length);if(vehicleImpactSmoke)vehicleImpactSmoke.ResetPuffs();if(tireSmoke)tireSmoke.ResetPuffs();ResetRivalCornerSmoke();if(offroadSpray)offroadSpray.ResetSpray();
elapsed=0;goBanner=0;paused=pauseOverlayHidden=pauseControls=false;pauseIndex=0;pauseOptionsIndex=0;pauseOptionsPage=0;weaponPreparing=false;pendingAttack=null;impactDelay=attackTime=0;weaponEventSeen=0;attackFeedbackTime=0;lastAttack="";gridWheelieArmed=launchWheelie=false;wheelieAmount=0;playerWheelie=default;playerJumpBoost=0;playerVault=default;if(originalArt)originalArt.SetLaunchWheelie(0);if(originalArt)originalArt.ResetRiderAnimation();if(rider&&roadCamera){rider.position=RoadPoint(travel,lateral);rider.rotation=Quaternion.Euler(0,RashCourse.Heading(travel),0);UpdateChaseCamera();}UpdateOpponentVisuals();UpdatePoliceVisuals();if(originalArt&&rider)originalArt.SetBikeHitFlash(rider,0);if(originalArt&&rider)originalArt.SetBikeDown(rider,false,0);if(originalArt&&rider)originalArt.SetBikeWeapon(rider,RashWeapon.None);if(recoveryVisual)recoveryVisual.Present(race);if(sound)sound.ResetEffects(race);
}
/// <summary>
/// The font scales by the smaller of width/1000 and height/660, with a minimum of 11. At 1920x1080,
/// size 18 becomes 29; at 800x600, size 12 becomes 11. Each call builds a new style.
/// </summary>
GUIStyle RetroStyle(int size,Color col,bool bold=true){return new GUIStyle(GUI.skin.label){fontSize=Mathf.Max(11,Mathf.RoundToInt(size*Mathf.Min(Screen.width/1000f,Screen.height/660f))),fontStyle=bold?FontStyle.Bold:FontStyle.Normal,normal={textColor=col},alignment=TextAnchor.MiddleCenter};}
/// <summary>
/// GUI.color is restored so the tint does not leak into later draws.
/// </summary>
void Panel(Rect r,Color c){var old=GUI.color;GUI.color=c;GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=old;}
void RetroText(Rect r,string value,int size,Color color){GUI.Label(r,value,RetroStyle(size,color));}
void OnGUI()
{
using(RashPerformanceAudit.Measure(RashPerformanceAudit.Area.Gui))OnGuiAuditedCore();
}
void OnGuiAuditedCore()
{
// Shortcuts are consumed before the ready check, so they still work while a course loads.
RashDisplay.ConsumeGuiShortcut(Event.current);
if(!worldReady||courseLoading)return;
Rect viewport=RashDisplay.Viewport(Screen.width,Screen.height);
// Coordinates inside the group are relative to the viewport. The finally block keeps Begin and
// EndGroup balanced if a draw throws.
GUI.BeginGroup(viewport);
try{
DrawRockChips(viewport.width,viewport.height);
DrawBirdSplat(viewport.width,viewport.height);
DrawBugMarks(viewport.width,viewport.height);
DrawInterface(viewport.width,viewport.height);
DrawDevOverlay(viewport.width,viewport.height);
DrawNowPlaying(viewport.width,viewport.height);
DrawSwitchbackHint();
DrawIsleOfManHint();
DrawCameraModeNotice();
DrawTrackSetup(viewport.width);
if(simulationSpeedNotice>0)GUI.Label(new Rect(12,200,560,36),"SIMULATION: "+RashDevTools.SimulationLabel+" / F6 TO TOGGLE",new GUIStyle(GUI.skin.label){fontSize=20,fontStyle=FontStyle.Bold,normal={textColor=Color.yellow}});
}
finally{GUI.EndGroup();}
}
/// <summary>
/// Windscreen splats from the gnat swarms, drawn like the rock chips. A mark's position is a
/// fraction of the view and its size a fraction of the view height. The sheet holds square splat
/// variants side by side.
/// </summary>
void DrawBugMarks(float width,float height)
{
if(markCount<=0||!bugMarksSheet||!RashRemaster.Enabled||devFreeCamera||controls.SetupActive||
((screen!=GameScreen.Racing&&screen!=GameScreen.FinishRollout)||Event.current.type!=EventType.Repaint))return;
int variants=Mathf.Max(1,bugMarksSheet.width/Mathf.Max(1,bugMarksSheet.height));
for(int i=0;i<Mathf.Min(markCount,bugMarks.Length);i++){var mark=bugMarks[i];float side=height*mark.size;
GUI.DrawTextureWithTexCoords(new Rect(mark.position.x*width-side/2f,mark.position.y*height-side/2f,side,side),bugMarksSheet,new Rect((float)(mark.variant%variants)/variants,0f,1f/variants,1f));}
}
/// <summary>
/// PERFORMANCE INFO (F10 or the developer page). The frame time is smoothed on repaints; engine
/// frame timings are sampled twice a second and read as unavailable when none are reported.
/// </summary>
void DrawDevOverlay(float width,float height)
{
if(!RashDevTools.PerformanceInfo)return;
if(Event.current.type==EventType.Repaint){
devSmoothedFrame=devSmoothedFrame<=0?Time.unscaledDeltaTime:Mathf.Lerp(devSmoothedFrame,Time.unscaledDeltaTime,.1f);
if(Time.unscaledTime>=devTimingAt){devTimingAt=Time.unscaledTime+.5f;FrameTimingManager.CaptureFrameTimings();
if(FrameTimingManager.GetLatestTimings(1,devTimings)>0){var t=devTimings[0];devCpu=t.cpuFrameTime;devGpu=t.gpuFrameTime;devBusy=t.cpuMainThreadFrameTime;devWait=t.cpuMainThreadPresentWaitTime;}
else devCpu=devGpu=devBusy=devWait=0;}
}
if(devText==null)devText=new GUIStyle(GUI.skin.label){fontSize=14,fontStyle=FontStyle.Bold,normal={textColor=Color.white}};
string timing=devCpu>0?string.Format("CPU {0:0.0} MS  MAIN {1:0.0}  WAIT {2:0.0}  GPU {3}",devCpu,devBusy,devWait,devGpu>0?devGpu.ToString("0.0")+" MS":"N/A"):"FRAME TIMING: N/A";
string text=string.Format("FPS {0:0}  FRAME {1:0.0} MS\n{2}\nSIMULATION {3}  3D VEHICLES {4}  3D SCENERY {5}\nF10 TO HIDE",devSmoothedFrame>0?1f/devSmoothedFrame:0,devSmoothedFrame*1000f,timing,RashDevTools.SimulationLabel,RashRoadster3D.Enabled?"ON":"OFF",RashBrazilScenery3D.Enabled?"ON":"OFF");
Panel(new Rect(width-430,8,422,86),new Color(0,0,0,.6f));
GUI.Label(new Rect(width-422,12,410,78),text,devText);
}
/// <summary>
/// On the Isle of Man the hint names the place the rider is passing, from the route's location
/// landmarks, and the miles left.
/// </summary>
void DrawIsleOfManHint()
{
if(!KickstandIsleOfMan.IsActive||screen!=GameScreen.Racing)return;
GUI.Box(new Rect(12f,80f,540f,30f),"ISLE OF MAN  |  "+KickstandIsleOfMan.Location(travel)+"  |  "+Mathf.Max(0f,(RashCourse.FinishDistance-travel)/RashRaceState.UnitsPerMile).ToString("0.00")+" MI TO GO",new GUIStyle(GUI.skin.box){fontSize=15,alignment=TextAnchor.MiddleLeft,normal={textColor=new Color(1f,.9f,.65f)}});
}
/// <summary>
/// Shown for 2.5 s after a camera change. C sets showChaseDistance, and the notice then names the
/// close or far chase distance; otherwise it names the follow mode.
/// </summary>
void DrawCameraModeNotice()
{
if(cameraModeNotice<=0)return;
if(Event.current.type==EventType.Repaint)cameraModeNotice=Mathf.Max(0,cameraModeNotice-Time.unscaledDeltaTime);
string text=showChaseDistance?"CHASE CAMERA: "+(closeChaseCamera?"CLOSE":"FAR")+(roadCamera&&rider?" ("+Vector3.Distance(roadCamera.transform.position,rider.position).ToString("0.0")+" M)":""):"CHASE CAMERA: "+(StabilizedCamera?"STABILIZED":"CLASSIC");
GUI.Label(new Rect(12,240,560,36),text,new GUIStyle(GUI.skin.label){fontSize=20,fontStyle=FontStyle.Bold,normal={textColor=Color.yellow}});
}
/// <summary>
/// The "FELL OFF BRIDGE" game over: the view darkens from 0.8 s to 2.4 s into the fall while the
/// banner fades in.
/// </summary>
void DrawFatalBridgeFall(float width,float height)
{
if(!fatalBridgeFall)return;
float dark=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.8f,2.4f,fatalBridgeAge));
Panel(new Rect(0,0,width,height),new Color(0,0,0,.85f*dark));
// A dark red band, opaque in the middle and clear at its edges, made once and freed by ClearFatalBridgeFall.
if(!fatalBridgeBanner){fatalBridgeBanner=new Texture2D(1,16){wrapMode=TextureWrapMode.Clamp};for(int y=0;y<16;y++)fatalBridgeBanner.SetPixel(0,y,new Color(.45f,.02f,.02f,Mathf.Sin(Mathf.PI*(y+.5f)/16f)));fatalBridgeBanner.Apply();}
var old=GUI.color;GUI.color=new Color(old.r,old.g,old.b,old.a*dark);GUI.DrawTexture(new Rect(0,height*.4f,width,height*.14f),fatalBridgeBanner);GUI.color=old;
RetroText(new Rect(0,height*.4f,width,height*.14f),"FELL OFF BRIDGE",40,new Color(1f,.85f,.6f,dark));
}
void DrawInterface(float sw,float sh)
{
if(!ShowRaceHud)return;
if(controls.SetupActive){
if(RashRemaster.Enabled){DrawModernControllerSetup(sw,sh);return;}
if(menuGraphics==null)menuGraphics=new RashMenuGraphics();
Panel(new Rect(0,0,sw,sh),Color.black);
GUI.DrawTexture(RashMenuGraphics.Destination(sw,sh),menuGraphics.ControllerSetup(controls.SetupPhase,controls.SetupPrompt,controls.DeviceName));
return;
}
if(screen==GameScreen.FinishScene||screen==GameScreen.LevelClearScene){finishScene.Draw(sw,sh,controls.Prompts.Continue);if(pauseControls)DrawPauseMenu(sw,sh);return;}
if(screen==GameScreen.Racing||screen==GameScreen.FinishRollout){
RashConceptHud.FinishTier=garage.Bike.category;
RashConceptHud.MusicTitle=sound?sound.CurrentMusicTitle:"";
RashConceptHud.HousingColor=playerProfile.bikeColor==0?new Color(0.36f,0.79f,0.06f):RashRiderAppearance.ForPlayer(playerProfile.bikeColor,playerProfile.riderColor).BikeLight;
float panelTop=sh*0.74f;
// A negative id means there is no rival to target.
int closestId=race.ClosestRival(lateral);
var target=closestId<0?null:race.Rivals[closestId];
if(police.Active){
// Squared distances weigh distance and lane offsets equally. Police replace the rival only when
// strictly closer.
float policeScore=new Vector2(police.Rider.Distance-travel,police.Rider.Lane-lateral).sqrMagnitude;
float targetScore=target==null?float.MaxValue:new Vector2(target.Distance-travel,target.Lane-lateral).sqrMagnitude;
if(policeScore<targetScore)target=police.Rider;
}
target=PoliceVehicleHudTarget(target);
if(originalArt.HasHud){
// (travel-18)/1609.344 gives miles, so travel 1627.344 reads as 1.0. Nitro charges are -1 when the
// bike has no nitro. The speed cap rises 12.5% while nitro burns.
originalArt.DrawHud(sw,sh,speed,elapsed,race.Place,race.PlayerHealth,race.BikeHealth,(travel-RashRaceState.StartDistance)/RashRaceState.UnitsPerMile,target,garage.Stats.Nitro>0?nitro.Charges:-1,nitro.Remaining>0,playerProfile.name,garage.Stats.MaxSpeed*(nitro.Remaining>0?1.125f:1));
}else{
Panel(new Rect(0,panelTop,sw,sh-panelTop),new Color(0.02f,0.13f,0.14f,0.97f));
Panel(new Rect(sw*0.27f,panelTop+5,sw*0.46f,sh-panelTop-14),new Color(0.04f,0.22f,0.23f,1));
Panel(new Rect(sw*0.395f,panelTop+16,sw*0.21f,sh*0.16f),new Color(0.01f,0.03f,0.03f,1));
// Speed 40 displays as "084".
RetroText(new Rect(sw*0.405f,panelTop+20,sw*0.19f,sh*0.065f),string.Format("{0:000}",Mathf.RoundToInt(speed*2.1f)),42,Color.green);
RetroText(new Rect(sw*0.41f,panelTop+sh*0.105f,sw*0.18f,sh*0.04f),"MPH",18,Color.white);
RetroText(new Rect(sw*0.015f,panelTop+10,sw*0.30f,sh*0.09f),playerProfile.name,25,Color.white);
RetroText(new Rect(sw*0.70f,panelTop+10,sw*0.28f,sh*0.09f),target==null?"--":target.Name,24,Color.white);
RetroText(new Rect(sw*0.32f,panelTop+10,sw*0.12f,sh*0.06f),race.Place.ToString(),26,Color.white);
RetroText(new Rect(sw*0.32f,panelTop+sh*0.07f,sw*0.12f,sh*0.05f),"PLACE",16,Color.white);
RetroText(new Rect(sw*0.73f,panelTop+sh*0.10f,sw*0.20f,sh*0.05f),target==null?"--":string.Format("DAMAGE {0:0}%",100-target.Health),16,Color.yellow);
RetroText(new Rect(sw*0.015f,panelTop+sh*0.15f,sw*0.25f,sh*0.04f),string.Format("DAMAGE {0:0}%",100-race.PlayerHealth),14,Color.yellow);
// An elapsed time of 75.3 shows "01:15.3".
RetroText(new Rect(sw*0.015f,panelTop+sh*0.10f,sw*0.25f,sh*0.045f),string.Format("{0:00}:{1:00.0}",Mathf.FloorToInt(elapsed/60),elapsed%60),18,Color.green);
}
if(!originalArt.HasHud)RetroText(new Rect(sw*0.02f,sh*0.01f,sw*0.55f,sh*0.055f),string.Format("{0} / 16    {1:0.00} MI TO FINISH",race.Place,race.MilesRemaining),17,Color.white);
Texture2D startPrompt=RaceStartSprite();
// The scale is a whole number of at least 1. At a width of 1592, the sprite draws 8x.
if(startPrompt){float startScale=Mathf.Max(1,Mathf.Round(sw/796f*4f));GUI.DrawTexture(new Rect((sw-startPrompt.width*startScale)*0.5f,sh*0.29f-startPrompt.height*startScale*0.5f,startPrompt.width*startScale,startPrompt.height*startScale),startPrompt);}
Texture2D bannerSprite=FinishStatusBanner();
// Text replaces the banner sprite for a remaster bust.
if(RashRemaster.Enabled&&screen==GameScreen.FinishRollout&&race.GameOverReason=="BUSTED")RetroText(new Rect(sw*0.25f,sh*0.18f,sw*0.50f,sh*0.10f),"BUSTED",46,new Color(1f,0.27f,0.06f));
// The top sits at about 0.2232 of the height. In the remaster, a bust shows the text from the line
// above instead of the sprite.
if(bannerSprite){if(!RashRemaster.Enabled||race.GameOverReason!="BUSTED"){float bannerScale=sw/320f;GUI.DrawTexture(new Rect((sw-bannerSprite.width*bannerScale)*0.5f,sh*0.6785714f*0.32894737f,bannerSprite.width*bannerScale,bannerSprite.height*bannerScale),bannerSprite);}}
DrawFatalBridgeFall(sw,sh);
if(paused||pauseControls)DrawPauseMenu(sw,sh);
if(!originalArt.HasHud)RetroText(new Rect(0,sh-25,sw,22),"A BRAKE  S ACCELERATE  D ATTACK  ENTER PAUSE  ESC MENU",13,Color.white);
return;
}
// Modern screens, when they draw, replace the classic menus entirely.
if(DrawModernScreens(sw,sh))return;
if(menuGraphics==null)menuGraphics=new RashMenuGraphics();
menuGraphics.SetPrompts(controls.Prompts);
Texture2D menu;
if(screen==GameScreen.Opening)menu=menuGraphics.Opening(OpeningHasContinue,openingIndex,openingMessage,titleIntro?titleIntro.CurrentFrame:null,!titleIntro||titleIntro.MenuReady);
else if(screen==GameScreen.MainMenu&&exitPrompt.Visible)menu=menuGraphics.ExitConfirmation(exitPrompt.Yes);
else if(screen==GameScreen.MainMenu)menu=menuGraphics.Main(tracks[trackIndex],level,cash,menuIndex,menuItems,-1f,playerProfile.name,true,campaign.WorldTourComplete);
else if(screen==GameScreen.TrackSelect)menu=menuGraphics.Track(tracks,trackIndex,level,campaign,-1f);
else if(screen==GameScreen.BikeShop)menu=menuGraphics.Shop(garage,shopMenu,playerProfile.name);
else if(screen==GameScreen.Results)menu=menuGraphics.Results(race,tracks[raceTrackIndex],elapsed,campaign.AdviserGrudge,level,garage.LastReceipt);
else menu=menuGraphics.Options(optionsMenu,playerProfile,garage,inventory,manualSave.Length>0);
Panel(new Rect(0,0,sw,sh),Color.black);
GUI.DrawTexture(RashMenuGraphics.Destination(sw,sh),menu);
// The buttons are invisible hit areas over the texture. There are two when Continue is offered,
// otherwise one.
if(screen==GameScreen.Opening){if(!titleIntro||titleIntro.MenuReady)for(int i=0;i<(OpeningHasContinue?2:1);i++)if(GUI.Button(RashMenuGraphics.OpeningHitRect(i,OpeningHasContinue,RashMenuGraphics.Destination(sw,sh)),GUIContent.none,GUIStyle.none)){openingIndex=i;ActivateOpening();}}
if(pauseControls)DrawPauseMenu(sw,sh);
}
void DrawPauseMenu(float width,float height)
{
if(pauseOverlayHidden)return;
// The remaster, or any options page past the first, uses the modern pause menu.
if(RashRemaster.Enabled||pauseOptionsPage!=0){DrawModernPause(width,height);return;}
if(pauseGraphics==null)pauseGraphics=new RashMenuGraphics();
pauseGraphics.SetPrompts(controls.Prompts);
Panel(new Rect(0,0,width,height),new Color(0,0,0,0.65f));
Rect destination=RashMenuGraphics.Destination(width,height);
GUI.DrawTexture(destination,pauseGraphics.Pause(pauseIndex,pauseControls,pauseItems));
// Mouse choices are ignored while the pause controls view is open.
if(!pauseControls)for(int i=0;i<pauseItems.Length;i++)if(GUI.Button(RashMenuGraphics.PauseHitRect(i,destination),GUIContent.none,GUIStyle.none))ActivatePauseChoice(i);
}
/// <summary>
/// Haptics are released whenever the game loses focus or is suspended.
/// </summary>
void OnApplicationFocus(bool focused){controllerFocused=focused;if(!focused){CancelRenderBenchmark();haptics.Release();}}
void OnApplicationPause(bool suspended){controllerSuspended=suspended;if(suspended)haptics.Release();}
void OnDisable()
{
 CancelRenderBenchmark();
 ReleaseDevSimulationClock();
 haptics.Release();
}
void OnDestroy()
{
foreach(var frame in gnatFrames)if(frame) Destroy(frame);
ReleaseBirdFrames();
DisposeTrackRacePreview();
if(sparkMaterial)Destroy(sparkMaterial);
CancelRenderBenchmark();
ClearFatalBridgeFall();
ReleaseDevSimulationClock();
OnDestroyLayeredMenus();
DisposeColorPreview();
modernPreview?.Dispose();
if(classicFont)Destroy(classicFont);
PersistPlayer();
haptics.Release();
if(oilCanSprite)Destroy(oilCanSprite);
if(oilSlickSprite)Destroy(oilSlickSprite);
if(menuGraphics!=null)menuGraphics.Dispose();
if(pauseGraphics!=null)pauseGraphics.Dispose();
// Frame rate settings are restored only if this object changed them.
if(ownsFrameRate){QualitySettings.vSyncCount=previousVSyncCount;Application.targetFrameRate=previousTargetFrameRate;}
// Render textures are released before they are destroyed.
if(lowRes!=null){lowRes.Release();Destroy(lowRes);}
if(rearView!=null){rearView.Release();Destroy(rearView);}
if(rightRearView!=null){rightRearView.Release();Destroy(rightRearView);}
}
/// <summary>
/// Ends a bridge fall and its presentation: the rider's drop pose and the banner texture.
/// </summary>
void ClearFatalBridgeFall()
{
fatalBridgeFall=false;fatalBridgeAge=0;fatalBridgeSide=0;
if(recoveryVisual)recoveryVisual.SetBridgeFall(0,0);
if(fatalBridgeBanner){Destroy(fatalBridgeBanner);fatalBridgeBanner=null;}
}
/// <summary>
/// Gives back the time scale and fixed step that UpdateDevSimulationClock took over.
/// </summary>
void ReleaseDevSimulationClock()
{
if(!devClockCaptured)return;
Time.timeScale=devClockOriginalScale;Time.fixedDeltaTime=devClockFixedStep;devClockCaptured=false;
}
void ResetBackgroundHelicopter()
{
if(flybyAircraft)Destroy(flybyAircraft.gameObject);
flybyAircraft=null;flybyPieces.Clear();
// The ratio falls in [0.18, 0.66). With a FinishDistance of 10000 and a ratio of 0.5, the trigger
// is at 5000. The trigger is set even when no helicopter spawns.
float ratio=0.18f+0.48f*(float)flybyRandom.NextDouble();
flightTrigger=RashCourse.FinishDistance*ratio;
// No helicopter without a course world, and one run in three skips it anyway.
if(!courseWorld||flybyRandom.Next(3)==0)return;
// The crossing point is 410 units past the trigger, clamped so it never passes the finish.
float turnDistance=Mathf.Min(flightTrigger+410f,RashCourse.FinishDistance);
Vector3 roadPoint=RashCourse.Point(turnDistance,0);
Vector3 across=Quaternion.Euler(0,RashCourse.Heading(turnDistance),0)*Vector3.right;
if(flybyRandom.Next(2)==0)across=-across;
flightStart=roadPoint-across*220f;flightEnd=roadPoint+across*220f;
// The corridor is flat in y and grows by 24 in total on x and z, so each side gains 12.
var corridor=new Bounds(flightStart,Vector3.zero);corridor.Encapsulate(flightEnd);corridor.Expand(new Vector3(24,0,24));
float railHeight=roadPoint.y+65f;
// Includes inactive renderers. Any renderer whose box overlaps the corridor on x and z lifts the
// flight to 18 units above its top.
foreach(var scenery in courseWorld.GetComponentsInChildren<Renderer>(true)){var box=scenery.bounds;if(box.max.x>=corridor.min.x&&box.min.x<=corridor.max.x&&box.max.z>=corridor.min.z&&box.min.z<=corridor.max.z)railHeight=Mathf.Max(railHeight,box.max.y+18f);}
// Helicopters that would need to fly more than 190 units above the road are dropped for this run.
if(railHeight>roadPoint.y+190f)return;
flightStart.y=flightEnd.y=railHeight;
// A capsule of radius 12 along the path must be free of non-trigger colliders, or there is no
// flight.
if(Physics.CheckCapsule(flightStart,flightEnd,12f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore))return;
flybyAircraft=new GameObject("Background helicopter").transform;
flybyAircraft.SetParent(courseWorld,false);
flybyAircraft.SetPositionAndRotation(flightStart,Quaternion.LookRotation(across));
RashFleet3D.Park("Helicopter_1A",flybyAircraft,Vector3.zero,flybyPieces);
foreach(var piece in flybyPieces){
if(piece.name=="Main_Rotor")mainFlightRotor=piece.transform;
if(piece.name=="Tail_Rotor")tailFlightRotor=piece.transform;
}
flightTime=0;if(flybyFade==null)flybyFade=new MaterialPropertyBlock();flybyAircraft.gameObject.SetActive(false);
}
void StepBackgroundHelicopter(float dt)
{
// Nothing moves before the trigger distance or on frames with zero delta time.
if(!flybyAircraft||travel<flightTrigger||dt<=0)return;
if(!flybyAircraft.gameObject.activeSelf){
// Colliders are checked again on first appearance. If the path is now blocked, the helicopter is
// discarded for the rest of the run.
if(Physics.CheckCapsule(flightStart,flightEnd,12f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore)){Destroy(flybyAircraft.gameObject);flybyAircraft=null;flybyPieces.Clear();return;}
flybyAircraft.gameObject.SetActive(true);
}
flightTime+=dt;
if(flightTime>=BackgroundFlightDuration){Destroy(flybyAircraft.gameObject);flybyAircraft=null;flybyPieces.Clear();return;}
flybyAircraft.position=Vector3.Lerp(flightStart,flightEnd,flightTime/BackgroundFlightDuration);
if(mainFlightRotor)mainFlightRotor.localRotation=Quaternion.AngleAxis(flightTime*1400,Vector3.up);
if(tailFlightRotor)tailFlightRotor.localRotation=Quaternion.AngleAxis(flightTime*2400,Vector3.right);
flybyFade.SetFloat("_Opacity",Mathf.Clamp01(Mathf.Min(flightTime,BackgroundFlightDuration-flightTime)));foreach(var piece in flybyPieces)piece.SetPropertyBlock(flybyFade);
}
void UpdateRivalEnginePresentation()
{
bool active=screen==GameScreen.Racing&&!paused&&!pauseControls&&race!=null&&(race.State==RashRaceState.Phase.Running||race.State==RashRaceState.Phase.Countdown);
// Created once and lazily, only after an engine loop clip exists.
if(!rivalEngineVoices&&active&&engineVoice&&engineVoice.LoopClip){rivalEngineVoices=gameObject.AddComponent<RashRivalEngineVoices>();rivalEngineVoices.Initialize(engineVoice.LoopClip);}
// Step runs every frame with the active flag, including inactive ones.
if(rivalEngineVoices)rivalEngineVoices.Step(Time.unscaledDeltaTime,active,race,rider.position,rider.forward,garage.Stats.MaxSpeed,police,engineVoice,garage.OwnedBike);
}
void UpdateTrafficEnginePresentation()
{bool active=screen==GameScreen.Racing&&!paused&&!pauseControls&&race!=null&&(race.State==RashRaceState.Phase.Countdown||race.State==RashRaceState.Phase.Running);
if(!trafficEngineVoices&&active){trafficEngineVoices=gameObject.AddComponent<RashTrafficEngineVoices>();trafficEngineVoices.Initialize();}
if(!trafficEngineVoices)return;
// Velocities are multiplied by the simulation speed.
trafficEngineVoices.BeginFrame(rider.position);float scale=RashDevTools.SimulationMultiplier;
if(active){
foreach(var car in traffic.Cars){
// Direction comes from the road tangent over one unit. Voices sit 0.6 above the road.
trafficEngineVoices.Observe(car,car.NativeType,false,RashCourse.Point(car.Distance,car.Lane)+Vector3.up*0.6f,(RashCourse.Point(car.Distance+1,0)-RashCourse.Point(car.Distance,0)).normalized*car.Speed*scale,car.Speed);
}
foreach(var car in crossTraffic.Cars){if(!car.Active)continue;
// Cross traffic moves across lanes at 12 per second in its direction. Wrecked cars report zero
// speed.
trafficEngineVoices.Observe(car,car.NativeType,false,RashCourse.Point(car.Distance,car.Lane)+Vector3.up*0.6f,(RashCourse.Point(car.Distance,car.Lane+1)-RashCourse.Point(car.Distance,car.Lane)).normalized*(car.Wrecked?0:car.Direction*RashTraffic.CruiseSpeed)*scale,car.Wrecked?0:RashTraffic.CruiseSpeed);
}
ObservePoliceEngine(policeVehicles,scale);
foreach(var unit in supportingPolice)ObservePoliceEngine(unit,scale);
}
// EndFrame pairs with BeginFrame even on inactive frames.
trafficEngineVoices.EndFrame(Time.unscaledDeltaTime,active,rider.forward,rider.forward*speed*scale);
}
void ObservePoliceEngine(RashPoliceVehicles unit,float rate)
{if(!unit.GroundVehicleActive)return;var car=unit.Car;
// Heading combines the road direction with the unit's own yaw.
Vector3 ahead=Quaternion.Euler(0,RashCourse.Heading(car.Distance)+unit.DriveYaw,0)*Vector3.forward;
trafficEngineVoices.Observe(car,unit.Type,true,RashCourse.Point(car.Distance,car.Lane)+Vector3.up*0.6f,ahead*car.Speed*rate,car.Speed);
}
}
