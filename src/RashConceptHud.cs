using System.Globalization;
using UnityEngine;
using System.Text;

/// <summary>Cockpit HUD drawn over the painted instrument frame: tachometer, speed readout, odometer,
/// clock, place, life meters, mirrors, nitro lenses and the music plaque.</summary>
public static class RashConceptHud
{
    static Texture2D frame, lensOn, lensOff, pivot, stroke, speedBezel; static Texture font; static RenderTexture softFont;
    /// <summary>Loads the frame art and glyph sheet and builds the generated textures and materials once.</summary>
    static void Initialize()
    {
        // frame doubles as the initialized flag. Release clears it so the next Draw rebuilds
        // everything.
        if (frame) return;
        frame = Resources.Load<Texture2D>("Remaster/KickstandHud/frame");
        Texture2D sharp = Resources.Load<Texture2D>("Remaster/WreckHud/font");
        // Without the glyph sheet frame is cleared too, so Draw skips the HUD instead of baking with no materials.
        if (!frame || !sharp) { frame = null; return; }

        // Half-resolution, mipmapped copy of the glyph sheet so small glyphs do not shimmer.
        softFont = new RenderTexture(sharp.width / 2, sharp.height / 2, 0, RenderTextureFormat.ARGB32);
        softFont.name = "KICKSTAND softened instrument glyphs"; softFont.useMipMap = true;
        softFont.autoGenerateMips = false; softFont.filterMode = FilterMode.Trilinear;
        softFont.wrapMode = TextureWrapMode.Clamp; softFont.Create();
        // Blit changes the active target, so it is saved and restored. With autoGenerateMips off,
        // mips are built once here.
        RenderTexture old = RenderTexture.active; Graphics.Blit(sharp, softFont); softFont.GenerateMips();
        RenderTexture.active = old;
        font = softFont;
        paintMaterial = new Material(Resources.Load<Shader>("Remaster/KickstandHud/HudPaint"));
        mirrorMaterial = new Material(Resources.Load<Shader>("Remaster/KickstandHud/HudMirror"));
        painted = Target(frame.width, frame.height, "KICKSTAND bike-colored housings");
        leftGlass = Target(256, 144, "KICKSTAND left mirror aperture");
        rightGlass = Target(256, 144, "KICKSTAND right mirror aperture");
        speedBezel = MakeSpeedBezel();
        stroke = new Texture2D(32, 16, TextureFormat.RGBA32, false) {filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp};
        Color[] strokePixels = new Color[32*16];
        for (int y=0;y<16;y++) for (int x=0;x<32;x++)
            strokePixels[y*32+x] = new Color(1,1,1, Mathf.Clamp01(Mathf.Min(y,15-y)/3f));
        stroke.SetPixels(strokePixels); stroke.Apply();
        lensOn = MakeLens(true); lensOff = MakeLens(false);
        pivot = MakePivot();
        cachedTier = -1;
    }
    /// <summary>
    /// ArtTop plus DesignHeight gives the 941-unit canvas height LiveRect uses.
    /// </summary>
    const float DesignWidth=1672, DesignHeight=345;

    /// The sampled art is cropped from this global canvas top.
    const float ArtTop=596;
    /// <summary>
    /// Converts canvas y to strip y, e.g. 783 becomes 187.
    /// </summary>
    static Rect R(float x,float y,float w,float h){return new Rect(x,y-ArtTop,w,h);}
    public static Rect LiveRect(Rect rect,float width,float height)
    {
        // Must keep Draw's scale and anchor so rects from R line up with the live HUD. The rect is
        // in strip space, as R returns it.
        const float canvasWidth=DesignWidth, canvasHeight=ArtTop+DesignHeight;
        const float drivingScale=.82f; // same contraction as the live HUD
        float s=Mathf.Min(width/canvasWidth,height/canvasHeight)*drivingScale;
        return new Rect((width-canvasWidth*s)*.5f+rect.x*s,height-DesignHeight*s-5+rect.y*s,rect.width*s,rect.height*s);
    }

