using System;
using UnityEngine;

public partial class RashPrototype : MonoBehaviour, Kickstand.Menus.ITourMenuState
{
    /// <summary>
    /// Returns false, drawing nothing, when the remaster is off. Otherwise it draws the whole menu
    /// in one pass and returns true.
    /// </summary>
    bool DrawPreviousModernScreens(float sw,float sh)
    {
        if(!RashRemaster.Enabled)return false;
        ModernFill(new Rect(0,0,sw,sh),ModernInk);
        var oldMatrix=GUI.matrix;
        // Layout uses a fixed 1280x720 canvas scaled to the real screen. For 1920x1080 the scale
        // is 1.5 on both axes. For 1024x768 it is 0.8 by 1.067, so a non-16:9 screen is stretched
        // rather than letterboxed.
        GUI.matrix=oldMatrix*Matrix4x4.Scale(new Vector3(sw/1280f,sh/720f,1f));
        // The finally block restores the caller's matrix even if drawing throws. Without it, later
        // GUI would be drawn with this scale applied again.
        try
        {
            ModernFill(new Rect(0,0,1280,720),ModernInk);
            Texture2D intro=ModernTexture("Remaster/Modern/intro");
            if(intro)GUI.DrawTexture(new Rect(0,0,1280,720),intro,ScaleMode.ScaleAndCrop);
            if(screen==GameScreen.Opening)
            {
                ModernFill(new Rect(0,0,1280,190),new Color(0.015f,0.025f,0.055f,0.60f));
                ModernText(new Rect(55,25,1170,85),"RASH  /  REMASTER",62,ModernGold);
                ModernText(new Rect(60,112,1000,40),"WORLD TOUR",25);
                // A missing or destroyed intro counts as false in Unity, so the choices appear at
                // once when there is no intro.
                if(!titleIntro||titleIntro.MenuReady)
                {
                    // The meaning of openingIndex depends on OpeningHasContinue. With a save, 0 is
                    // CONTINUE and 1 is START NEW RIDE; without one, 0 is START NEW RIDE.
                    int openingChoices=OpeningHasContinue?2:1;
                    for(int i=0;i<openingChoices;i++)
                    {
                        if(ModernButton(new Rect(72+i*320,604,300,60),OpeningHasContinue&&i==0?"CONTINUE":"START NEW RIDE",openingIndex==i))
                        {
                            openingIndex=i;
                            ActivateOpening();
                        }
                    }
                    ModernText(new Rect(740,604,460,55),openingMessage);
                }
                else ModernText(new Rect(65,640,1100,35),controls.Prompts.Continue,20);
            }
            else
            {
                ModernFill(new Rect(0,0,1280,720),new Color(0.015f,0.025f,0.03f,0.83f));
                // Any screen not named here falls through to the OPTIONS title.
                string title=screen==GameScreen.MainMenu?"WORLD TOUR":screen==GameScreen.TrackSelect?"CHOOSE YOUR ROAD":screen==GameScreen.BikeShop?"THE GARAGE":screen==GameScreen.Results?"AFTER THE RACE":"OPTIONS";
                ModernText(new Rect(55,25,850,65),title,42,ModernGold);
                ModernText(new Rect(840,38,385,50),playerProfile.name+"  /  $"+garage.Cash,23,null,TextAnchor.MiddleRight);
                ModernFill(new Rect(55,102,1170,2),ModernEdge);
                if(screen==GameScreen.MainMenu)
                {
                    // Two-column grid with column i%2 and row i/2. For example, i=3 lands at
                    // x=390, y=270.
                    for(int i=0;i<menuItems.Length;i++)if(ModernButton(new Rect(65+i%2*325,160+i/2*110,305,86),menuItems[i],menuIndex==i))ModernMainChoice(i);
                    ModernBox(new Rect(65,440,630,145));
                    ModernText(new Rect(88,450,590,50),tracks[trackIndex]+"  /  LEVEL "+level,28);
                    ModernText(new Rect(88,505,590,55),garage.Bike.name+"\n"+(campaign.WorldTourComplete?"WORLD TOUR COMPLETE":"FINISH IN THE TOP THREE TO QUALIFY"),18);
                    ModernPreviewAt(new Rect(810,140,330,440));
                    if(exitPrompt.Visible)
                    {
                        ModernBox(new Rect(315,200,650,280));
                        ModernText(new Rect(355,235,570,65),"LEAVE THE ROAD?",32);
                        if(ModernButton(new Rect(355,355,245,65),"YES",exitPrompt.Yes))QuitGame();
                        if(ModernButton(new Rect(625,355,245,65),"KEEP RIDING",!exitPrompt.Yes))exitPrompt.Input(0,false,true);
                    }
                }
                else if(screen==GameScreen.TrackSelect)
                {
                    var country=RashCountryCatalog.Get(trackIndex);
                    Texture2D horizon=ModernTexture("Remaster/Campaign/"+country.key+"_horizon");
                    ModernBox(new Rect(55,130,1170,300));
                    if(horizon)GUI.DrawTexture(new Rect(65,140,1150,280),horizon,ScaleMode.ScaleToFit);
                    // level is 1-based; level 0 would index before the start of miles.
                    ModernText(new Rect(80,350,1060,60),country.name.ToUpperInvariant()+"  /  "+country.miles[level-1].ToString("0.0")+" MILES",35,ModernGold);
                    // Seven routes on a 167-pixel stride. The last button starts at x=1057 and
                    // ends at 1214.
                    for(int i=0;i<7;i++)
                    {
                        bool available=RashCampaignProgress.Available(i,level);
                        // The single & is deliberate. ModernButton must run every frame so locked
                        // routes still appear, and only the selection is gated by availability.
                        if(ModernButton(new Rect(55+i*167,460,157,65),tracks[i],trackIndex==i)&available)trackIndex=i;
                    }
                    if(ModernButton(new Rect(55,560,350,65),"RIDE THIS ROUTE")){ApplyTrackTheme();screen=GameScreen.MainMenu;}
                }
                else if(screen==GameScreen.BikeShop)DrawModernShop();
                else if(screen==GameScreen.Options)DrawModernOptions();
                else if(screen==GameScreen.Results)DrawModernResults();
                ModernText(new Rect(55,656,1170,40),controls.Prompts.Continue+"     /     ARROWS TO CHOOSE     /     ESC BACK",17,new Color(.61f,.72f,.70f));
            }
            // Passing 1280x720 gives DrawPreviousModernPause a scale of 1 on top of the matrix
            // already set here, so the overlay is not scaled twice. It is drawn last so it sits
            // above the screen.
            if(pauseControls)DrawModernPause(1280,720);
            return true;
        }
        finally{GUI.matrix=oldMatrix;}
    }

