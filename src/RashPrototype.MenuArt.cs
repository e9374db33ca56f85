using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Kickstand.Menus;

public partial class RashPrototype : MonoBehaviour, ITourMenuState
{
    /// <summary>
    /// Cursor values 3 and above fall back to the home selection. Only options 0 to 2 have
    /// positions in the arrays.
    /// </summary>
    private void ClassicShopSelection() { int option = shopMenu.Cursor < 3 ? shopMenu.Cursor : shopMenu.HomeSelection; if (option > 2) return; float[] x = {9, 112, 221}, y = {126, 139, 126}; Color c = option == 0 ? new Color(.88f,.17f,.06f) : option == 1 ? new Color(.22f,.68f,1) : new Color(.72f,.35f,1);
        // Drawn from outer to inner. At n=5 the halo is 99 wide with alpha .035, and at n=0 it is
        // 89 wide with alpha .11.
        for (int n = 5; n >= 0; n--) { Color halo = c; halo.a = .035f + (5 - n) * .015f; ClassicFill(x[option]-n,y[option]-n*.6f,89+n*2,5+n,halo); }
        ClassicFill(x[option],y[option],89,.8f,c); ClassicFill(x[option]+5,y[option]+3,79,.4f,c);
        float[] roadX={57.5f,160,268}, roadY={112,120,112}; float radius=option==1?58:48;
        // Draws a half-ellipse up to 8 units deep at its centre, one column per unit. For example,
        // radius 58 gives 116 columns. Max(0, ...) keeps rounding from producing a negative square
        // root.
        for (int i=0;i<(int)(radius*2);i++) { float dx=(i-radius)/radius,h=Mathf.Sqrt(Mathf.Max(0,1-dx*dx))*8; Color seam=c; seam.a=.14f; ClassicFill(roadX[option]-radius+i,roadY[option]+h-1.5f,1,3,seam); ClassicFill(roadX[option]-radius+i,roadY[option]+h,1,.6f,c); }
    }
    private void ClassicMainArt() { KickstandBackdrop(true); }
    private void ClassicCard(string title) { KickstandBackdrop(false); ClassicPanel(12,48,296,168,false); ClassicBorder(12,48,296,168,KickRed); ClassicCenter(title,60,true,8f); ClassicFill(24,76,272,.5f,ClassicTan); }
    private void StartCurveLab() { StartSwitchbackTest(true); optionsMenu.Message = "CURVE RADIUS LAB / SAME BIKE PHYSICS"; }
    /// <summary>
    /// Lab distance is measured from travel minus 18, in both the km readout and the approach
    /// countdown. The speed guide is capped at the bike's top speed and scaled by 2.1 into HUD mph.
    /// A grade of 0.05 shows as "+5%".
    /// </summary>
    private void DrawCurveLabHint() { if (screen != GameScreen.Racing) return; RashCurveLab.Bend bend = RashCurveLab.Section(travel); string shape = bend == null ? "FINISH" : bend.name + " / " + (bend.sign>0?"RIGHT":"LEFT") + " / " + bend.radius.ToString("0") + " m / " + bend.angle.ToString("0") + " deg / " + (bend.grade*100).ToString("+0;-0;0") + "%"; string phase = bend == null ? "" : travel - 18 < bend.start ? "APPROACH / " + (bend.start - (travel-18)).ToString("0") + " m to curve" : "IN CURVE"; float limit = RashCornering.ApproachSpeed(travel, speed, RashCourse.Curvature, garage.Stats, 1f); GUI.Box(new Rect(12,80,840,90), "CURVE RADIUS LAB | " + ((travel - 18) / 1000).ToString("0.00") + " / " + RashCurveLab.Data.length.ToString("0.00") + " km | AI: " + garage.Bike.name + " + YOUR UPGRADES\n" + shape + " | " + phase + "\nCorner guide " + (Mathf.Min(garage.Stats.MaxSpeed, limit) * 2.1f).ToString("0") + " HUD mph | graded road / AI: ROAD-WIDTH CORNERING / lean 58 deg", new GUIStyle(GUI.skin.box){fontSize=15,alignment=TextAnchor.MiddleLeft,normal={textColor=new Color(1,.9f,.65f)}}); }
    private void UpdateEnginePresentation()
    {
        RashConceptHud.FinishTier = garage.Bike.category; RashConceptHud.PeakRpm = garage.Bike.peakRpm;
        if (!engineVoice) engineVoice = gameObject.AddComponent<RashEngineVoice>();
        engineVoice.SelectBike(garage.OwnedBike);
        bool racing = screen == GameScreen.Racing && !paused && !pauseControls && race != null;
        bool rolling = racing && race.State == RashRaceState.Phase.Running && race.PlayerDown <= 0;
        bool boost = controls.Held(KeyCode.S);
        // When not rolling, full health (100) is passed in.
        engineVoice.UpdateSputter(rolling ? race.BikeHealth : 100, rolling, boost || controls.Throttle > .1f, Time.unscaledTime);
        // Intro revving uses unscaled time. Otherwise the sound follows scaled time, so it slows
        // with the game clock.
        if (racing && race.State == RashRaceState.Phase.Countdown) engineVoice.Rev(controls.Throttle, Time.unscaledDeltaTime);
        else engineVoice.Motion(speed, garage.Stats, boost, rolling, Time.deltaTime);
        UpdateRivalEnginePresentation(); UpdateTrafficEnginePresentation();
    }
    private void KickstandSurface(float x, float y, float width, float height, float opacity = 1)
    {
        ClassicFill(x, y, width, height, new Color(0.035f, 0.025f, 0.027f, opacity));
        // Graphics.DrawTexture is only valid during Repaint. The plain fill above still runs for
        // every IMGUI event.
        if (Event.current.type != EventType.Repaint) return;
        if (!kickstandAsphalt) kickstandAsphalt = new Material(Resources.Load<Shader>("Remaster/KickstandBrand/Asphalt"));
        kickstandAsphalt.SetFloat("_Opacity", opacity);
        Graphics.DrawTexture(ClassicRect(x, y, width, height), Texture2D.whiteTexture, kickstandAsphalt);
    }
    private void KickstandSlash(float x, float y, float width, float thickness, float angle, Color color)
    {
        // The pivot is in screen space, and the GUI matrix is restored so the rotation does not
        // affect later draws.
        Matrix4x4 before = GUI.matrix; Vector2 pivot = ClassicRect(x, y, 0, 0).position;
        GUIUtility.RotateAroundPivot(angle, pivot); ClassicFill(x, y, width, thickness, color); GUI.matrix = before;
    }
    private void KickstandChecks(float x, float y, float width, float size = 2)
    {
        ClassicFill(x, y, width, size * 2, new Color(0.015f, 0.012f, 0.015f));
        // Columns are ceil(width / size), and the last one is clipped with Min. For example, width
        // 320 at size 2 gives 160 columns. Alternating parity across the two rows makes the
        // checkerboard.
        for (int i = Mathf.CeilToInt(width / size), n = 0; n < i; n++) for (int row = 0; row < 2; row++)
                if ((n + row) % 2 == 0) ClassicFill(x + n * size, y + row * size, Mathf.Min(size, width - n * size), size, KickCream * .72f);
    }
    private void KickstandBackdrop(bool hero, bool showLogo = true)
    {
        KickstandSurface(0, 0, 320, 224);
        for (int i = 0; i < 7; i++) { float x = 12 + i * 43, y = 25 + i % 3 * 17; KickstandSlash(x, y, 58 + i % 2 * 18, .8f + i % 3 * .5f, -22, KickPurple*.65f); KickstandSlash(x+3,y+5,43,.4f,-22,KickRed*.65f); }
        if (hero) { ClassicTexture(ModernTexture("Remaster/KickstandBrand/placeholder-logo"),6,27,308,100,true); KickstandChecks(0,142,320); return; }
        if (showLogo) { ClassicTexture(ModernTexture("Remaster/KickstandBrand/logo"),8,1,130,44,true); KickstandSlash(154,30,146,1.4f,-6,KickPurple); KickstandSlash(161,34,139,.45f,-6,KickRed); }
    }
    private void KickstandChoicePanel(float x, float y, float width, float height, bool selected)
    {
        ClassicFill(x, y, width, height, new Color(0.045f, 0.026f, 0.045f, .98f)); ClassicFill(x, y, width, .45f, selected ? KickYellow : new Color(.3f,.19f,.27f));
        ClassicFill(x, y + height - .55f, width, .55f, selected ? KickRed : Color.black); ClassicFill(x, y, selected ? 1.4f : .45f, height, selected ? KickRed : KickPurple * .5f);
        if (selected) { ClassicFill(x + 1.4f, y + .5f, width - 1.4f, height - 1.2f, new Color(.32f,.065f,.2f,.68f)); ClassicFill(x+width-2,y+1,1,height-2,KickYellow); }
        for (int i = 0; i < 3; i++) ClassicFill(x + width * (.18f + i * .27f), y + height - .7f, 1.3f, .3f, new Color(.02f,.015f,.02f));
    }
    private void DrawMovingMenuSky(Texture art)
    {
        if (Event.current.type != EventType.Repaint || !art) return;
        if (!menuSkyMotion) { menuSkyMotion = new Material(Resources.Load<Shader>("Remaster/LayeredMenus/MenuSky")); menuSkyMotion.SetTexture("_Mask", ModernTexture("Remaster/LayeredMenus/menu_sky_mask")); }
        menuSkyMotion.SetFloat("_Clock", Time.unscaledTime); Graphics.DrawTexture(ClassicRect(0,0,320,224), art, menuSkyMotion);
    }
    private void TrackLabel(string text, Rect rect, float size, Color color, bool title = false)
    {
        GUIStyle s = new GUIStyle(classicStyle) { fontSize = Mathf.RoundToInt(size * classicScale), alignment = TextAnchor.MiddleCenter, wordWrap = false };
        if (title) {
            // Built once from the first OS font found in the list, and destroyed in
            // OnDestroyLayeredMenus.
            if (!trackTitleFont) trackTitleFont = Font.CreateDynamicFontFromOSFont(new[]{"Impact", "Arial Black", "Georgia"}, 96);
            s.font = trackTitleFont;
        }
        // Draw order matters: dark shadow, then four outline offsets, then the soft drop shadow,
        // then the real colour last so it sits on top.
        if (title) { Rect shadow = ClassicRect(rect.x+1f,rect.y+1.5f,rect.width,rect.height); s.normal.textColor = new Color(.08f,.055f,.02f); GUI.Label(shadow,text,s);
            foreach (Vector2 outline in new[]{Vector2.left,Vector2.right,Vector2.up,Vector2.down}) { s.normal.textColor = new Color(.05f,.04f,.025f); GUI.Label(ClassicRect(rect.x+outline.x*.45f,rect.y+outline.y*.45f,rect.width,rect.height),text,s); }
        }
        s.normal.textColor = new Color(0,0,0,.8f); GUI.Label(ClassicRect(rect.x+.35f,rect.y+.45f,rect.width,rect.height),text,s);
        s.normal.textColor = color; GUI.Label(ClassicRect(rect.x,rect.y,rect.width,rect.height),text,s);
    }
    private void DrawLayeredTrack()
    {
        if (!trackLandscape) trackLandscape = new Material(Resources.Load<Shader>("Remaster/LayeredMenus/TrackLandscape"));
        if (Event.current.type == EventType.Repaint) { trackLandscape.SetFloat("_Country", trackIndex); Graphics.DrawTexture(ClassicRect(0,0,320,160), Texture2D.whiteTexture, trackLandscape); }
        string key = RashCountryCatalog.Get(trackIndex).key;
        if (trackIndex != 5) ClassicTexture(ModernTexture("Remaster/BrazilSky/panorama"),0,0,320,104);
        ClassicTexture(ModernTexture("Remaster/Campaign/" + key + "_horizon"),0,37,320,73);
        Color accent = TrackAccents[trackIndex];
        ClassicFill(120,118,3,42,new Color(.15f,.12f,.08f)); ClassicFill(295,118,3,42,new Color(.15f,.12f,.08f));
        ClassicFill(105,8,210,115,new Color(.035f,.043f,.038f)); ClassicBorder(105,8,210,115,KickRed); ClassicFill(108,11,204,109,accent*.68f+new Color(.04f,.04f,.04f,.32f));
        // Built once. The noise only varies alpha (up to .28) over a dark brown, and it tiles by
        // repeat wrap.
        if (!trackBoardGrain) { trackBoardGrain = new Texture2D(128,128,TextureFormat.RGBA32,false){filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Repeat}; Color[] pixels=new Color[128*128]; for(int y=0;y<128;y++) for(int x=0;x<128;x++){float n=Mathf.PerlinNoise(x*.21f,y*.41f);pixels[y*128+x]=new Color(.035f,.025f,.01f,n*.28f);} trackBoardGrain.SetPixels(pixels); trackBoardGrain.Apply(); }
        ClassicTexture(trackBoardGrain,108,11,204,109);
        // Only the top 58% of the horizon art shows on the board.
        GUI.DrawTextureWithTexCoords(ClassicRect(108,11,204,109),ModernTexture("Remaster/Campaign/" + key + "_horizon"), new Rect(0,0,1,.58f), true);
        ClassicFill(108,11,204,109,new Color(.025f,.035f,.025f,.22f)); ClassicFill(116,66,188,44,new Color(.015f,.023f,.018f,.6f));
        ClassicBorder(110,13,200,105,KickPurple); ClassicBorder(112,15,196,101,Color.black);
        // 25 studs spaced 7.8 apart, with the last one at x=301.2.
        for(int i=0;i<25;i++){float x=114+i*7.8f;ClassicFill(x,12,2,.7f,KickYellow);ClassicFill(x,118,2,.7f,KickYellow);}
        KickstandChecks(116,16,188,1.4f);
        TrackLabel(tracks[trackIndex].ToUpperInvariant(),new Rect(116,23,188,33),trackIndex==1?19:trackIndex==6?24:28,ClassicGold,true);
        ClassicFill(121,60,177,.45f,new Color(.82f,.72f,.43f));
        TrackLabel(TrackDescriptions[trackIndex],new Rect(117,67,188,43),6.6f,new Color(.97f,.95f,.85f));
        for(int i=0;i<12;i++){float h=Mathf.Sin(i/11f*Mathf.PI);ClassicFill(69+i*.19f,18,.22f,132,new Color(.19f+h*.48f,.22f+h*.48f,.23f+h*.48f));}
        ClassicFill(68.7f,17,2.8f,1.5f,new Color(.79f,.78f,.65f)); ClassicFill(68.9f,16.5f,2.4f,.5f,new Color(.94f,.91f,.78f));
        ClassicFill(67.8f,20,.16f,121,new Color(.75f,.69f,.48f));
        ClassicFill(68f,28,3.6f,.5f,new Color(.57f,.57f,.5f)); ClassicFill(68f,49,3.6f,.5f,new Color(.57f,.57f,.5f));
        ClassicFill(67.5f,145,5.2f,6,new Color(.27f,.29f,.28f)); ClassicFill(66,151,8,1.4f,new Color(.44f,.45f,.42f));
        ClassicWavingFlag();
        ClassicFill(22,133,1.6f,25,new Color(.23f,.24f,.22f)); ClassicFill(43,133,1.6f,25,new Color(.23f,.24f,.22f));
        ClassicFill(9,91,46,47,new Color(.15f,.17f,.18f)); ClassicFill(10,92,44,45,new Color(.83f,.83f,.74f)); ClassicBorder(10,92,44,45,new Color(.45f,.45f,.4f));
        TrackLabel("LEVEL",new Rect(12,94,40,11),8f,Color.black); ClassicLevelNumber(15,108,34,26,true);
        ClassicFill(47,153,36,1.2f,new Color(0,0,0,.3f)); ClassicFill(46,154,38,.6f,new Color(0,0,0,.15f)); ClassicFill(99,139,14,.8f,new Color(0,0,0,.2f));
        if (!menuBikePaint) menuBikePaint = new Material(Resources.Load<Shader>("Remaster/LayeredMenus/MenuBike"));
        // Indexed by trackIndex, so only indices 0 to 6 are valid, as with TrackAccents and
        // TrackDescriptions.
        Color[] colors = { new Color(.12f,.58f,.12f), new Color(.12f,.24f,.7f), new Color(.67f,.1f,.1f), new Color(.18f,.58f,.14f), new Color(.6f,.49f,.12f), new Color(.67f,.1f,.1f), new Color(.1f,.24f,.7f) };
        if (Event.current.type == EventType.Repaint) { menuBikePaint.SetColor("_Accent", colors[trackIndex]); Graphics.DrawTexture(ClassicRect(37,77,88,80),ModernTexture("Remaster/LayeredMenus/complete_bike"),menuBikePaint); }
    }
    private void DrawUpgradeHighlight()
    {
        if (!upgradeHighlight) upgradeHighlight = new Material(Resources.Load<Shader>("Remaster/LayeredMenus/UpgradeHighlight"));
        // Cursor 0 to 3 picks a part to highlight. Any other cursor value sends -1.
        if (Event.current.type == EventType.Repaint) { upgradeHighlight.SetFloat("_Part", shopMenu.Cursor < 4 ? shopMenu.Cursor : -1); Graphics.DrawTexture(ClassicRect(0,0,320,144),ModernTexture("Remaster/ClassicFeel/Shop/upgrades"),upgradeHighlight); }
    }
    /// <summary>
    /// Covers only objects created in this file. Textures cached by ModernTexture are not destroyed
    /// here.
    /// </summary>
    private void OnDestroyLayeredMenus()
    {
        if (kickstandAsphalt) Destroy(kickstandAsphalt);
        if (menuBikePaint) Destroy(menuBikePaint);
        if (upgradeHighlight) Destroy(upgradeHighlight);
        if (trackTitleFont) Destroy(trackTitleFont);
        if (trackBoardGrain) Destroy(trackBoardGrain);
        if (menuSkyMotion) Destroy(menuSkyMotion);
        if (trackLandscape) Destroy(trackLandscape);
    }
    private void UpdateColorPreview()
    {
        // Outside the rider and bike colour pages, or with the studio preview active, the preview
        // is torn down and never rendered.
        if (!RashRemaster.Enabled || StudioPaintPreview || screen != GameScreen.Options || (optionsMenu.Page != RashOptions.View.RiderColor && optionsMenu.Page != RashOptions.View.BikeColor)) { if (colorPreviewCamera) DisposeColorPreview(); return; }
        int bike = TrackShopVisual(garage.OwnedBike);
        // A different bike model needs a fresh rig, because the RiderView is built for one model.
        if (colorPreviewModel == null || colorPreviewModel.BikeModel != bike) { DisposeColorPreview(); CreateColorPreview(bike); }
        else if (colorPreviewImage.IsCreated() && previewBikeColor == playerProfile.bikeColor && previewSuitColor == playerProfile.riderColor && previewOutfit == trackOutfit) return;
        // The model is shown only for this one render, and the active render target is put back in
        // the finally block even if colouring or rendering throws.
        colorPreviewModel.Root.gameObject.SetActive(true); RenderTexture previous = RenderTexture.active;
        // The cached colours and outfit are only recorded after a successful render, so a throw
        // here leaves them stale and the next call tries again.
        try { ApplyPlayerColors(colorPreviewModel); colorPreviewCamera.Render(); previewBikeColor = playerProfile.bikeColor; previewSuitColor = playerProfile.riderColor; previewOutfit = trackOutfit; }
        finally { RenderTexture.active = previous; colorPreviewModel.Root.gameObject.SetActive(false); }
    }
    private void CreateColorPreview(int bike)
    {
        // Keep the off-track preview bike invisible to the course light.
        if (courseSun) courseSun.cullingMask &= ~(1 << 30);
        if (trackRiderAssets == null) trackRiderAssets = new RiderAssets();
        colorPreviewModel = new RiderView(trackRiderAssets, "Player color preview", true, false, bike, true, true);
        // Sampling the rest clip at time 0 gives the preview a fixed mounted pose.
        Transform root = colorPreviewModel.Root; root.position = new Vector3(512, 512, 512); colorPreviewModel.Sample(trackRiderAssets.MountedRestClip, 0, false);
        // Every child, inactive ones included, goes on layer 30. The preview camera and light see
        // only that layer, and the course sun was told to skip it.
        foreach (Transform child in root.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = 30;
        GameObject cameraObject = new GameObject("Color preview camera"); cameraObject.transform.SetParent(root, false);
        // LookAt takes a world point, so the local target at seat height is converted through the
        // root first.
        Vector3 target = new Vector3(0, .84f, 0); cameraObject.transform.localPosition = target + new Vector3(3.5f, 1.15f, 2.2f); cameraObject.transform.LookAt(root.TransformPoint(target));
        // The camera is disabled so it draws only when UpdateColorPreview calls Render, not every
        // frame.
        colorPreviewCamera = cameraObject.AddComponent<Camera>(); colorPreviewCamera.enabled = false; colorPreviewCamera.orthographic = true; colorPreviewCamera.orthographicSize = 1.05f;
        colorPreviewCamera.clearFlags = CameraClearFlags.SolidColor; colorPreviewCamera.backgroundColor = new Color(.22f,.23f,.25f); colorPreviewCamera.cullingMask = 1 << 30;
        // The camera sits about 4.3 units from its target (3.5, 1.15, 2.2 offset), so a far plane
        // of 9 covers the whole bike. Mipmaps keep the 960x768 image smooth when drawn smaller.
        colorPreviewCamera.nearClipPlane = .1f; colorPreviewCamera.farClipPlane = 9; colorPreviewImage = new RenderTexture(960, 768, 24) { name = "Player color preview", filterMode = FilterMode.Trilinear, useMipMap = true, autoGenerateMips = true };
        colorPreviewCamera.targetTexture = colorPreviewImage;
        Light light = new GameObject("Color preview light").AddComponent<Light>(); light.transform.SetParent(root, false); light.transform.localRotation = Quaternion.LookRotation(new Vector3(-1,-1,-.5f)); light.type = LightType.Directional; light.cullingMask = 1 << 30; light.intensity = 1.2f;
    }
    private void DisposeColorPreview()
    {
        // The target texture is detached before the texture is released below. The camera object
        // itself is not destroyed here.
        if (colorPreviewCamera) colorPreviewCamera.targetTexture = null; colorPreviewCamera = null;
        colorPreviewModel?.Destroy(); colorPreviewModel = null;
        if (colorPreviewImage) { colorPreviewImage.Release(); Destroy(colorPreviewImage); colorPreviewImage = null; }
    }
    private Texture2D ModernTexture(string path)
    {
        // Null results from Resources.Load are cached too, so a missing path is looked up only
        // once and keeps returning null afterwards.
        if (!modernTextures.TryGetValue(path, out Texture2D texture)) texture = modernTextures[path] = Resources.Load<Texture2D>(path);
        return texture;
    }
    /// <summary>
    /// GUI.color is restored so the tint does not leak into later draws.
    /// </summary>
    private static void ModernFill(Rect r, Color c) { Color o = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = o; }
    private static void ModernBox(Rect r)
    {
        ModernFill(r, ModernEdge); ModernFill(new Rect(r.x+1,r.y+1,r.width-2,r.height-2), ModernInk);
        ModernFill(new Rect(r.x+8,r.y+5,r.width-16,2), new Color(.5f,.65f,.62f,.3f));
    }
    private static void ModernText(Rect r, string text, int size = 22, Color? color = null, TextAnchor align = TextAnchor.MiddleLeft) { GUIStyle style = new GUIStyle(GUI.skin.label){fontSize=size,fontStyle=FontStyle.Bold,wordWrap=true,alignment=align}; style.normal.textColor=color ?? new Color(.91f,.91f,.85f); GUI.Label(r,text,style); }
    /// <summary>
    /// The click area is an invisible button laid over what has already been drawn, so the label
    /// stays visible.
    /// </summary>
    private static bool ModernButton(Rect r, string text, bool selected = false) { ModernBox(r); if(selected){ModernFill(new Rect(r.x,r.y,5,r.height),ModernGold);ModernFill(new Rect(r.x+5,r.y+1,r.width-6,r.height-2),new Color(.34f,.26f,.12f,.45f));} ModernText(new Rect(r.x+18,r.y,r.width-30,r.height),text,21,selected?ModernGold:(Color?)null); return GUI.Button(r,GUIContent.none,GUIStyle.none); }
    private void ModernMainChoice(int index)
    {
        menuIndex = index;
        switch ((TourAction)index)
        {
            case TourAction.StartRace: QueueCourseLoad(StartRace); break;
            case TourAction.BikeShop: shopMenu.Open(); screen = GameScreen.BikeShop; break;
            case TourAction.SelectTrack:
                // A locked track is swapped for the campaign's first unqualified one before the
                // board opens.
                if (!RashCampaignProgress.Available(trackIndex, level)) trackIndex = campaign.FirstUnqualified(level);
                screen = GameScreen.TrackSelect; break;
            case TourAction.GameOptions: devOptionsFromRace = false; optionsMenu.Open(); screen = GameScreen.Options; break;
        }
    }
}