    /// <summary>
    /// Order must match the glyph sheet's cells left to right. Text and the plaque divide u by its
    /// 41 characters.
    /// </summary>
    const string Glyphs="0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ .:-/";
    static readonly Color Amber=new Color(1f,.65f,.06f), Ivory=new Color(.98f,.91f,.71f), Ink=new Color(.035f,.032f,.027f);
    static readonly Rect LeftAperture=R(122,642,285,160), RightAperture=R(1267,640,275,158);
    static readonly Vector4[] LeftPoints={new Vector4(.030f,.04f,0,0),new Vector4(.840f,.145f,0,0),new Vector4(.995f,.71f,0,0),
        new Vector4(.860f,.98f,0,0),new Vector4(.180f,.96f,0,0),new Vector4(.005f,.38f,0,0)};
    static readonly Vector4[] RightPoints={new Vector4(.13f,.1f,0,0),new Vector4(.85f,.01f,0,0),new Vector4(.99f,.2f,0,0),
        new Vector4(.83f,.94f,0,0),new Vector4(.12f,.99f,0,0),new Vector4(.01f,.73f,0,0)};
    /// <summary>
    /// Seven-segment masks for 0 to 9, indexed by the character minus '0'. Bit 0 is segment a.
    /// </summary>
    static readonly int[] Bits={63,6,91,79,102,109,125,7,127,111};
    static RenderTexture painted,leftGlass,rightGlass;
    public static int RacerCount{get{return 15;}}
    /// Needle length in design pixels; the dial runs from zero to MaxRpm in quarter-thousand ticks.
    public const float NeedleLength=115f;
    public static int PeakRpm; // whole engine RPM
    public static int MaxRpm
    {
        get
        {
            // Without a peak, tier 0 shows 10000, tier 1 13000 and any higher tier 16000.
            if (PeakRpm<=0) return FinishTier>0?(FinishTier==1?13000:16000):10000; // menu dashboard
            // Example: PeakRpm 9000 gives ceil(9.9)=10, so the dial ends at 11000, always at least
            // 1000 past 10% above the peak.
            return Mathf.CeilToInt(PeakRpm*.0011f)*1000+1000; // specified inclusive headroom
        }
    }
    public static int RedlineRpm{get{ if(PeakRpm<=0) return MaxRpm-2000;
            // Example: PeakRpm 9000 gives 9900/250=39.6, rounded to 40 ticks, so red starts at
            // 10000.
            return Mathf.RoundToInt(PeakRpm*1.1f/250)*250; // 10% above peak, rounded to the tick increment
        }}
    public static bool NitroVisible{get;private set;} public static int VisibleNitroCharges{get;private set;}
    public static int FinishTier; // menu-only visible engine-condition cycle
    public static string MusicTitle="";
    public static Color HousingColor=new Color(.36f,.79f,.06f);// fallback housing paint
    static int cachedTier=-1; // -1 forces the first tinted bake even when FinishTier stays at its default 0
    static Material paintMaterial,mirrorMaterial; static Color cachedPaint;

    /// <summary>Re-bakes the painted housings only when the tier or housing color changes;
    /// every HUD frame draws the cached destination.</summary>
    static void RefreshFrame()
    {
        int tier=Mathf.Clamp(FinishTier,0,2); if(tier==cachedTier && HousingColor==cachedPaint) return; cachedTier=tier; cachedPaint=HousingColor;
        paintMaterial.SetColor("_Paint",HousingColor); paintMaterial.SetFloat("_Wear",tier==0?1:tier==1?.5f:.12f);
        RenderTexture old=RenderTexture.active; Graphics.Blit(frame,painted,paintMaterial); RenderTexture.active=old;
    }

