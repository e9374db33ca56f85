using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Draws every menu into one 320x224 buffer. Each screen method redraws only when its state key
/// changes; otherwise it returns the texture from the last draw.
/// </summary>
public sealed class RashMenuGraphics
{
private const string Chars="0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ ?!,.;:$()+-'=/";
public const int Width=320,Height=224;
/// <summary>
/// Rows run bottom-up, as GetPixels32 returns them, so screen row y lives at buffer row Height-1-y.
/// Every loaded background must hold exactly Width*Height pixels.
/// </summary>
readonly Color32[] pixels=new Color32[Width*Height],main,shop,tracks,gold,blue;
readonly Dictionary<int,Color32[]>countryCards=new Dictionary<int,Color32[]>();
readonly Dictionary<string,Color32[]>pinImages=new Dictionary<string,Color32[]>();
readonly Dictionary<string,Texture2D>images=new Dictionary<string,Texture2D>();
readonly Dictionary<int,Color32[]>motionPixels=new Dictionary<int,Color32[]>();
RashInputPrompts prompts=new RashInputPrompts(RashInputFamily.Keyboard);
readonly Texture2D output;
public Texture2D Texture{get{return output;}}
MapPins pinLibrary;
FlagLibrary flagLibrary;
MenuMotion motion;
string lastKey;
[Serializable]class MapPin{public string key;public int country,x,y,width,height;}
[Serializable]class MapPins{public MapPin[] pins;}
[Serializable]class FlagClip{public int country;public string[] frames;}
[Serializable]class FlagLibrary{public int x,y,width,height;public float frameSeconds;public FlagClip[] clips;}
Texture2D Image(string path)
{
    // A failed load is cached too, so a missing path is not retried.
    Texture2D image; if(!images.TryGetValue(path,out image))
        {image=Resources.Load<Texture2D>("RoadRash3/Menus/"+path);images[path]=image;}
    return image;
}
[Serializable]class MenuMotion{public string[] frames;public float frameSeconds;}
Color32[] MotionFrame(float time,out int frame)
{
    if(motion==null)
        motion=JsonUtility.FromJson<MenuMotion>(Resources.Load<TextAsset>
            ("RoadRash3/Menus/Motion/clip").text);
    // Example: frameSeconds 0.1 and time 2.35 give frame 23, wrapped by the frame count. Decoded
    // frames are kept per index.
    frame=Mathf.FloorToInt(time/motion.frameSeconds)%
        motion.frames.Length;Color32[] image;
    if(!motionPixels.TryGetValue(frame,out image))
        {image=Image("Motion/"+motion.frames[frame]).GetPixels32();
        motionPixels[frame]=image;}
    return image;
}
public void SetPrompts(RashInputPrompts value)
{if(prompts.Family!=value.Family)lastKey=null;prompts=value;}
public RashMenuGraphics()
{main=Read("main");shop=Read("shop");tracks=Read("tracks");gold=Read("font_gold");blue=Read("font_blue");output=new Texture2D(Width,Height,TextureFormat.RGBA32,false){name="Original-style menus",filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};}
static Color32[] Read(string name){return Resources.Load<Texture2D>("RoadRash3/Menus/"+name).GetPixels32();}
/// <summary>
/// Returns false when the key matches the previous draw, so the caller skips drawing. A key must
/// therefore include every value that changes the picture. With no background the buffer is cleared
/// to transparent black.
/// </summary>
bool Begin(string key,Color32[] background=null)
{if(key==lastKey)return false;lastKey=key;if(background!=null)Array.Copy(background,pixels,pixels.Length);else Array.Clear(pixels,0,pixels.Length);return true;}
Texture2D Commit(){Texture.SetPixels32(pixels);Texture.Apply(false);return Texture;}
/// <summary>
/// Clipped to the screen. y counts from the top and is flipped into the bottom-up buffer.
/// </summary>
void Fill(int x,int y,int w,int h,Color32 color){for(int yy=Mathf.Max(0,y);yy<Mathf.Min(Height,y+h);yy++)for(int xx=Mathf.Max(0,x);xx<Mathf.Min(Width,x+w);xx++)pixels[(Height-1-yy)*Width+xx]=color;}
void Border(int x,int y,int w,int h,Color32 color){Fill(x,y,w,1,color);Fill(x,y+h-1,w,1,color);Fill(x,y,1,h,color);Fill(x+w-1,y,1,h,color);}
static readonly Color32 Black=new Color32(0,0,0,255),Red=new Color32(255,0,0,255),Blue=new Color32(0,0,109,255);
void Text(string text,int x,int y,bool selected=false,int advance=8)
{
    text=prompts.Rewrite(text);
    // The font strip holds one 8x8 glyph per entry in Chars, laid side by side. With 51 characters
    // the stride is 408, and 'A' (index 10) starts at column 80.
    Color32[] f=selected?gold:blue;int stride=Chars.Length*8;string t=text.ToUpperInvariant();
    for(int i=0;i<t.Length;i++)
    {
        // Characters missing from Chars draw nothing but still advance x. Transparent font pixels
        // leave the background showing.
        char c=t[i];int g=Chars.IndexOf(c);
        if(g>=0)for(int py=0;py<8;py++)for(int px=0;px<8;px++)
        {
            // Glyph rows are read as 7-py because the font texture is also bottom-up.
            int xx=x+px,yy=y+py;Color32 src=f[(7-py)*stride+g*8+px];
            if(src.a>0&&xx>=0&&xx<Width&&yy>=0&&yy<Height)
                pixels[(Height-1-yy)*Width+xx]=src;
        }
        x+=advance;
    }
}
void Center(string text,int y,bool selected=true,int advance=8)
{text=prompts.Rewrite(text);Text(text,(Width-text.Length*advance)/2,y,selected,advance);}
void Card(string title)
{
    Array.Copy(main,pixels,pixels.Length);
    Fill(12,48,296,168,Black);Border(12,48,296,168,Blue);
    Center(title,60);Fill(24,76,272,1,Blue);
}
public Texture2D Opening(bool hasContinue,int selected,string message="",
    Texture2D background=null,bool showButtons=true)
{
    if(background==null)background=Image("Intro/frame_072");
    // The key includes the background name so a new intro frame redraws.
    if(!Begin("OPENING"+hasContinue+selected+message+background.name+showButtons))
        return Texture;
    Array.Copy(background.GetPixels32(),pixels,pixels.Length);
    Fill(0,205,Width,19,Black);
    if(showButtons)
    {
        int count=hasContinue?2:1;
        for(int i=0;i<count;i++)
        {
            int y=OpeningY(i,hasContinue);
            if(i==selected)Border(92,y-1,136,9,Red);
            string prompt=prompts.Family==RashInputFamily.Keyboard? "ENTER":
                prompts.Select;
            Center((i==0?"NEW GAME":"CONTINUE")+(i==selected?" - "+prompt:""),y,i==selected);
        }
    }
    else Center("PRESS "+prompts.Select+" TO SKIP",211,true,7);
    if(message.Length>0){Fill(8,180,304,16,Black);Center(message,184,true,7);}
    return Commit();
}
/// <summary>
/// With CONTINUE the rows sit at 206 and 216, otherwise a single row sits at 211.
/// </summary>
static int OpeningY(int index,bool hasContinue)
{return hasContinue?206+index*10:211;}
/// <summary>
/// Scales the same 136x9 box drawn around the selected opening row into destination space. y counts
/// from the top, as in the drawing calls.
/// </summary>
public static Rect OpeningHitRect(int index,bool hasContinue,Rect destination)
{
    return new Rect(destination.x+92f*destination.width/Width,
        destination.y+(OpeningY(index,hasContinue)-1)*destination.height/Height,
        136f*destination.width/Width,9f*destination.height/Height);
}
public Texture2D Main(string country,int level,int cash,int selected,string[] items,
    float animationTime=-1f,string playerName="PLAYER A",bool animateBackground=true,
    bool completed=false)
{
    float clock=animationTime<0?Time.unscaledTime:animationTime;int motionFrame=0;
    // A static background keeps motionFrame at 0, so it never triggers a redraw by itself.
    Color32[] background=animateBackground?MotionFrame(clock,out motionFrame):main;
    // The pin toggles between red and black every half second: floor(t*2) alternates between even
    // and odd.
    bool locationBright=Mathf.FloorToInt((animationTime<0?Time.unscaledTime:animationTime)*2)%2==0;
    if(!Begin("MAIN"+country+level+cash+selected+locationBright+playerName+motionFrame+completed,background))return Texture;
    MapLocation(country,locationBright);
    Text(RashPlayerProfile.CleanName(playerName),8,152,true);Text("$"+cash,112,152,true);
    Text("LEVEL:"+level,8,168,true);
    Text(completed?"WORLD TOUR COMPLETE":"NEXT RACE: "+country,
        completed?136:152,168,true);
    for(int i=0;i<items.Length;i++)
    {
        // Items fill two columns at x 48 and 176, with a new row every 16 pixels from y 184.
        int x=i%2==0?48:176,y=184+(i/2)*16;
        if(i==selected)Border(x-7,y-5,112,18,Red);
        Text(items[i],x,y,i==selected);
    }
    Center(prompts.Select+" SELECT",216,false,7);return Commit();
}
void MapLocation(string country,bool bright)
{
    if(pinLibrary==null)pinLibrary=JsonUtility.FromJson<MapPins>(
        Resources.Load<TextAsset>("RoadRash3/Menus/Pins/pins").text);
    // Matches the country by name or key. The last match wins, and no match falls back to index 0.
    int index=0;for(int i=0;i<7;i++)
    if(string.Equals(RashCountryCatalog.Get(i).name,country,StringComparison.OrdinalIgnoreCase)||
       string.Equals(RashCountryCatalog.Get(i).key,country,StringComparison.OrdinalIgnoreCase))
        index=i;
    // The pins file needs an entry for every index, and the 8x8 pin is written without clipping.
    // Its x and y must keep it fully on screen.
    var pin=Array.Find(pinLibrary.pins,p=>p.country==index);
    string name=pin.key+(bright?"_red":"_black");Color32[] image;
    if(!pinImages.TryGetValue(name,out image))
        {image=Read("Pins/"+name);pinImages[name]=image;}
    for(int y=0;y<8;y++)for(int x=0;x<8;x++)
    {
        Color32 c=image[(7-y)*8+x];
        if(c.a>0)pixels[(Height-1-pin.y-y)*Width+pin.x+x]=c;
    }
}
public Texture2D Track(string[] countries,int index,int level,
    RashCampaignProgress progress=null,float animationTime=-1f)
{
    if(flagLibrary==null)flagLibrary=JsonUtility.FromJson<FlagLibrary>(
        Resources.Load<TextAsset>("RoadRash3/Menus/Flags/clips").text);
    FlagClip clip=Array.Find(flagLibrary.clips,c=>c.country==index);
    // The flag frame follows the same floor(time/frameSeconds) modulo frame count as the menu
    // motion.
    int frame=Mathf.FloorToInt((animationTime<0?Time.unscaledTime:animationTime)/
        flagLibrary.frameSeconds)%clip.frames.Length;Color32[] card;
    if(!countryCards.TryGetValue(index,out card))
    {
        card=Resources.Load<Texture2D>("RoadRash3/Menus/Tracks/"+RashCountryCatalog.Get(index).key)
            .GetPixels32();
        countryCards[index]=card;
    }
    // progress.Version is in the key so a change in qualification redraws the card.
    if(!Begin("TRACK"+index+level+(progress==null?0:progress.Version)+"_"+frame,card))
        return Texture;
    CopyImage(Image("Flags/"+clip.frames[frame]),flagLibrary.x,flagLibrary.y);
    // Level images exist for levels 2 to 5. Higher levels reuse level_5.
    if(level>1)CopyImage(Image("Tracks/level_"+Mathf.Clamp(level,1,5)),24,96);
    if(progress!=null&&progress.Qualified(level,index))
    {Laurel(4,108);Text("QUALIFIED",140,148,true);}
    Fill(0,160,Width,64,Black);
    Text($"{countries[index]}  LEVEL {level}",8,168,true);
    // Level 1 maps to index 0, and anything above 5 reads the fifth distance.
    Text(RashCountryCatalog.Get(index).miles[
        Mathf.Clamp(level-1,0,4)].ToString("0.0",CultureInfo.InvariantCulture)+" MILES",
        240,168,true);
    int column=0;
    for(int i=0;i<countries.Length;i++)
    {
        if(!RashCampaignProgress.Available(i,level))continue;
        // Only available countries take a slot, so the list packs into three columns 104 pixels
        // apart with no gaps. Rows are 12 pixels apart.
        int x=8+column%3*104,y=184+column/3*12;
        column++;
        if(i==index)Border(x-4,y-2,100,11,Red);
        Text(countries[i],x,y,i==index);
        if(progress!=null&&progress.Qualified(level,i))
        {
            Fill(x+86,y+2,3,3,new Color32(109,219,36,255));
            Fill(x+87,y+1,1,5,new Color32(219,219,0,255));
        }
    }
    return Commit();
}
void Laurel(int x,int y)
{
    var line=new Color32(182,146,0,255);var light=new Color32(255,219,36,255);
    for(int side=-1;side<=1;side+=2)for(int i=0;i<5;i++)
    {
        // Five leaves per side, mirrored around x+9. Their offset shrinks from 6 to 4 going down,
        // so the left leaves run from x+3 to x+5.
        int xx=x+9+side*(6-i/2),yy=y+3+i*3;
        Fill(xx-1,yy-2,5,5,new Color32(0,36,36,255));
        Fill(xx,yy,3,2,line);
        Fill(xx+(side<0?1:-1),yy-1,2,1,light);
    }
    Fill(x+7,y+18,6,2,new Color32(219,182,0,255));
}
public Texture2D Shop(string bike,int index,int cash)
{
    if(!Begin("SHOP"+bike+index+cash,shop))return Texture;
    Text("PLAYER A",16,152,true);Text("CASH+TRADE $"+cash,128,152,true);Border(20,174,280,20,Red);
    Center(bike,180);Center("LEFT / RIGHT BROWSE",200,false);
    Center("ATTACK / ESC RETURN",212,false);return Commit();
}
public Texture2D Shop(RashGarage garage,RashShop state,string playerName="PLAYER A")
{
    string key="GARAGE"+garage.Version+"_"+garage.Cash+"_"+garage.OwnedBike+"_"
        +state.Page+"_"+state.Category+"_"+state.Cursor+"_"+state.HomeSelection+
        "_"+state.Confirm+"_"+state.Yes+"_"+state.Message+"_"+playerName;
    if(!Begin(key,shop))return Texture;
    // On the home page the first four entries show their own art. Beyond those the last chosen
    // category art stays, clamped to 0-3.
    if(state.Page==0)CopyImage(Image("Shop/home_"+(state.Cursor<4?state.Cursor:
        Mathf.Clamp(state.HomeSelection,0,3))),0,0);
    if(state.Page==1)CopyImage(Image("Shop/bike_"+state.SelectedBike),0,0);
    if(state.Page==2)CopyImage(Image("Shop/"+(state.Cursor<4?
        "upgrade_"+state.Cursor:"upgrades")),0,0);
    // Page 3 draws only the shop background above this panel.
    Fill(0,144,Width,80,Black);
    if(state.Page==0)
    {
        Text(playerName,40,152,true);Text("CASH+TRADE",128,152,true);
        Text("$"+(garage.Cash+garage.TradeIn),232,152,true);
    }
    else if(state.Page==2)Center(playerName+": $"+garage.Cash,146,true,7);
    else
    {
        Fill(0,140,Width,4,Black);Text(playerName,8,142,true,7);
        Text("CASH+TRADE $"+(garage.Cash+garage.TradeIn),132,142,true,7);
    }
    if(state.Confirm)
    {
        string name=state.Page==1?RashBikeCatalog.Get(state.SelectedBike).name:
            RashShop.UpgradeNames[state.Cursor];
        int price=state.Page==1?RashBikeCatalog.Get(state.SelectedBike).price:
            RashBikeCatalog.UpgradePrice(garage.OwnedBike,state.Cursor);
        Center("BUY "+name+"?",160,true,7);
        // A bike purchase adds the trade-in back. Cash 5000, price 3000 and trade-in 1000 leave
        // 3000. Unlimited money shows the cash unchanged.
        Center("$"+price+"   CASH AFTER $"+(garage.UnlimitedMoney?garage.Cash:garage.Cash-price+(state.Page==1?
            garage.TradeIn:0)),174,true,7);
        Border(state.Yes?72:184,190,64,16,Red);Text("YES",88,194,state.Yes);
        Text("NO",200,194,!state.Yes);Center("BRAKE / START YES   ATTACK BACK",212,false,7);
    }
    else if(state.Page==1)
    {
        for(int i=0;i<6;i++)
        {
            int x=i<3?8:168,y=158+i%3*14;
            if(i==state.Cursor)Border(x-3,y-2,152,12,Red);
            Text(i==5?"EXIT":RashBikeCatalog.Get(state.Category*5+i).name,x,y,
                i==state.Cursor,7);
        }
        string notice=state.Message;
        if(notice.Length==0&&state.Cursor<5)
        {
            var preview=RashBikeCatalog.Get(state.SelectedBike);
            notice=(preview.index==garage.OwnedBike?"YOUR BIKE":"")+
                (preview.nitro>0?"  NITRO CHARGES "+preview.nitro:"");
        }
        Center(notice,202,true,7);
        Center("BRAKE / START SELECT  ATTACK BACK",216,false,7);
    }
    else
    {
        var labels=state.Page==0?
            new[]{"SCRAPPERS","STRIKERS","PREDATORS","UPGRADES","CUSTOMIZE","EXIT"}:
            state.Page==3?new[]{"BIKE COLOR","PLAYER COLOR","BACK"}:
            RashShop.UpgradeNames;
        // Columns are indexed by item, not by grid slot. GridSlot only decides which of the two
        // rows an item sits on.
        int[] shopColumns={12,109,214,12,109,214};
        int[] upgradeColumns={8,56,248,136,208};
        int[] columns=state.Page==0?shopColumns:upgradeColumns;
        // The upgrade page always shows five entries, and the fifth is labelled EXIT.
        for(int i=0;i<(state.Page==2?5:labels.Length);i++)
        {
            int visual=RashShop.GridSlot(i,state.Page==2);
            int y=visual<3?184:200;
            string label=state.Page==2&&i==4?"EXIT":labels[i];
            if(i==state.Cursor)Border(columns[i]-4,y-4,
                label.Length*8+8,16,Red);
            Text(label,columns[i],y,i==state.Cursor,8);
        }
        if(state.Page==2&&state.Cursor<4)
        {
            Text(RashOptions.UpgradeDescriptions[state.Cursor],16,162,true,7);
            string price="$"+RashBikeCatalog.UpgradePrice(garage.OwnedBike,state.Cursor);
            // Right-aligns the price to x 304 at 7 pixels per character.
            Text(price,304-price.Length*7,162,true,7);
        }
        string notice=state.Message;
        if(notice.Length==0&&state.Page==2&&state.Cursor<4&&
           (garage.Upgrades&(1<<state.Cursor))!=0)notice="UPGRADE INSTALLED";
        Center(notice.Length>0?notice:"BRAKE SELECT  ATTACK BACK",216,
            notice.Length>0,7);
    }
    return Commit();
}
public Texture2D Options()
{return Options(new RashOptions(),new RashPlayerProfile(),new RashGarage(false,null),new RashInventory(),false);}
public Texture2D Options(RashOptions state,RashPlayerProfile player,RashGarage garage,
    RashInventory inventory,bool hasSave)
{
    var lifetime=player.stats;
    string key="OPTIONS_"+state.DevCursor+"_"+RashGraphicsSettings.WorldHeight+"_"+RashGraphicsSettings.WorldSamples+"_"+RashSpeedEdges.Mode+"_"+state.GraphicsCursor+"_"+RashGraphicsSettings.VSyncEnabled+"_"+state.Page+"_"+
        state.Cursor+"_"+state.Character+"_"+state.Draft+"_"+state.Message+
        "_"+state.CheatCursor+"_"+state.Country+"_"+state.Level+"_"+
        state.LoadYes+"_"+state.UnlimitedMoney+"_"+inventory.HeldWeapon+
        "_"+player.name+"_"+player.riderColor+"_"+player.bikeColor+
        "_"+player.vibrationDisabled+"_"+state.SoundCursor+"_"+RashAudioSettings.Master+"_"+RashAudioSettings.Music+"_"+RashAudioSettings.Effects+"_"+RashAudioSettings.Engine+"_"+hasSave+"_"+lifetime.milesDriven+"_"+lifetime.racesCompleted+"_"+lifetime.hitsLanded+"_"+lifetime.hitsReceived+"_"+lifetime.wrecks+"_"+lifetime.busted;
    // Developer choices only join the key while that page is open.
    if(state.Page==RashOptions.View.Developer)
        key+=string.Join("|",state.DeveloperChoices);
    key+="|"+string.Join("|",state.CheatChoices)+"|"+state.WeatherCursor+"|"+string.Join("|",state.WeatherChoices);
    if(state.Page==RashOptions.View.PoliceSpawn)key+=
        "|"+state.PoliceCursor;
    if(!Begin(key))return Texture;
    // Page 0 is the root menu.
    string title=state.Page==0?"GAME OPTIONS":state.Page==RashOptions.View.Name?"SET NAME":
        state.Page==RashOptions.View.Developer?"DEVELOPER":state.Page==RashOptions.View.PoliceSpawn?"SPAWN POLICE":
        state.Page==RashOptions.View.Graphics?"GRAPHICS":state.Page==RashOptions.View.Sound?"SET SOUND":state.Page==RashOptions.View.RiderColor?"SET PLAYER COLOR":
        state.Page==RashOptions.View.BikeColor?"SET BIKE COLOR":
        state.Page==RashOptions.View.Stats?"LIFETIME STATS":
        state.Page==RashOptions.View.Weather?"WEATHER":
        state.Page==RashOptions.View.Cheats?"DEBUG CHEATS":
        state.Page==RashOptions.View.Level?"LEVEL SELECT":
        state.Page==RashOptions.View.Weapon?"CHOOSE WEAPON":
        state.Page==RashOptions.View.NewGame?"NEW GAME?":"LOAD GAME?";
    Card(title);
    if(state.Page==RashOptions.View.Root)
    {
        for(int i=0;i<RashOptions.Items.Length;i++)
        {
            int y=80+i*9;
            if(i==state.Cursor)Border(32,y-2,256,10,Red);
            // Entry 6 is replaced by a live vibration label.
            string item=i==6?"VIBRATION: "+
                (player.vibrationDisabled?"OFF":"ON"):RashOptions.Items[i];
            Text(item,40,y,i==state.Cursor,7);
        }
    }
    else if(state.Page==RashOptions.View.Name)
    {
        for(int i=0;i<10;i++)
        {
            int x=88+i*14;
            // The draft is padded to 10 characters so every slot has one. Anything past 10
            // characters is not shown.
            Text(state.Draft.PadRight(10)[i].ToString(),x,100,true,8);
            Fill(x,111,8,1,Blue);
            if(i==state.Character)Border(x-3,96,14,20,Red);
        }
        Center("LEFT / RIGHT CHOOSE POSITION",134,false,7);
        Center("UP / DOWN CHANGE CHARACTER",148,false,7);
        Center("BRAKE / START SAVE NAME",170,true,7);
        Center("ATTACK / ESC CANCEL",184,false,7);
    }
    else if(state.Page==RashOptions.View.PoliceSpawn)
    {
        for(int i=0;i<RashOptions.PoliceChoices.Length;i++)
            Text(RashOptions.PoliceChoices[i],40,65+i*16,
                state.PoliceCursor==i,7);
    }
    else if(state.Page==RashOptions.View.Developer)
    {
        string[] devs=state.DeveloperChoices;
        // Pages of 8 entries: a cursor of 13 shows entries 8 to 15.
        int start=state.DevCursor/8*8;
        for(int i=start;i<Mathf.Min(start+8,devs.Length);i++)
            Text(devs[i],40,65+(i-start)*16,state.DevCursor==i,7);
    }
    else if(state.Page==RashOptions.View.Graphics)
    {
        var labels=RashGraphicsSettings.Items;
        for(int i=0;i<labels.Length;i++)
        {
            int y=80+i*22;
            if(i==state.GraphicsCursor)Border(24,y-3,272,17,Red);
            Center(labels[i],y,i==state.GraphicsCursor,7);
        }
        Center("LEFT / RIGHT ADJUST",196,false,7);
    }
    else if(state.Page==RashOptions.View.Sound)
    {
        RashAudioSettings.Load();
        for(int i=0;i<4;i++)
        {
            Center(RashAudioSettings.Label(i),84+i*24,i==state.SoundCursor,7);
            if(i==state.SoundCursor)Border(24,80+i*24,272,18,Red);
        }
        Center("LEFT / RIGHT ADJUST",186,false,7);
    }
    else if(state.Page==RashOptions.View.RiderColor||state.Page==RashOptions.View.BikeColor)
    {
        int selected=state.Page==RashOptions.View.RiderColor?
            player.riderColor:player.bikeColor;
        for(int i=0;i<RashOptions.Colors.Length;i++)
        {
            // Eight colours per column, with columns 93 pixels apart.
            int x=14+i/8*93,y=81+i%8*14;
            if(i==selected)Border(x-3,y-2,88,12,Red);
            Text(RashOptions.Colors[i],x,y,i==selected,7);
        }
        AppearancePreview(player,202,84);
    }
    else if(state.Page==RashOptions.View.Stats)
    {
        string[] labels={"MILES DRIVEN","RACES COMPLETED","HITS LANDED","HITS RECEIVED","WRECKS","BUSTED"};
        string[] values={lifetime.milesDriven.ToString("0.00",CultureInfo.InvariantCulture),lifetime.racesCompleted.ToString(),lifetime.hitsLanded.ToString(),lifetime.hitsReceived.ToString(),lifetime.wrecks.ToString(),lifetime.busted.ToString()};
        for(int i=0;i<6;i++)
        {
            Text(labels[i],28,88+i*16,true,7);
            Text(values[i],216,88+i*16,true,7);
        }
    }
    else if(state.Page==RashOptions.View.Weather)
    {
        for(int i=0;i<state.WeatherChoices.Length;i++)
            Text(state.WeatherChoices[i],36,90+i*22,
                state.WeatherCursor==i,7);
    }
    else if(state.Page==RashOptions.View.Cheats)
    {
        var cheats=state.CheatChoices;
        for(int i=0;i<cheats.Length;i++)
        {
            int y=90+i*22;
            if(i==state.CheatCursor)Border(28,y-3,264,15,Red);
            Text(cheats[i],36,y,i==state.CheatCursor,7);
        }
    }
    else if(state.Page==RashOptions.View.Level)
    {
        Center(RashCountryCatalog.Get(state.Country).name,96);
        Center("LEVEL "+state.Level,120);
        Center("LEFT / RIGHT COUNTRY",148,false,7);
        Center("UP / DOWN LEVEL",162,false,7);
        Center("ORIGINAL LEVEL ROUTE",180,false,7);
    }
    else if(state.Page==RashOptions.View.Weapon)
    {
        Center(RashCombat.WeaponName(inventory.HeldWeapon),108);
        Center("LEFT / RIGHT OR UP / DOWN",140,false,7);
        Center("WEAPON IS HIDDEN UNTIL USED",164,false,7);
    }
    else if(state.Page==RashOptions.View.NewGame)
    {
        Center("START A FRESH GAME?",96,true,7);
        Center("RESETS CURRENT PROGRESS",116,false,7);
        Center("REPLACES YOUR CONTINUE SAVE",132,false,7);
        Border(state.LoadYes?72:184,152,64,16,Red);
        Text("YES",88,156,state.LoadYes);
        Text("NO",200,156,!state.LoadYes);
    }
    else if(state.Page==RashOptions.View.Load)
    {
        Center(hasSave?"RESTORE YOUR SAVED GAME?":
            "NO SAVED GAME",100,true,7);
        Center("CURRENT PROGRESS WILL BE REPLACED",124,false,7);
        Border(state.LoadYes?72:184,152,64,16,Red);
        Text("YES",88,156,state.LoadYes);Text("NO",200,156,!state.LoadYes);
    }
    if(state.Message.Length>0)Center(state.Message,196,true,7);
    Center("BRAKE / START SELECT  ATTACK / ESC BACK",208,false,7);
    return Commit();
}
Color32[] previewSource;
void AppearancePreview(RashPlayerProfile player,int x,int y)
{
    // The sprite is copied through a RenderTexture and ReadPixels so its pixels can be read. The
    // active target is restored afterwards. The result is decoded once and kept.
    if(previewSource==null)
    {
        var library=JsonUtility.FromJson<RashRiderAnimation.Library>(
            Resources.Load<TextAsset>("RoadRash3/Combat/combat_clips").text);
        var source=Resources.Load<Texture2D>("RoadRash3/Combat/"+library.idle);
        var temporary=RenderTexture.GetTemporary(source.width,source.height,0,RenderTextureFormat.ARGB32);
        var previousRender=RenderTexture.active;
        Graphics.Blit(source,temporary);RenderTexture.active=temporary;
        var readable=new Texture2D(source.width,source.height,TextureFormat.RGBA32,false);
        readable.ReadPixels(new Rect(0,0,source.width,source.height),0,0);
        readable.Apply();previewSource=readable.GetPixels32();
        RenderTexture.active=previousRender;RenderTexture.ReleaseTemporary(temporary);
        UnityEngine.Object.Destroy(readable);
    }
    var appearance=RashRiderAppearance.ForPlayer(player.bikeColor,player.riderColor);
    // Exact matches of these six source colours are swapped for the player's bike and outfit
    // shades. Every other colour is drawn as it is.
    var sourceKit=new[]{new Color32(0,182,73,255),new Color32(0,109,73,255),new Color32(0,73,73,255),new Color32(146,219,219,255),new Color32(109,146,182,255),new Color32(73,109,146,255)};
    var selectedKit=new[]{(Color32)appearance.BikeLight,(Color32)appearance.BikeMid,(Color32)appearance.BikeDark,
        (Color32)appearance.OutfitLight,(Color32)appearance.OutfitMid,(Color32)appearance.OutfitDark};
    // Indexing assumes a 96x80 idle sprite. Only the right and bottom edges are clipped, so x and
    // y must not be negative.
    for(int yy=0;yy<80;yy++)for(int xx=0;xx<96;xx++)
    {
        var color=previewSource[(79-yy)*96+xx];if(color.a==0)continue;
        for(int i=0;i<6;i++)if(color.Equals(sourceKit[i])){color=selectedKit[i];break;}
        if(x+xx<Width&&y+yy<Height)pixels[(Height-1-y-yy)*Width+x+xx]=color;
    }
}
public Texture2D Results(RashRaceState race,string country,float elapsed,
    int adviserGrudge=0,int level=1,RashGarage.Receipt receipt=null)
{
    string status=race.State==RashRaceState.Phase.GameOver?
        (race.GameOverReason.Contains("BUST")?"busted":"wrecked"):
        (race.Place<=3?"qualified":"loss");
    // elapsed is part of the key, so every new time value redraws.
    string key="DIALOGUE"+status+country+elapsed+adviserGrudge+level+
        (receipt==null?-1:receipt.Cash);
    if(!Begin(key,ReadDialogue("background")))return Texture;
    RashPostRaceDialogue.Comment comment=RashPostRaceDialogue.Select(
        country,status,level,adviserGrudge);
    if(comment!=null)
    {
        var portrait=Resources.Load<Texture2D>("RoadRash3/Dialogue/"+comment.portrait);
        CopyImage(portrait,0,32);
        Text(comment.name,144,40,true);
        for(int i=0;i<comment.lines.Length;i++)
            Text(comment.lines[i],136,64+i*16,true);
    }
    Text("PLACE "+race.Place+" / 16",16,184,true);
    // Example: 125.37 seconds shows as 02:05.4.
    Text($"TIME {Mathf.FloorToInt(elapsed/60):00}:{elapsed%60:00.0}",160,184,true);
    // Example: a delta of -250 shows as -$250.
    if(receipt!=null)Center(receipt.Label+" "+(receipt.Delta>=0?"+":"-")+
        "$"+Math.Abs(receipt.Delta)+"   CASH $"+receipt.Cash,196,true,7);
    Center("PRESS START TO CONTINUE",210);
    return Commit();
}
static Color32[] ReadDialogue(string name)
{return Resources.Load<Texture2D>("RoadRash3/Dialogue/"+name).GetPixels32();}
/// <summary>
/// Copies every pixel, including transparent ones, flipping rows for the bottom-up layout and
/// clipping to the screen.
/// </summary>
void CopyImage(Texture2D texture,int x,int y)
{
    Color32[] colors=texture.GetPixels32();
    for(int yy=0;yy<texture.height;yy++)for(int xx=0;xx<texture.width;xx++)
    {
        int sx=x+xx,sy=y+yy;
        if(sx<0||sx>=Width||sy<0||sy>=Height)continue;
        pixels[(Height-1-sy)*Width+sx]=colors[(texture.height-1-yy)*texture.width+xx];
    }
}
public Texture2D ExitConfirmation(bool yes)
{
    if(!Begin("EXIT"+yes))return Texture;
    Card("EXIT GAME?");
    Center("RETURN TO DESKTOP?",92);
    Text("YES",84,130,yes);Text("NO",212,130,!yes);
    Border(yes?76:204,124,40,20,Red);
    Center(prompts.Footer,188,true,7);
    return Commit();
}
public Texture2D Pause(int selected,bool controls,string[] items)
{
    // The item texts are not in the key. The list must stay the same while the selection and view
    // are unchanged.
    if(!Begin("PAUSE"+selected+controls))return Texture;
    if(controls)
    {
        Fill(4,4,312,216,Black);Border(4,4,312,216,Blue);Center("CONTROLS",12);
        var rows=prompts.Controls;
        for(int i=0;i<rows.Length;i++)Text(rows[i],12,30+i*10,false,7);
        Center("BRAKE / START / ATTACK / ESC BACK",204,true,7);
    }
    else
    {
        Fill(40,28,240,172,Black);Border(40,28,240,172,Blue);Center("PAUSED",42);
        for(int i=0;i<items.Length;i++)
        {
            int y=72+i*24;
            if(i==selected)Border(64,y-5,192,18,Red);
            Center(items[i],y,i==selected);
        }
        Center("F2 HIDE / SHOW PAUSE",210,false);
        Center("UP / DOWN SELECT",178,false);
        Center("BRAKE CONFIRM  ATTACK RESUME",190,false,7);
    }
    return Commit();
}
public Texture2D ControllerSetup(int phase,string prompt,string device)
{
    // The prompt is not in the key. Each phase must keep one prompt, or a changed prompt will not
    // redraw.
    if(!Begin("PADSETUP"+phase+device))return Texture;
    Card("GENESIS / USB PAD SETUP");
    string deviceName=device.ToUpperInvariant();
    // 34 characters at 7 pixels each is 238, which fits inside the card.
    if(deviceName.Length>34)deviceName=deviceName.Substring(0,34);
    Center(deviceName,88,false,7);Center((phase+1)+" OF 6",112,false,8);
    Center(prompt,136);Center("RELEASE BETWEEN EACH STEP",160,false);
    Center("ESC CANCEL   MAPPING IS SAVED",192,false);
    return Commit();
}
public static Rect Destination(float width,float height)
{
    float ratio=Mathf.Min(width/Width,height/Height);
    // At or above native size the scale snaps to a whole number. The 0.005 tolerance stops a ratio
    // like 3.9999 from dropping a step. For a 1920x1080 window the ratio is 4.82, the scale 4, and
    // the result 1280x896 at (320,92). Below native size the fractional ratio is kept.
    float scale=ratio>=1f?Mathf.Floor(ratio+0.005f):ratio;
    return new Rect(Mathf.Floor((width-Width*scale)/2),
        Mathf.Floor((height-Height*scale)/2),Width*scale,Height*scale);
}
public static Rect PauseHitRect(int index,Rect destination)
{
    // 67 is 72-5, the top of the selected pause border. The 192x18 box matches the one drawn.
    return new Rect(destination.x+64f*destination.width/Width,
        destination.y+(67+index*24)*destination.height/Height,
        192f*destination.width/Width,18f*destination.height/Height);
}
public void Dispose(){if(Texture)UnityEngine.Object.Destroy(Texture);}
}