    void ModernPreviewAt(Rect r)
    {
        if(modernPreview==null)modernPreview=new RashMenuPreview();
        Texture preview=modernPreview.Render(playerProfile.bikeColor,playerProfile.riderColor);
        ModernBox(r);
        if(preview)GUI.DrawTexture(new Rect(r.x+10,r.y+10,r.width-20,r.height-20),preview,ScaleMode.ScaleToFit,true);
    }

    void DrawPreviousModernControllerSetup(float w,float h)
    {
        var old=GUI.matrix;
        GUI.matrix=old*Matrix4x4.Scale(new Vector3(w/1280f,h/720f,1f));
        try
        {
            ModernFill(new Rect(0,0,1280,720),ModernInk);
            ModernBox(new Rect(160,120,960,480));
            ModernText(new Rect(205,155,850,65),"CONTROLLER SETUP",40,ModernGold);
            ModernText(new Rect(205,255,850,250),controls.DeviceName+"\n\nSTEP "+(controls.SetupPhase+1)+" / 6\n"+controls.SetupPrompt+"\n\nRelease between each step. ESC to cancel.",28);
        }
        finally{GUI.matrix=old;}
    }

    void DrawModernShop()
    {
        if(shopMenu.Page==1)
        {
            ModernBox(new Rect(760,135,455,420));
            DrawShopBike(new Rect(775,150,425,365),shopMenu.SelectedBike);
            if(shopMenu.SelectedBike<15)ModernText(new Rect(778,518,420,28),"Drag or use right stick to rotate",16);
        }
        else ModernPreviewAt(new Rect(810,135,340,420));
        // The last row of every list page is BACK. Page 1 has five bikes plus BACK, page 3 has two
        // colours plus BACK, and the other pages have four upgrades plus BACK.
        string[] items=shopMenu.Page==0?ShopHome:shopMenu.Page==1?new string[6]:shopMenu.Page==3?new string[3]:new string[5];
        if(shopMenu.Page==0)
        {
            for(int i=0;i<items.Length;i++)if(ModernButton(new Rect(65,140+i*82,620,66),items[i],shopMenu.Cursor==i)){shopMenu.Cursor=i;ProcessShopInput(0,0,true,false);}
        }
        else for(int i=0;i<items.Length;i++)
        {
            bool back=i==items.Length-1;
            // Min(i,4) keeps the BACK row's lookup inside the category's five entries. Category 2,
            // row 3 reads bike 13.
            var row=RashBikeCatalog.Get(shopMenu.Category*5+Mathf.Min(i,4));
            string label=back?"BACK":shopMenu.Page==3?(i==0?"BIKE COLOR":"PLAYER COLOR"):shopMenu.Page==1?row.name+"   $"+row.price:RashShop.UpgradeNames[i]+"   $"+RashBikeCatalog.UpgradePrice(garage.OwnedBike,i);
            // Upgrades is a bit mask. A value of 5 (binary 101) marks rows 0 and 2 as owned.
            if(!back&&shopMenu.Page!=3&&(shopMenu.Page==1?row.index==garage.OwnedBike:(garage.Upgrades&(1<<i))!=0))label+="  / OWNED";
            // A click first moves the cursor to that row, then sends the same confirm input the
            // keyboard uses.
            if(ModernButton(new Rect(65,135+i*75,650,60),label,shopMenu.Cursor==i)){shopMenu.Cursor=i;ProcessShopInput(0,0,true,false);}
        }
        if(shopMenu.Page==1)
        {
            var bike=RashBikeCatalog.Get(shopMenu.SelectedBike);
            ModernText(new Rect(800,570,395,66),bike.horsepower+" HP     "+bike.pounds+" LB     "+bike.mph+" MPH\nTRADE IN  $"+garage.TradeIn,23);
        }
        ModernText(new Rect(65,595,700,42),shopMenu.Message,20,ModernGold);
        if(shopMenu.Confirm)
        {
            ModernBox(new Rect(310,210,660,280));
            // On the bike page the confirm dialog names the selected bike. On other pages the
            // cursor doubles as the upgrade index.
            ModernText(new Rect(345,235,590,90),"CONFIRM PURCHASE\n"+(shopMenu.Page==1?RashBikeCatalog.Get(shopMenu.SelectedBike).name:RashShop.UpgradeNames[shopMenu.Cursor]),28);
            // Yes is set before the input runs so the handler sees the clicked answer.
            if(ModernButton(new Rect(350,365,245,65),"BUY",shopMenu.Yes)){shopMenu.Yes=true;ProcessShopInput(0,0,true,false);}
            if(ModernButton(new Rect(625,365,290,65),"CANCEL",!shopMenu.Yes)){shopMenu.Yes=false;ProcessShopInput(0,0,true,false);}
        }
    }