    static RenderTexture Target(int w,int h,string name)
    {
        RenderTexture target=new RenderTexture(w,h,0,RenderTextureFormat.ARGB32);target.name=name;
        target.filterMode=FilterMode.Bilinear;target.Create();return target;
    }
    static float scale=1;static Vector2 origin;
    static Rect ScreenRect(Rect r){return new Rect(origin.x+r.x*scale,origin.y+r.y*scale,r.width*scale,r.height*scale);}
    static Color tint=Color.white;
    static void Raw(Rect r,Texture texture,Rect uv)
    {
        // Graphics.DrawTexture treats a color of 0.5 as untinted, so the tint is halved to match
        // the IMGUI path.
        if(preview){Graphics.DrawTexture(r,texture,uv,0,0,0,0,tint*.5f);return;}
        Color old=GUI.color;GUI.color=tint;GUI.DrawTextureWithTexCoords(r,texture,uv);GUI.color=old;
    }
    static void Texture(Rect r,Texture texture){Raw(ScreenRect(r),texture,new Rect(0,0,1,1));}
    /// <summary>Solid-colored rectangle in design space.</summary>
    static void Fill(Rect r,Color color)
    {Color was=tint;tint=color;Texture(r,Texture2D.whiteTexture);tint=was;}
    static void Text(Rect r,string text,float height,Color color)
    {
        text=(text??"").ToUpperInvariant();
        // The cell height shrinks so the string fits the width at a 0.75 aspect. "10" in a 28-wide
        // rect allows 18.7, so a 17 request stands.
        float cellHeight=Mathf.Min(height,r.width/Mathf.Max(1,text.Length)/.75f),advance=cellHeight*.75f,x=r.center.x-text.Length*advance*.5f;
        Color was=tint;tint=color;
        for(int i=0;i<text.Length;i++)
        {
            // Characters missing from Glyphs leave a blank cell but still advance.
            int cell=Glyphs.IndexOf(text[i]);
            if(cell>=0)Raw(ScreenRect(new Rect(x+i*advance,r.center.y-cellHeight*.5f,advance,cellHeight)),font,
                new Rect(cell/(float)Glyphs.Length,0,1f/Glyphs.Length,1));
        }
        tint=was;
    }
    /// <summary>Line between two design-space points, drawn as a rotated soft-edged stroke texture.</summary>
    static bool preview;
    static void Stroke(Vector2 a,Vector2 b,float thickness,Color color)
    {
        a=origin+a*scale;b=origin+b*scale;float angle=Mathf.Atan2(b.y-a.y,b.x-a.x)*Mathf.Rad2Deg;Color was=tint;tint=color;
        if(preview)
        {
            // Rotates about a by moving a to the origin, rotating and moving back, on top of the
            // pixel matrix Render loaded.
            GL.PushMatrix();GL.MultMatrix(Matrix4x4.Translate(a)*Matrix4x4.Rotate(Quaternion.Euler(0,0,angle))*Matrix4x4.Translate(-a));
        }
        Matrix4x4 oldMatrix=Matrix4x4.identity;
        if(!preview)
        {
            // GUI.matrix is restored afterwards so the rotation does not leak into later IMGUI
            // calls.
            oldMatrix=GUI.matrix;GUIUtility.RotateAroundPivot(angle,a);
        }
        // The 1.5-unit padding offsets the transparent rows at the stroke texture's edges. The
        // strip starts at a and is centered on it vertically before rotation.
        Raw(new Rect(a.x,a.y-(thickness+1.5f)*scale*.5f,(b-a).magnitude,(thickness+1.5f)*scale),stroke?stroke:Texture2D.whiteTexture,new Rect(0,0,1,1));
        if(preview)GL.PopMatrix();else GUI.matrix=oldMatrix;tint=was;
    }

    /// Mirror camera image masked to the aperture's outline.
    static void Mirror(Texture camera,RenderTexture glass,Vector4[] points,Rect aperture)
    {
        if(!camera)return;
        RenderTexture old=RenderTexture.active; mirrorMaterial.SetVectorArray("_Points",points);
        // One-to-one source pixels; the art supplies the informative frame and its opacity mask.
        mirrorMaterial.SetFloat("_Aspect",aperture.width/aperture.height/(camera.width/(float)camera.height));
        Graphics.Blit(camera,glass,mirrorMaterial);
        RenderTexture.active=old;Texture(aperture,glass);
    }

