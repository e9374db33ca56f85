using System.Text;
using Kickstand.Menus;
using UnityEngine;
using UnityEngine.UI;

public partial class RashPrototype : MonoBehaviour, ITourMenuState {
    static GameObject Block(string name, PrimitiveType type, Vector3 pos, Vector3 scale, Material mat) {
        GameObject o = GameObject.CreatePrimitive(type);
        o.name = name; o.transform.position = pos; o.transform.localScale = scale;
        o.GetComponent<Renderer>().sharedMaterial = mat;
        // Decorative primitives must not collide, so the collider is removed. Destroy is deferred
        // to the end of the frame, so the object still holds it until then.
        Collider c = o.GetComponent<Collider>(); if (c) Destroy(c);
        return o;
    }

    static void Part(Transform parent, string name, PrimitiveType type, Vector3 local, Vector3 size, Material mat) {
        GameObject p = Block(name, type, Vector3.zero, size, mat);
        // Passing false keeps the given size as the local scale under the parent instead of
        // compensating for the parent's transform.
        p.transform.SetParent(parent, false);
        p.transform.localPosition = local;
    }

    void ApplyGraphicsSettings() {
        ApplyFrameRate();
        // Only the remastered path follows the settings' world size. The original path keeps a
        // fixed size and is never rebuilt here.
        if (!RashRemaster.Enabled || !lowRes) return;
        if (
            lowRes.width != RashGraphicsSettings.WorldWidth
            || lowRes.height != RashGraphicsSettings.WorldHeight
            || lowRes.antiAliasing != RashGraphicsSettings.WorldSamples
        ) {
            SetResolution();
        }
    }