    void DrawModernOptions()
    {
        var page=optionsMenu.Page;
        if(page==RashOptions.View.Root)
        {
            for(int i=0;i<RashOptions.Items.Length;i++)
            {
                // Five rows per column. For example, i=7 sits in column 1, row 2, at x=655, y=288.
                int col=i/5,row=i%5;
                // Item 6 shows the live vibration state instead of its fixed label.
                string label=i==6?"VIBRATION: "+(playerProfile.vibrationDisabled?"OFF":"ON"):RashOptions.Items[i];
                if(ModernButton(new Rect(65+col*590,138+row*75,560,62),label,optionsMenu.Cursor==i)){optionsMenu.Cursor=i;ProcessOptionsInput(0,0,true,false);}
            }
        }
        else if(page==RashOptions.View.RiderColor||page==RashOptions.View.BikeColor)
        {
            ModernText(new Rect(65,125,630,50),page==RashOptions.View.RiderColor?"RIDER COLOR":"BIKE COLOR",30);
            int selected=page==RashOptions.View.RiderColor?playerProfile.riderColor:playerProfile.bikeColor;
            // Eight colours per column, so i=10 is column 1, row 2.
            for(int i=0;i<RashOptions.Colors.Length;i++)if(ModernButton(new Rect(65+i/8*276,175+i%8*53,264,46),RashOptions.Colors[i],selected==i))
            {
                if(page==RashOptions.View.RiderColor)playerProfile.riderColor=i;else playerProfile.bikeColor=i;
                // The colour is applied and then persisted on the same click.
                ApplyPlayerAppearance();PersistPlayer();
            }
            DrawColorPreview(new Rect(660,145,540,435));
        }
        else
        {
            ModernBox(new Rect(65,135,1150,445));
            // Pages that draw their own buttons reset body to empty so no heading text overlaps
            // them.
            string body=page.ToString().ToUpperInvariant()+"\n\n";
            if(page==RashOptions.View.Name)body+=optionsMenu.Draft.PadRight(10)+"\n\nCharacter "+(optionsMenu.Character+1)+" / 10\nLeft / right position, up / down character. Confirm to save.";
            else if(page==RashOptions.View.Developer)
            {
                // The developer list is paged in eights. With DevCursor 19, rows 16 to 23 are
                // shown, clipped to the list length.
                body="";string[] devItems=optionsMenu.DeveloperChoices;int devStart=optionsMenu.DevCursor/8*8;
                for(int i=devStart;i<Mathf.Min(devStart+8,devItems.Length);i++){if(ModernButton(new Rect(100,155+(i-devStart)*48,1050,42),devItems[i],optionsMenu.DevCursor==i)){optionsMenu.DevCursor=i;ProcessOptionsInput(0,0,true,false);}}
            }
            else if(page==RashOptions.View.Graphics)
            {
                body="";var items=RashGraphicsSettings.Items;
                for(int i=0;i<items.Length;i++){if(ModernButton(new Rect(100,150+i*53,1050,46),items[i],optionsMenu.GraphicsCursor==i)){optionsMenu.GraphicsCursor=i;ProcessOptionsInput(0,0,true,false);}}
                ModernText(new Rect(100,533,1050,44),"Display size applies in the game build. Unity uses its Game view size. World quality is separate.",22);
            }
            else if(page==RashOptions.View.Sound)
            {
                // Load runs every time this page is drawn, before the labels are read.
                RashAudioSettings.Load();body="";
                for(int i=0;i<4;i++)
                {
                    if(ModernButton(new Rect(100,165+i*88,770,70),RashAudioSettings.Label(i),optionsMenu.SoundCursor==i))optionsMenu.SoundCursor=i;
                    // The minus and plus buttons target their own row, then step that value by one
                    // through horizontal input. They never draw as selected.
                    if(ModernButton(new Rect(890,165+i*88,90,70),"-",false)){optionsMenu.SoundCursor=i;ProcessOptionsInput(-1,0,false,false);}
                    if(ModernButton(new Rect(1000,165+i*88,90,70),"+",false)){optionsMenu.SoundCursor=i;ProcessOptionsInput(1,0,false,false);}
                }
            }
            else if(page==RashOptions.View.Stats)
            {
                var stats=playerProfile.stats;
                body+=string.Format("MILES {0:0.00}     RACES {1}\n\nHITS LANDED {2}     RECEIVED {3}\n\nWRECKS {4}     BUSTED {5}",stats.milesDriven,stats.racesCompleted,stats.hitsLanded,stats.hitsReceived,stats.wrecks,stats.busted);
            }
            else if(page==RashOptions.View.Weather)
            {
                body="";for(int i=0;i<optionsMenu.WeatherChoices.Length;i++){if(ModernButton(new Rect(100,165+i*88,1050,70),optionsMenu.WeatherChoices[i],optionsMenu.WeatherCursor==i)){optionsMenu.WeatherCursor=i;ProcessOptionsInput(0,0,true,false);}}
            }
            else if(page==RashOptions.View.Cheats)
            {
                var labels=optionsMenu.CheatChoices;for(int i=0;i<labels.Length;i++)if(ModernButton(new Rect(100,155+i*78,1050,64),labels[i],optionsMenu.CheatCursor==i)){optionsMenu.CheatCursor=i;ProcessOptionsInput(0,0,true,false);}
                body="";
            }
            else if(page==RashOptions.View.Level)body+=tracks[optionsMenu.Country]+" / LEVEL "+optionsMenu.Level+"\n\nLeft / right country, up / down level. Confirm to choose.";
            else if(page==RashOptions.View.Weapon)body+=RashCombat.WeaponName(inventory.HeldWeapon)+"\n\nLeft / right to change weapon.";
            else if(page==RashOptions.View.Load||page==RashOptions.View.NewGame)
            {
                body+=page==RashOptions.View.NewGame?"START A FRESH GAME?\nCurrent progress will be replaced.":"RESTORE YOUR SAVED GAME?";
                if(ModernButton(new Rect(110,430,450,65),"YES",optionsMenu.LoadYes)){optionsMenu.LoadYes=true;ProcessOptionsInput(0,0,true,false);}
                if(ModernButton(new Rect(620,430,450,65),"NO",!optionsMenu.LoadYes)){optionsMenu.LoadYes=false;ProcessOptionsInput(0,0,true,false);}
            }
            ModernText(new Rect(105,155,1050,255),body,28);
        }
        ModernText(new Rect(65,610,1130,40),optionsMenu.Message,19,ModernGold);
    }