    /// Horizontal bar meter filled from 0 to 100.
    static void Meter(Rect r,float value,Color color)
    {
        Fill(r,new Color(.018f,.028f,.019f));
        // Values read as 0..100. At zero or below only the dark track is drawn.
        float w=r.width*Mathf.Clamp01(value/100);
        if(w>0){Fill(new Rect(r.x,r.y,w,r.height),color);Fill(new Rect(r.x,r.y,w,2),Color.Lerp(color,Color.white,.3f));}
    }

    static readonly Color AmberOff=new Color(.075f,.045f,.015f);
    // Seven-segment bits: a,b,c,d,e,f,g.
    static void Digital(Rect r,string text,Color color)
    {
        float cell=r.width/text.Length,height=r.height,t=Mathf.Max(1.8f,height*.095f);
        for(int i=0;i<text.Length;i++)
        {
            float x=r.x+cell*i+t,y=r.y; char c=text[i];
            if(c==':'){Fill(new Rect(x+cell*.22f,y+height*.28f,t,t),color);Fill(new Rect(x+cell*.22f,y+height*.72f,t,t),color);continue;}
            if(c<'0'||c>'9')continue;
            int bits=Bits[c-48]; float cw=cell*.69f;
            // Order a to g: top, upper right, lower right, bottom, lower left, upper left, middle,
            // matching the bit index.
            Rect[] segments={new Rect(x+t,y,cw-t,t),new Rect(x+cw,y+t,t,height*.5f-t),new Rect(x+cw,y+height*.5f+t,t,height*.5f-2*t),
                new Rect(x+t,y+height-t,cw-t,t),new Rect(x,y+height*.5f+t,t,height*.5f-2*t),new Rect(x,y+t,t,height*.5f-t),new Rect(x+t,y+height*.5f,cw-t,t)};
            for(int s=0;s<7;s++)
            {
                // Unlit segments still draw in AmberOff, so every cell shows a faint eight.
                Fill(segments[s],(bits&(1<<s))!=0?color:AmberOff);
            }
        }
    }