    void SetResolution() {
        // Detach the camera before releasing, so it never renders into a released texture.
        if (lowRes != null) {
            roadCamera.targetTexture = null;
            lowRes.Release(); Destroy(lowRes);
        }
        bool originalHud = originalArt && originalArt.HasHud && ShowRaceHud;
        // 304 is 448 * 19/28, the height left once the anchor below gives the bottom 9/28 to the
        // HUD underlay. Keep the two values in step so world pixels stay square.
        int originalHeight = originalHud ? 304 : 448;
        lowRes = new RenderTexture(
            RashRemaster.Enabled ? RashGraphicsSettings.WorldWidth : 796,
            RashRemaster.Enabled ? RashGraphicsSettings.WorldHeight : originalHeight,
            16,
            RenderTextureFormat.ARGB32
        );
        lowRes.filterMode = RashRemaster.Enabled ? FilterMode.Bilinear : FilterMode.Point;
        lowRes.antiAliasing = RashRemaster.Enabled ? RashGraphicsSettings.WorldSamples : 1;
        lowRes.Create();
        int viewWidth = RashRemaster.Enabled ? 256 : 128;
        int viewHeight = RashRemaster.Enabled ? 128 : 48;
        // The mirrors are rebuilt only when their width changes between 256 and 128. The right
        // mirror is always rebuilt together with the left one, at the same size.
        if (rearCamera && rearView && rearView.width != viewWidth) {
            rearCamera.targetTexture = null;
            rearView.Release(); Destroy(rearView);
            rearView = new RenderTexture(viewWidth, viewHeight, 16) {
                filterMode = RashRemaster.Enabled ? FilterMode.Bilinear : FilterMode.Point
            };
            rearView.Create(); rearCamera.targetTexture = rearView;
            originalArt.RearView = rearView;
            rightRearCamera.targetTexture = null;
            rightRearView.Release(); Destroy(rightRearView);
            rightRearView = new RenderTexture(viewWidth, viewHeight, 16) {
                filterMode = RashRemaster.Enabled ? FilterMode.Bilinear : FilterMode.Point
            };
            rightRearView.Create(); rightRearCamera.targetTexture = rightRearView;
            originalArt.RightRearView = rightRearView;
        }
        roadCamera.targetTexture = lowRes;
        pixelScreen.texture = lowRes;
        // The underlay is added once and reused on later resolution changes.
        if (!cockpitUnderlay) {
            cockpitUnderlay = gameObject.AddComponent<RashCockpitUnderlay>();
            cockpitUnderlay.Initialize(roadCamera, pixelScreen);
        }
        cockpitUnderlay.SetVisible(originalHud);
        RectTransform rect = pixelScreen.rectTransform;
        // With the original HUD the view covers the top 19/28 of the screen, e.g. 0.321 to 1 on
        // the vertical axis. Otherwise it covers the full screen.
        rect.anchorMin = new Vector2(0f, originalHud ? 9f / 28f : 0f);
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    void ApplyTrackTheme() {
        // The world is rebuilt only once it exists. Before that, the selection is left for the
        // first build.
        if (RashCourse.Select(trackIndex, level) && worldReady) {
            RebuildCourseWorld();
        }
        if (originalArt) originalArt.SetTrack(trackIndex);

        Color grass, tree, sky, road;
        switch (trackIndex) {
            case 0: grass = new Color(0.18f, 0.4f, 0.15f); tree = new Color(0.07f, 0.25f, 0.12f); sky = new Color(0.69f, 0.79f, 0.81f); road = new Color(0.26f, 0.26f, 0.26f); break;
            case 2: grass = new Color(0.28f, 0.39f, 0.17f); tree = new Color(0.12f, 0.25f, 0.14f); sky = new Color(0.67f, 0.74f, 0.78f); road = new Color(0.29f, 0.29f, 0.29f); break;
            case 3: grass = new Color(0.39f, 0.42f, 0.2f); tree = new Color(0.22f, 0.3f, 0.15f); sky = new Color(0.76f, 0.76f, 0.69f); road = new Color(0.3f, 0.3f, 0.3f); break;
            case 4: grass = new Color(0.38f, 0.36f, 0.15f); tree = new Color(0.25f, 0.28f, 0.13f); sky = new Color(0.81f, 0.74f, 0.57f); road = new Color(0.31f, 0.29f, 0.27f); break;
            case 5: grass = new Color(0.2f, 0.39f, 0.24f); tree = new Color(0.1f, 0.24f, 0.16f); sky = new Color(0.72f, 0.75f, 0.82f); road = new Color(0.27f, 0.27f, 0.28f); break;
            case 6: grass = new Color(0.42f, 0.36f, 0.18f); tree = new Color(0.19f, 0.28f, 0.14f); sky = new Color(0.71f, 0.79f, 0.83f); road = new Color(0.3f, 0.29f, 0.28f); break;
            default: grass = new Color(0.15f, 0.38f, 0.17f); tree = new Color(0.06f, 0.21f, 0.1f); sky = new Color(0.71f, 0.74f, 0.76f); road = new Color(0.26f, 0.27f, 0.26f); break;
        }
        if (grassSurface) grassSurface.color = grass;
        if (treeMat) treeMat.color = tree;
        if (roadSurface) roadSurface.color = road;
        // The shoulder uses the grass tint darkened to 78%.
        if (shoulderSurface) shoulderSurface.color = grass * 0.78f;
        // The tints above are set first. ApplySurfaceTexture replaces a tint with white only when
        // a texture loads, so a missing texture leaves the flat theme colour.
        ApplySurfaceTexture(roadSurface, "road_brazil", new Vector2(3f, 1f));
        ApplySurfaceTexture(grassSurface, "grass_brazil", new Vector2(42f, 1.5f));
        ApplySurfaceTexture(shoulderSurface, "grass_brazil", new Vector2(0.7f, 1.5f));

        // Course data overrides the table sky. Track 0 then overrides both, so the order of these
        // two blocks matters.
        if (RashCourse.Data.skyColor != null && RashCourse.Data.skyColor.Length >= 3) {
            int[] c = RashCourse.Data.skyColor;
            sky = new Color(c[0] / 255f, c[1] / 255f, c[2] / 255f);
        }
        if (trackIndex == 0) {
            sky = new Color32(107, 219, 255, 255);
        }
        RenderSettings.fog = false;
        RenderSettings.fogColor = sky;
        if (roadCamera) roadCamera.backgroundColor = sky;
        if (rearCamera) rearCamera.backgroundColor = sky;
        if (rightRearCamera) rightRearCamera.backgroundColor = sky;
        RenderSettings.fogStartDistance = trackIndex == 0 ? 50f : 180f;
        RenderSettings.fogEndDistance = trackIndex == 0 ? 225f : 300f;
        if (trackIndex != 0) {
            // Off track 0, the fog colour is the mean of the ground texture blended 12% toward the
            // sky. GetPixels32 needs the texture to be readable.
            Texture2D importedGround = Resources.Load<Texture2D>("RoadRash3/Countries/" + RashCountryCatalog.Get(trackIndex).key + "/ground");
            if (importedGround) {
                Color average = Color.clear;
                Color32[] pixels = importedGround.GetPixels32();
                // Each pixel adds 1/count, e.g. 1/4096 for a 64x64 texture, so the sum is the mean
                // without a separate divide.
                float count = importedGround.width * importedGround.height;
                for (int i = 0; i < pixels.Length; i++) average += (Color)pixels[i] / count;
                RenderSettings.fogColor = Color.Lerp(average, sky, 0.12f);
            }
        }
        if (roadCamera) {
            // The Isle of Man course draws out to 1800 units, every other course to 300.
            roadCamera.farClipPlane = KickstandIsleOfMan.IsActive ? 1800f : 300f;
            GetComponent<RashCockpitUnderlay>()?.Refresh();
        }
        GetComponent<RashHdPresentation>()?.WarmForCourse();
    }

    void ApplySurfaceTexture(Material surface, string asset, Vector2 scale) {
        if (!surface) return;
        surface.shader = Shader.Find("Rash/PixelSurface");
        // Track 0 uses the asset name as given. Other countries map road_brazil to "road" and
        // anything else to "ground", so grass and shoulder share one texture.
        string path = (trackIndex == 0 ? asset : "Countries/" + RashCountryCatalog.Get(trackIndex).key + "/" + (asset == "road_brazil" ? "road" : "ground"));
        Texture2D texture = Resources.Load<Texture2D>("RoadRash3/" + path);
        // Germany variant 2 replaces every non-road surface with the roadside shader at scale one.
        // It returns before the per-surface scale is applied.
        if (RashCourse.IsGermanyTest && RashGermanyCourse.Variant == 2 && asset != "road_brazil") {
            surface.shader = Resources.Load<Shader>("Remaster/GermanyPolish/Roadside");
            surface.mainTexture = Resources.Load<Texture2D>("Remaster/GermanyPolish/roadside");
            surface.color = Color.white;
            surface.mainTextureScale = Vector2.one;
            return;
        }
        surface.mainTexture = texture;
        if (texture) {
            texture.wrapMode = TextureWrapMode.Repeat;
            surface.color = Color.white;
        }
        surface.mainTextureScale = scale;
    }

    void StartRace() {
        EnsureRaceModels();

        trackHoldingGridBrake = true;
        ResetRace();
        gridWheelieArmed = true;
        ConfigureMountedRace();
        elapsed = 0;
        raceTrackIndex = trackIndex;
        nextRaceIndex = trackIndex;
        finishRecorded = false;
        screen = GameScreen.Racing; paused = false;
        if (!screenFade) screenFade = gameObject.AddComponent<RashScreenFade>();
        screenFade.FromBlack(0.6f);
        if (sound) {
            sound.SetCountry(trackIndex);
            sound.PlayMusic(true, true);
        }
    }

    void MoveMainMenu(KeyCode key) {
        // menuIndex is a 2x2 grid: bit 1 is the row and bit 0 the column. For example, Down from 1
        // gives 3 and Right from 3 gives 2.
        if (key == KeyCode.UpArrow || key == KeyCode.DownArrow) { menuIndex ^= 2; return; }
        if (key == KeyCode.LeftArrow || key == KeyCode.RightArrow) menuIndex ^= 1;
    }

    void BeginOpening(string automatic, string legacy) {
        RashSaveGame.Snapshot restored;
        // The automatic save is preferred over the legacy one. If neither decodes, openingSave is
        // empty and Continue is not offered.
        openingSave = RashSaveGame.Decode(automatic, out restored) ? automatic :
            (RashSaveGame.Decode(legacy, out restored) ? legacy : "");
        openingIndex = OpeningHasContinue ? 1 : 0;
        openingMessage = "";
        screen = GameScreen.Opening;
        if (!titleIntro) titleIntro = gameObject.AddComponent<RashTitleIntro>();
        titleIntro.Begin();
    }

    void ActivateOpening() {
        if (titleIntro) titleIntro.Stop();
        if (openingIndex == 0) { NewGame(); return; }
        if (!OpeningHasContinue) return;
        // LoadGame reads manualSave, so the opening save is swapped in for the load. The in-memory
        // manual save is then put back.
        string saveInMemory = manualSave;
        manualSave = openingSave;
        bool loaded = LoadGame();
        manualSave = saveInMemory;
        if (!loaded) {
            openingMessage = "SAVE COULD NOT BE READ";
            return;
        }
        // While the screen is still Opening, PersistPlayer does nothing, including the call inside
        // LoadGame. The screen must change before this save.
        screen = GameScreen.MainMenu;
        PersistPlayer();
        // If the saved country is already qualified, move on to the next one still to qualify.
        if (!campaign.Complete(level) && campaign.Qualified(level, trackIndex)) {
            trackIndex = campaign.NextUnqualified(trackIndex, level); ApplyTrackTheme(); PersistPlayer();
        }
        if (campaign.Complete(level)) {
            // A completed level shows its clear scene before advancing. Levels stop at 5.
            if (!campaign.ClearSceneShown(level)) { BeginLevelClear(); return; }
            if (level < 5) { level++; trackIndex = campaign.FirstUnqualified(level); ApplyTrackTheme(); PersistPlayer(); }
        }
    }

    void UpdateMenu() {
        if (screen == GameScreen.Opening) {
            if (titleIntro && !titleIntro.MenuReady) {
                // Until the intro reaches its menu, select and back only skip it.
                if (RashMenuInput.Select(controls) || RashMenuInput.Back(controls)) titleIntro.Skip();
                return;
            }
            if (OpeningHasContinue) {
                if (controls.Down(KeyCode.UpArrow) || controls.Down(KeyCode.DownArrow)
                    || controls.Down(KeyCode.LeftArrow) || controls.Down(KeyCode.RightArrow)) openingIndex = 1 - openingIndex;
            }
            if (RashMenuInput.Select(controls)) ActivateOpening();
            return;
        }
        if (screen == GameScreen.Results) {
            foreach (KeyCode key in new[] { KeyCode.Return, KeyCode.KeypadEnter, KeyCode.A, KeyCode.D, KeyCode.Escape }) {
                // Only the first matching key in this order is handled in a frame.
                if (controls.Down(key)) { HandleResultsKey(key); return; }
            }
            return;
        }
        // The click plays on any navigation key, whether or not it changes anything.
        if (sound && (controls.Down(KeyCode.Return) || controls.Down(KeyCode.A)
            || controls.Down(KeyCode.S) || controls.Down(KeyCode.D)
            || controls.Down(KeyCode.LeftArrow) || controls.Down(KeyCode.RightArrow)
            || controls.Down(KeyCode.UpArrow) || controls.Down(KeyCode.DownArrow)))
            sound.Play(125, 0.25f, 0f);
        bool select = RashMenuInput.Select(controls);
        bool back = RashMenuInput.Back(controls);
        if (screen == GameScreen.MainMenu) {
            // While the exit prompt is open it takes all menu input.
            if (exitPrompt.Visible) {
                int direction = controls.Down(KeyCode.LeftArrow) || controls.Down(KeyCode.UpArrow) ? -1 :
                    (controls.Down(KeyCode.RightArrow) || controls.Down(KeyCode.DownArrow) ? 1 : 0);
                if (exitPrompt.Input(direction, select, back)) QuitGame();
                return;
            }
            if (back) { exitPrompt.Open(); return; }
            // Every arrow pressed this frame is applied, so two arrows combine, e.g. Up and Right
            // from 0 give 3.
            foreach (KeyCode key in new[] { KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow })
                if (controls.Down(key)) MoveMainMenu(key);
            if (select) ModernMainChoice(menuIndex);
        }
        else if (screen == GameScreen.TrackSelect) {
            if (controls.Down(KeyCode.LeftArrow) || controls.Down(KeyCode.UpArrow)) trackIndex = RashCampaignProgress.Next(trackIndex, level, -1);
            if (controls.Down(KeyCode.RightArrow) || controls.Down(KeyCode.DownArrow)) trackIndex = RashCampaignProgress.Next(trackIndex, level, 1);
            if (select) ConfirmTourTrack();
            if (back) screen = GameScreen.MainMenu;
        }
        else if (screen == GameScreen.BikeShop) {
            int horizontal = controls.Down(KeyCode.LeftArrow) ? -1 : (controls.Down(KeyCode.RightArrow) ? 1 : 0);
            int vertical = controls.Down(KeyCode.UpArrow) ? -1 : (controls.Down(KeyCode.DownArrow) ? 1 : 0);
            ProcessShopInput(horizontal, vertical, select, back);
        }
        else if (screen == GameScreen.Options) {
            int horizontal = controls.Down(KeyCode.LeftArrow) ? -1 : (controls.Down(KeyCode.RightArrow) ? 1 : 0);
            int vertical = controls.Down(KeyCode.UpArrow) ? -1 : (controls.Down(KeyCode.DownArrow) ? 1 : 0);
            ProcessOptionsInput(horizontal, vertical, select, back);
        }
    }

    void QuitGame() {
        PersistPlayer();
        haptics.Release();
        if (sound) sound.StopActions();
        Application.Quit();
    }

    void ProcessShopInput(int h, int v, bool select, bool back) {
        // On page 3 the first two entries open the paint editors: 0 for the bike, 1 for the rider.
        if (shopMenu.Page == 3 && select && !back && shopMenu.Cursor < 2) {
            OpenShopColor(shopMenu.Cursor == 0);
            return;
        }
        if (shopMenu.Input(garage, h, v, select, back)) screen = GameScreen.MainMenu;
        if (shopMenu.Purchased) {
            if (sound) sound.Play(126, 0.7f, 0f);
            // A newly bought bike starts with paint 0, and the bike colour editor opens straight
            // away.
            if (shopMenu.Page == 1) { playerProfile.bikeColor = 0; ApplyPlayerAppearance(); OpenShopColor(true); }
            PersistPlayer();
        }
        // cash mirrors the garage after every input, whether or not anything was bought.
        cash = garage.Cash;
    }

    void OpenShopColor(bool bike) {
        editingShopColor = true;
        screen = GameScreen.Options; optionsMenu.Page = bike ? RashOptions.View.BikeColor : RashOptions.View.RiderColor;
        optionsMenu.Message = shopMenu.Purchased ? "Bike purchased. Keep Original or pick a paint color." : "";
    }

    void ApplyPlayerAppearance() {
        if (!rider || playerProfile == null) return;
        DressPlayerModel();
        RashRiderPixels pixels = rider.GetComponentInChildren<RashRiderPixels>();
        if (!pixels) return;
        // With both colours at 0, the model's own appearance is restored instead of a recolour.
        if (playerProfile.bikeColor == 0 && playerProfile.riderColor == 0) { pixels.ClearAppearance(); return; }
        pixels.SetAppearance(RashRiderAppearance.ForPlayer(playerProfile.bikeColor, playerProfile.riderColor));
    }

    void PersistPlayer() {
        // Skipped on the opening screen, so the automatic save is not overwritten before New or
        // Continue is chosen.
        if (!PersistentPlayer || garage == null || playerProfile == null || screen == GameScreen.Opening) return;
        playerProfile.Save(true);
        PlayerPrefs.SetString(AutoCampaignKey, RashSaveGame.Encode(CreateSnapshot()));
        PlayerPrefs.Save();
    }

    void RestoreAutomaticCampaign() {
        if (!PersistentPlayer) return;
        RashSaveGame.Snapshot saved;
        // The automatic save comes first, then the in-memory manual save. If neither decodes, the
        // current state stays.
        if (!RashSaveGame.Decode(PlayerPrefs.GetString(AutoCampaignKey, ""), out saved)
            && !RashSaveGame.Decode(manualSave, out saved)) return;
        garage = new RashGarage(true, saved.garage);
        cash = garage.Cash;
        playerProfile = saved.player;
        level = saved.level;
        trackIndex = saved.country;
        inventory.Restore((RashWeapon)saved.weapon, saved.weaponUses, saved.weaponUsesTracked);
        campaign.Restore(saved.qualifications, saved.adviserGrudge, saved.completedScenes);
        // An unavailable saved country falls back to the first unqualified one of the level.
        if (!RashCampaignProgress.Available(trackIndex, level)) trackIndex = campaign.FirstUnqualified(level);
        if (campaign.Complete(level) && campaign.ClearSceneShown(level) && level < 5) { level++; trackIndex = campaign.FirstUnqualified(level); }
    }

    /// <summary>
    /// Saves written here always mark weapon uses as tracked.
    /// </summary>
    RashSaveGame.Snapshot CreateSnapshot() => new RashSaveGame.Snapshot {
        garage = garage.Export(), player = playerProfile, country = trackIndex, level = level,
        weapon = (int)inventory.HeldWeapon, weaponUses = inventory.RemainingUses, weaponUsesTracked = true,
        qualifications = campaign.Export(), adviserGrudge = campaign.AdviserGrudge,
        completedScenes = campaign.CompletedScenes
    };

    void SaveGame() {
        // The manual save is kept in memory even when nothing is written to PlayerPrefs.
        manualSave = RashSaveGame.Encode(CreateSnapshot());
        if (PersistentPlayer) { PlayerPrefs.SetString("RASH_MANUAL_SAVE_V1", manualSave); PlayerPrefs.Save(); }
        optionsMenu.Message = "GAME SAVED";
    }

    bool LoadGame() {
        RashSaveGame.Snapshot saved;
        if (!RashSaveGame.Decode(manualSave, out saved)) { optionsMenu.Message = "NO VALID SAVED GAME"; return false; }
        // The unlimited-money option comes from the current session, not from the save.
        bool unlimited = optionsMenu.UnlimitedMoney;
        garage = new RashGarage(PersistentPlayer, saved.garage); garage.UnlimitedMoney = unlimited; garage.Store();
        cash = garage.Cash; playerProfile = saved.player;
        trackIndex = saved.country; level = saved.level;
        if (!RashCampaignProgress.Available(trackIndex, level)) trackIndex = campaign.FirstUnqualified(level);
        inventory.Restore((RashWeapon)saved.weapon, saved.weaponUses, saved.weaponUsesTracked);
        campaign.Restore(saved.qualifications, saved.adviserGrudge, saved.completedScenes);
        if (race != null) race.LifetimeStats = playerProfile.stats;
        ApplyTrackTheme(); ApplyPlayerAppearance(); PersistPlayer();
        optionsMenu.Message = "GAME LOADED"; return true;
    }

    void NewGame() {
        if (titleIntro) titleIntro.Stop();
        garage = new RashGarage(PersistentPlayer, new RashGarage.SaveData());
        garage.Store();
        cash = garage.Cash;
        playerProfile = new RashPlayerProfile();
        inventory.HeldWeapon = RashWeapon.None;
        // Campaign progress is cleared before the theme and the save below read it.
        campaign.Restore(null, 0, 0);
        trackIndex = 0; level = 1; menuIndex = 0;
        optionsMenu.UnlimitedMoney = false; devOptionsFromRace = false;
        optionsMenu.Open();
        ApplyTrackTheme();
        ApplyPlayerAppearance();
        ResetRace();
        // The screen must leave Opening before PersistPlayer, or the new game is not saved.
        screen = GameScreen.MainMenu;
        PersistPlayer();
    }
}