    void DrawModernResults()
    {
        // A game over whose reason contains BUST counts as busted, and any other game over as
        // wrecked. Otherwise places 1 to 3 qualify and the rest lose.
        string kind=race.State==RashRaceState.Phase.GameOver?(race.GameOverReason.Contains("BUST")?"busted":"wrecked"):race.Place<=3?"qualified":"loss";
        string key=raceId+kind;
        // The comment is cached per race and outcome, so Select runs once per result rather than
        // on every repaint.
        if(modernCommentKey!=key){modernCommentKey=key;modernComment=RashPostRaceDialogue.Select(tracks[raceTrackIndex],kind,level,campaign.AdviserGrudge);}
        ModernBox(new Rect(55,135,400,460));ModernBox(new Rect(480,135,745,460));
        if(modernComment!=null)
        {
            Texture2D portrait=ModernTexture("Remaster/Modern/Portraits/"+modernComment.portrait);
            // If the first folder has no portrait, the second is tried.
            if(!portrait)portrait=ModernTexture("RoadRash3/Dialogue/"+modernComment.portrait);
            if(portrait)GUI.DrawTexture(new Rect(65,145,380,440),portrait,ScaleMode.ScaleToFit);
            ModernText(new Rect(515,160,660,60),modernComment.name,35,ModernGold);
            ModernText(new Rect(515,235,660,220),string.Join(" ",modernComment.lines),28);
        }
        ModernText(new Rect(515,470,650,70),string.Format("PLACE {0} / 16      TIME {1:00}:{2:00.0}",race.Place,Mathf.FloorToInt(elapsed/60f),elapsed%60f),27);
        if(garage.LastReceipt!=null)ModernText(new Rect(515,540,650,45),garage.LastReceipt.Label+"  $"+garage.LastReceipt.Delta,22,ModernGold);
        // CONTINUE behaves exactly like pressing Return on this screen.
        if(ModernButton(new Rect(55,610,400,50),"CONTINUE"))HandleResultsKey(KeyCode.Return);
    }