    static Texture2D MakePivot()
    {
        Texture2D texture=new Texture2D(64,64,TextureFormat.RGBA32,false){filterMode=FilterMode.Bilinear};
        Color[] pixels=new Color[64*64];
        for(int y=0;y<64;y++)for(int x=0;x<64;x++)
        {
            Vector2 p=new Vector2((x-31.5f)/31,(y-31.5f)/31);float d=p.magnitude;
            // Dim metal hub with a bright bezel ring and an upper-left glare.
            float sphere=Mathf.Clamp01(1-d*d),bezel=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.68f,.87f,d))*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.9f,1,d)));
            float glare=Mathf.Exp(-((p.x+.25f)*(p.x+.25f)+(p.y-.28f)*(p.y-.28f))*16);
            Color dim=new Color(.055f+.07f*sphere,.055f+.065f*sphere,.050f+.060f*sphere);
            dim+=new Color(.18f,.16f,.13f)*bezel+new Color(.11f,.105f,.09f)*glare;dim.a=Mathf.Clamp01((1-d)*12);
            pixels[y*64+x]=dim;
        }
        texture.SetPixels(pixels);texture.Apply();return texture;
    }

    static Texture2D MakeSpeedBezel()
    {
        Texture2D texture=new Texture2D(436,300,TextureFormat.RGBA32,false){filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
        Color[] pixels=new Color[436*300];
        for(int y=0;y<300;y++)for(int x=0;x<436;x++)
        {
            // Raised 45-degree bezel around the digital speed window.
            float cx=Mathf.Abs((x+.5f)/4-54.5f),cy=Mathf.Abs((y+.5f)/4-37.5f);
            // Signed distance to a 53x36 half-size rectangle with 45-degree corners cut at
            // cx+cy=79. Dividing by the square root of two keeps diagonal distances in the same
            // units as the sides.
            float edge=Mathf.Max(Mathf.Max(cx-53,cy-36),(cx+cy-79)/1.414214f);
            Color color=edge>-1?new Color(.12f,.11f,.1f):edge>-3?new Color(.43f,.41f,.37f):edge>-5?new Color(.19f,.18f,.17f):new Color(.025f,.023f,.02f);
            color.a=Mathf.Clamp01(.5f-edge);pixels[y*436+x]=color;
        }
        texture.SetPixels(pixels);texture.Apply();return texture;
    }

    /// Tachometer: ticks and numerals up to MaxRpm, redline band, digital speed and the needle.
    static void Dial(float speed,float maximum,float elapsed)
    {
        Texture(R(663,783,109,75),speedBezel); // faint raised bezel
        Vector2 center=new Vector2(720,162);
        // Live races follow the engine voice's RPM; previews derive the needle from speed.
        float fraction=!preview&&RashEngineVoice.Enabled?RashEngineVoice.RpmNormalized
            :Mathf.Clamp01((speed)/Mathf.Max(1,maximum));
        // MaxRpm 11000 gives 11 numerals and 44 quarter ticks, drawn as 45 strokes including both
        // ends.
        int majorCount=MaxRpm/1000, visible=majorCount*4;
        for(int i=0;i<=visible;i++)
        {
            // The scale sweeps 260 degrees clockwise from 140 degrees, since screen y points down.
            float angle=(140+i/(float)visible*260)*Mathf.Deg2Rad;Vector2 direction=new Vector2(Mathf.Cos(angle),Mathf.Sin(angle));
            bool major=i%4==0;
            Stroke(center+direction*(major?108f:115f),center+direction*123f,major?3f:1.5f,i*250>=RedlineRpm?new Color(.7f,.13f,.06f):Ink);
            // Numerals shrink when the dial has more than 13 thousands so they do not crowd.
            if(major)Text(new Rect(center.x+direction.x*92-14,center.y+direction.y*92-12,28,24),(i/4).ToString(),majorCount>13?15:17,Ink);
        }
        Text(R(660,705,112,25),"RPM",20f,Ink);Text(R(669,728,94,18),"X1000",13f,Ink);
        Digital(R(675,795,86,33),RashHudGraphics.DisplayMph(speed,maximum,elapsed).ToString("000"),Amber);Text(R(680,833,74,16),"MPH",14f,Ivory);
        // Uses the tick mapping, so fraction 1 lands on the MaxRpm tick.
        float needle=(140+fraction*260)*Mathf.Deg2Rad;
        Vector2 along=new Vector2(Mathf.Cos(needle),Mathf.Sin(needle)),tip=center+along*NeedleLength;
        // Red needle with a drop shadow and a light highlight line.
        Stroke(center-along*12+new Vector2(2,2),tip+new Vector2(2,2),8,new Color(.06f,.03f,.02f,.5f));
        Stroke(center-along*12,tip,5,new Color(.88f,.075f,.025f));
        Stroke(center-new Vector2(.7f,.7f),tip-new Vector2(.7f,.7f),1.4f,new Color(1,.38f,.17f));
        Texture(new Rect(center.x-14,center.y-14,28,28),pivot); // hub above the needle
    }

    /// Rolling odometer digit, clipped to its drum window.
    static void OdoDigit(Rect window,int digit,float offset)
    {
        Rect digitArea=new Rect(window.x+1,window.y+offset+1,window.width-2,window.height-2);
        float top=Mathf.Max(digitArea.y,window.y),bottom=Mathf.Min(digitArea.yMax,window.yMax);if(bottom<=top)return;
        Color was=tint;tint=Ivory;
        // Texture v runs bottom-up, so clipping the digit's bottom raises the v start. Digits fill
        // the first ten glyph cells, so a digit is its own cell index.
        Raw(ScreenRect(new Rect(digitArea.x,top,digitArea.width,bottom-top)),font,new Rect(digit/(float)Glyphs.Length,(digitArea.yMax-bottom)/digitArea.height,1f/Glyphs.Length,(bottom-top)/digitArea.height));
        tint=was;
    }
    static void Odometer(float miles)
    {
        Rect window=R(948,746,111,29);
        // 3.27 miles gives tenths 32.7, whole 32 and fraction .7, so the drums read 03.2 with no
        // roll yet. Negative mileage reads as zero.
        float tenths=Mathf.Max(0,miles)*10;float whole=Mathf.Floor(tenths),fraction=tenths-whole;float step=30f;
        for(int column=0;column<3;column++)
        {
            int place=column==0?100:column==1?10:1;int digit=Mathf.FloorToInt(tenths/place)%10;
            // Drums roll only in the last fifth of each tenth, carrying into higher drums at 9.
            float blend=(place==1||whole%place>=place-1)?Mathf.SmoothStep(0,1,Mathf.InverseLerp(.8f,1,fraction)):0;
            // The tenths drum sits right of the decimal point.
            Rect drum=new Rect(window.x+column*step+(column==2?8:0),window.y,step-3,window.height);
            // The window is static, only the digit strip slides.
            OdoDigit(drum,digit,-blend*window.height);
            // The next digit rises from one window height below. At blend 0 it is fully clipped.
            OdoDigit(drum,(digit+1)%10,(1-blend)*window.height);
        }
        Text(R(1003,763,12,12),".",13f,Ivory); // decimal point
        Text(R(1070,748,36,24),"MI",16f,Ivory);
    }

    // Writes into the existing RenderTextures rather than allocating a new texture per frame.
    public static void Draw(float width,float height,float speed,float elapsed,int place,float health,float bike,float miles,RashRaceState.Rival rival,int nitro,bool boost,string name,float max,Texture left,Texture right)
    {
        // OnGUI also runs for layout and input events, so drawing happens only on Repaint.
        // Previews run outside OnGUI, where Event.current can be null.
        if(!preview&&Event.current!=null&&Event.current.type!=EventType.Repaint)return;Initialize();
        if(!frame) return;RefreshFrame();
        // Live layout fits the full 941-unit canvas at 82% and anchors the strip 5 pixels above
        // the bottom. Previews keep the scale and origin set before the call.
        if(!preview){scale=Mathf.Min(width/DesignWidth,height/(ArtTop+DesignHeight))*.82f;origin=new Vector2((width-DesignWidth*scale)*.5f,height-DesignHeight*scale-5);}
        tint=Color.white;
        Mirror(left,leftGlass,LeftPoints,LeftAperture);Mirror(right,rightGlass,RightPoints,RightAperture);
        // Punched cavities behind the art layer.
        Fill(R(979,821,153,38),Ink); // bike-condition window
        Fill(R(150,871,239,24),Ink);Fill(R(1287,871,231,24),Ink); // life-meter cavities
        Meter(R(155,875,229,15),health,new Color(.27f,.95f,.04f));
        Meter(R(1292,875,220,15),rival==null?0:rival.Health,new Color(1,.34f,.035f));
        Meter(R(986,827,139,27),bike,new Color(.27f,.92f,.05f));
        // The painted art spans the whole canvas, so it starts ArtTop above the strip. Everything
        // drawn before it shows only through its openings.
        Texture(new Rect(0,-ArtTop,DesignWidth,ArtTop+DesignHeight),painted);
        // Minutes wrap at 100 to stay two digits: 134 s reads 02:14.
        Digital(R(882,669,112,28),string.Format("{0:00}:{1:00}",(int)elapsed/60%100,(int)elapsed%60),Amber);
        Text(R(1042,662,108,38),place+"/"+RacerCount,27f,Ivory);
        Odometer(miles);
        Text(R(909,828,65,27),"BIKE",18f,Ivory);
        Text(R(155,837,226,24),RashPlayerProfile.CleanName(name),23f,Ivory);
        Text(R(1290,837,229,24),rival==null?"NO RIDER":rival.Name,23f,Ivory);
        DrawMusicPlaque();
        Dial(speed,max,elapsed);
        // Any negative count hides the canister. The published count is clamped to 0..8, one per
        // lens.
        NitroVisible=nitro>=0;VisibleNitroCharges=NitroVisible?Mathf.Clamp(nitro,0,8):0;
        if(NitroVisible)DrawNitro(nitro,boost);
        tint=Color.white;
    }

    // Nitro canister: one lit lens per remaining charge, BOOST label while boosting.
    static void DrawNitro(int charges,bool boost){Fill(R(898,630,8,17),new Color(.19f,.2f,.19f));Fill(R(1130,630,8,17),new Color(.19f,.2f,.19f));
        Fill(R(884,600,271,34),new Color(.055f,.070f,.075f)); // recessed canister
        Fill(R(888,604,263,26),new Color(.017f,.019f,.020f));
        Text(R(895,607,58,19),boost?"BOOST":"NITRO",12f,Ivory);
        for(int i=0;i<8;i++)Texture(R(960+i*23,608,17,17),i<Mathf.Clamp(charges,0,8)?lensOn:lensOff);
    }
    static Texture2D MakeLens(bool on)
    {
        Texture2D t=new Texture2D(48,48,TextureFormat.RGBA32,false){filterMode=FilterMode.Bilinear};var p=new Color[48*48];
        for(int y=0;y<48;y++)for(int x=0;x<48;x++)
        {
            Vector2 v=new Vector2((x-23.5f)/23,(y-23.5f)/23);float d=v.magnitude,sphere=Mathf.Clamp01(1-d*d);
            float glare=Mathf.Exp(-((v.x+.25f)*(v.x+.25f)+(v.y-.3f)*(v.y-.3f))*32);
            // red-orange cap with an independent dim red/black socket, not an illuminated red square
            Color c=on?new Color(.30f+.65f*sphere,.015f+.070f*glare,.008f):new Color(.09f+.08f*sphere,.008f,.006f);
            c+=new Color(.40f,.18f,.14f)*glare;c.a=Mathf.Clamp01((1-d)*12);p[y*48+x]=c;
        }
        t.SetPixels(p);t.Apply();return t;
    }

    /// Music title plaque; titles wider than the plaque scroll after a two-second hold.
    static string plaqueTitle="";static float plaqueSince;
    static void DrawMusicPlaque()
    {
        // Antenna beside the plaque.
        Stroke(new Vector2(745,302),new Vector2(745,312),2f,Ivory);
        Stroke(new Vector2(745,302),new Vector2(752,300),2f,Ivory); // antenna hook at the tip
        Fill(R(741,906,5,4),Ivory); // antenna dot
        // Strip combining marks before uppercasing so accented letters map to the glyph sheet.
        string title=(string.IsNullOrEmpty(MusicTitle)?"KICKSTAND":MusicTitle).Normalize(NormalizationForm.FormD);
        var kept=new StringBuilder();
        foreach(char c in title) if(CharUnicodeInfo.GetUnicodeCategory(c)!=UnicodeCategory.NonSpacingMark) kept.Append(c);
        title=kept.ToString().ToUpperInvariant();
        // A new title restarts the two-second hold.
        if(plaqueTitle!=title){plaqueTitle=title;plaqueSince=Time.unscaledTime;}
        Rect r=R(757,893,174,21); // starts just right of the antenna
        // Titles wider than 174 units hold for two seconds, then move 24 units a second. One cycle
        // spans the text, the plaque and a 30-unit gap before snapping back. A 20-character title
        // cycles over 444 units, about 18.5 s.
        float adv=12f,total=title.Length*adv,scroll=total>r.width?Mathf.Repeat(Mathf.Max(0f,Time.unscaledTime-plaqueSince-2f)*24f,total+r.width+30f):0;
        Color was=tint;tint=Ivory;
        for(int i=0;i<title.Length;i++)
        {
            float gx=r.x+i*adv-scroll,x0=Mathf.Max(gx,r.x),x1=Mathf.Min(gx+adv,r.xMax);
            int cell=Glyphs.IndexOf(title[i]);if(x1<=x0||cell<0)continue;
            // The u start shifts by the clipped part of the cell, so a glyph cut at the left edge
            // keeps its right side.
            Raw(ScreenRect(new Rect(x0,r.y+2,x1-x0,16)),font,new Rect((cell+(x0-gx)/adv)/Glyphs.Length,0,(x1-x0)/adv/Glyphs.Length,1));
        }
        tint=was;
    }

    /// Renders the HUD off-screen into a new texture; drawing state is restored afterwards.
    static Texture2D Render(int w,int h,System.Action draw)
    {
        RenderTexture target=RenderTexture.GetTemporary(w,h,0,RenderTextureFormat.ARGB32);RenderTexture old=RenderTexture.active;
        bool wasPreview=preview;float oldScale=scale;Vector2 oldOrigin=origin;
        RenderTexture.active=target;GL.Clear(true,true,Color.clear);
        // Top-left origin with y down, matching IMGUI coordinates.
        GL.PushMatrix();GL.LoadPixelMatrix(0,w,h,0);
        // One design unit per pixel, so a 1672x345 preview holds the strip exactly.
        preview=true;scale=1;origin=Vector2.zero;
        try
        {
            draw();
            Texture2D result=new Texture2D(w,h,TextureFormat.RGBA32,false);
            // Reads while the temporary target is still active. The caller owns the returned
            // texture.
            result.ReadPixels(new Rect(0,0,w,h),0,0);result.Apply();return result;
        }
        finally
        {
            // Runs even when draw throws, so preview mode and the active target never persist.
            preview=wasPreview;scale=oldScale;origin=oldOrigin;
            GL.PopMatrix();RenderTexture.active=old;RenderTexture.ReleaseTemporary(target);
        }
    }
    public static Texture2D RenderPreview(Texture left,Texture right,int charges=3)
    {
        return Render(1672,345,()=>Draw(DesignWidth,DesignHeight,53.33f,134f,3,92f,96f,3.27f,null,charges,false,"CYCLONE",58f,left,right));
    }
    public static Texture2D RenderComposite(Texture world,Texture left,Texture right,float speed,float elapsed,int place,float health,float bike,float miles,RashRaceState.Rival rival,string name)
    {
        return Render(1920,1080,()=>
        {
            Raw(new Rect(0,0,1920,1080),world,new Rect(0,0,1,1));
            // Equals 1920/1672*.82. Set inside the callback because Render resets scale and origin
            // to 1 and zero before calling it.
            scale=.9416268f;origin=new Vector2((1920-DesignWidth*scale)*.5f,1080-DesignHeight*scale-5);
            Draw(1920,1080,speed,elapsed,place,health,bike,miles,rival,-1,false,name,58f,left,right);
        });
    }

    public static void Release()
    {
        // frame and the glyph sheet are loaded resources and are not destroyed here.
        foreach(RenderTexture target in new RenderTexture[]{painted,leftGlass,rightGlass,softFont})
            if(target){target.Release();Object.Destroy(target);}
        if(speedBezel)Object.Destroy(speedBezel);
        if(stroke)Object.Destroy(stroke);
        speedBezel=null;stroke=null;
        if(paintMaterial)Object.Destroy(paintMaterial);
        if(mirrorMaterial)Object.Destroy(mirrorMaterial);
        if(lensOn)Object.Destroy(lensOn);
        if(lensOff)Object.Destroy(lensOff);
        if(pivot)Object.Destroy(pivot);
        rightGlass=null;leftGlass=null;painted=null;mirrorMaterial=null;paintMaterial=null;
        pivot=null;lensOff=null;lensOn=null;frame=null;font=null;softFont=null;
        cachedTier=-1;NitroVisible=false;VisibleNitroCharges=0;
    }
}