    void DrawPreviousModernPause(float w,float h)
    {
        var old=GUI.matrix;GUI.matrix=old*Matrix4x4.Scale(new Vector3(w/1280f,h/720f,1f));
        try
        {
            ModernFill(new Rect(0,0,1280,720),new Color(.01f,.02f,.025f,.78f));
            ModernBox(new Rect(320,75,640,570));
            // pauseControls switches the panel between the controls list and the pause choices.
            ModernText(new Rect(365,95,550,70),pauseControls?"CONTROLS":"PAUSED",40,ModernGold);
            if(pauseControls)ModernText(new Rect(365,175,550,400),string.Join("\n",controls.Prompts.Controls),22);
            else for(int i=0;i<pauseItems.Length;i++)if(ModernButton(new Rect(365,190+i*85,550,65),pauseItems[i],pauseIndex==i))ActivatePauseChoice(i);
        }
        finally{GUI.matrix=old;}
    }

    /// <summary>
    /// Gives roadside actors animal or pedestrian styles from their NativeModel. Alpine styles
    /// apply only on route 2 when requested.
    /// </summary>
    void ApplyAlpineAndReusableSprites(RashSharedPopulationPolicy policy)
    {
        bool alpine=(trackIndex==2&&KickstandGermany2Map.AlpineRequested);
        int hiker=0;int ambientPerson=0;
        foreach(var actor in roadActors.Actors)
        {
            // Flag girls and model -2 are never restyled.
            if(actor.Type==RashRoadActors.Kind.FlagGirl||actor.NativeModel==-2)continue;
            // Animals are assigned only once per actor, and never on route 0 or while the Isle of
            // Man mode is active.
            if(actor.Animal==null&&!KickstandIsleOfMan.IsActive&&trackIndex!=0)
            {
                // Models 320 to 323 take the four alpine styles in turn, so the fifth such actor
                // reuses the first style. The listed models, and any other unmatched model, get no
                // animal.
                string id=alpine&&actor.NativeModel>=320&&actor.NativeModel<=323?RashIsleAnimals.AlpineStyles[hiker++ % 4].id
                    :actor.NativeModel==60||actor.NativeModel==63||actor.NativeModel==64||actor.NativeModel==67||actor.NativeModel==68||actor.NativeModel==69||actor.NativeModel==70||actor.NativeModel==71?null
                    :actor.NativeModel==65||actor.NativeModel==66?"Dog":actor.NativeModel==293?"Dog2":actor.NativeModel==58||actor.NativeModel==61?"Cow":actor.NativeModel==59||actor.NativeModel==62?"Cow2":actor.NativeModel==72||actor.NativeModel==73?"Sheep":actor.NativeModel==74||actor.NativeModel==75?"Sheep2":null;
                if(id!=null)
                {
                    var style=RashIsleAnimals.Find(id);
                    actor.Animal=new RashIsleAnimals.State{Style=style,Ground=RashSharedPopulationPolicy.Ground,
                        CanMove=policy.MoveAnimal};
                    // Without sounds the list is empty and NativeSound becomes -1.
                    actor.NativeSounds=RashActorSounds.For(style.soundModel,false)??Array.Empty<int>();
                    // Collision radius follows the style prefix: alpine 0.7, cow 0.85, dog 0.38,
                    // and others 0.55.
                    actor.NativeSound=actor.NativeSounds.Length>0?actor.NativeSounds[0]:-1;actor.NonCollidable=style.decorative;actor.Radius=id.StartsWith("Alpine")?.7f:id.StartsWith("Cow")?.85f:id.StartsWith("Dog")?.38f:.55f;actor.WalkSpan=0f;
                }
            }
            if(actor.Type==RashRoadActors.Kind.Pedestrian)
            {
                if(alpine&&actor.Pedestrian==null)
                {
                    string styleId=actor.NativeModel==328?"AlpineBavarianLederhosen"
                        :actor.NativeModel==329||actor.NativeModel==348?"AlpineBlueJacketSkier"
                        :actor.NativeModel==330?"AlpineWomanCarryingSkis"
                        :actor.NativeModel==89||actor.NativeModel==92||actor.NativeModel==331?"AlpineCharcoalWorker"
                        :actor.NativeModel==332?(ambientPerson++ % 6==0?"AlpineSkiingSanta":"AlpineRedSkierPoles")
                        :actor.NativeModel==333?"AlpineRedGoggledSkier"
                        :actor.NativeModel==326||actor.NativeModel==334?"AlpineOrangeRescueWorker"
                        :actor.NativeModel==335?"AlpineRedSkierPoles"
                        :actor.NativeModel==50||actor.NativeModel==346?"AlpineOrangeWinterHiker"
                        :actor.NativeModel==49||actor.NativeModel==93?"MaleEuropean"
                        :actor.NativeModel==76?"MaleTourist"
                        :actor.NativeModel==77||actor.NativeModel==94?"FemaleWinterScarf"
                        :actor.NativeModel==79||actor.NativeModel==80?"FemaleWinterBun"
                        :"FemaleWinter";
                    Vector2 ambientPersonStart=new Vector2(actor.Lane,actor.Distance);
                    // Actors within 220 of the start or the finish keep their placed position.
                    // Others may be moved to an origin chosen by the policy.
                    bool keepAuthoredSpot=actor.Distance<220f||Mathf.Abs(actor.Distance-RashCourse.FinishDistance)<220f;
                    if(!keepAuthoredSpot&&policy.TryOrigin(actor.Distance,actor.Lane,out Vector2 spreadOrigin))ambientPersonStart=spreadOrigin;
                    AssignBrazilPerson(actor,styleId,ambientPersonStart,policy,keepAuthoredSpot);
                }
                else
                {
                    // On route 1, models 50 and 89 switch to alpine styles with a fixed sound
                    // list. Farm, scooter and MaleAmericanTourist styles are left alone.
                    if(trackIndex==1&&actor.Pedestrian!=null&&!actor.Pedestrian.Style.farm&&!actor.Pedestrian.Style.scooter&&actor.Pedestrian.Style.id!="MaleAmericanTourist")
                    {
                        if(actor.NativeModel==50||actor.NativeModel==89)
                        {actor.Pedestrian.Style=RashPedestrianClips.Find(actor.NativeModel==50?"AlpineOrangeWinterHiker":"AlpineCharcoalWorker");actor.NativeSounds=new[]{17,18,19,20,21,22,23,24};actor.NativeSound=17;}
                    }
                    if(trackIndex==3||trackIndex==4||trackIndex==6)
                    {
                        if(actor.NativeModel==93&&actor.Pedestrian==null)
                        {
                            Vector2 crowdStart=new Vector2(actor.Lane,actor.Distance);
                            if(policy.TryOrigin(actor.Distance,actor.Lane,out Vector2 crowdOrigin))crowdStart=crowdOrigin;
                            // The keep-spot windows here are 145 from the start and 120 before the
                            // finish.
                            AssignBrazilPerson(actor,"BrazilMuscularTanktopMale",crowdStart,policy,actor.Distance<145f||actor.Distance>RashCourse.FinishDistance-120f);
                        }
                    }
                }
            }
        }
        // Runs after every actor is styled. actorModels is indexed in step with Actors, and empty
        // slots are skipped.
        for(int i=0;i<roadActors.Actors.Count;i++)if(actorModels[i])actorModels[i].GetComponent<RashRoadActorVisual>()?.AcquireSharedClips();
    }
}
