using UnityEngine;
using System;

public sealed class RashAnimatedFilm : IDisposable
{
    [Serializable] class Part{public int pose,id;public float x,y,w,h,fx,fy,bx,by;}
    [Serializable] class MotionClip{public int[] indices;public int frames,first,last,stageTop,stageHeight;public bool skipFirst;public Part[] parts;}
    RashWreckFilm proof;
    Texture2D actors,labels;RenderTexture staging,output;Material material;
    MotionClip clip;
    float stageBottom,stageHeight,previous=-1;int count;
    public int FrameIndex{get{return previous<0?-1:Mathf.Min(count-1,Mathf.FloorToInt(previous));}}
    public Texture Output{get{return proof!=null?proof.Output:previous<0?null:output;}}
    public Rect UV{get{return new Rect(0,0,1,1);}}
    public bool IsHD{get{return proof!=null||(actors&&labels&&output&&material&&clip!=null);}}

    public void Load(string category,int variant,int frames)
    {
        Clear();count=frames;
        if(category=="Wreck"&&variant==0){proof=new RashWreckFilm();if(proof.Load())return;proof.Dispose();proof=null;}
        string root="Remaster/HDFilms/"+category+"_"+variant+"/";
        actors=Resources.Load<Texture2D>(root+"actors");
        var json=Resources.Load<TextAsset>(root+"clip");
        var bin=Resources.Load<TextAsset>(root+"labels");
        var shader=Resources.Load<Shader>("Remaster/HDFilms/RashHdFilm");
        if(!actors||!json||!bin||!shader){Debug.LogError("HD film resources missing: "+root);return;}
        clip=JsonUtility.FromJson<MotionClip>(json.text);Resources.UnloadAsset(json);
        // The label data must fill 960x512 floats. Point filtering keeps neighbouring ids from
        // blending.
        labels=new Texture2D(960,512,TextureFormat.RFloat,false,true){name="HD film cutout labels",filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};
        labels.LoadRawTextureData(bin.bytes);labels.Apply(false,true);Resources.UnloadAsset(bin);
        material=new Material(shader){hideFlags=HideFlags.HideAndDontSave};
        material.SetTexture("_Labels",labels);material.SetTexture("_Actors",actors);
        int top=clip.stageHeight>0?clip.stageTop:56;
        int height=clip.stageHeight>0?clip.stageHeight:128;
        // This flips the top-down 224-row stage into bottom-up v. With the defaults, bottom =
        // (224-56-128)/224 ≈ 0.179 and height ≈ 0.571.
        stageBottom=(224-top-height)/224f;stageHeight=height/224f;
        material.SetVector("_Stage",new Vector4(stageBottom,stageHeight,0,0));
        staging=Target("HD film compositing");
        output=Target("HD animated film");
    }
    static RenderTexture Target(string name)
    {
        var target=new RenderTexture(960,672,0,RenderTextureFormat.ARGB32){name=name,filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
        target.Create();return target;
    }
    /// <summary>
    /// Poses sit in a 3x4 grid with row 0 at the top, because v counts from the bottom. For n=4
    /// this gives (1/3, 0.5, 1/3, 0.25).
    /// </summary>
    static Vector4 Cell(int n){return new Vector4(n%3/3f,(3-n/3)/4f,1/3f,.25f);}
    public Texture Frame(int frame){return Sample(frame);}
    public Texture Sample(float frame)
    {
        if(!IsHD)return null;
        if(proof!=null)
        {
            previous=Mathf.Clamp(frame,0,count-1);
            return proof.Sample(previous);
        }
        frame=Mathf.Clamp(frame,0,count-1);
        // A repeated frame reuses the last render.
        if(Mathf.Approximately(frame,previous))return Output;
        previous=frame;
        // Each pose spans indices[low] to indices[low+1], so the search stops at Length-2 to keep
        // low+1 in range. This needs at least two indices. With skipFirst, pose 0 is never chosen.
        int low=clip.skipFirst?1:0;
        while(low<clip.indices.Length-2&&frame>clip.indices[low+1])low++;
        float amt=Mathf.InverseLerp(clip.indices[low],clip.indices[low+1],frame);
        // The first half of a segment shows pose low moving out by its forward offset. The second
        // half shows the next pose easing back to rest. For indices 10 and 20, frame 13 gives amt
        // 0.3, pose low and px = fx*0.3; frame 17 gives pose low+1 and px = bx*0.3.
        bool forward=amt<.5f;int pose=forward?low:low+1;
        material.SetVector("_Cell",Cell(pose));
        // Max(1) avoids dividing by zero when first is 0.
        material.SetFloat("_Fade",Mathf.Clamp01(frame/(float)Mathf.Max(1,clip.first)));
        var previousTarget=RenderTexture.active;
        try
        {
            RenderTexture.active=staging;
            GL.Clear(true,true,Color.clear);
            GL.PushMatrix();
            try
            {
                GL.LoadOrtho();
                foreach(var part in clip.parts)
                    if(part.pose==pose)
                    {
                        float px=forward?part.fx*amt:part.bx*(1-amt);
                        float py=forward?part.fy*amt:part.by*(1-amt);
                        material.SetVector("_Offset",new Vector4(px,py,0,0));
                        material.SetFloat("_Label",part.id);
                        material.SetPass(0);
                        float u0=part.x+px,u1=u0+part.w;
                        float v0=stageBottom+(part.y+py)*stageHeight,v1=v0+part.h*stageHeight;
                        GL.Begin(GL.QUADS);
                        GL.TexCoord2(u0,v0);GL.Vertex3(u0,v0,0);
                        GL.TexCoord2(u1,v0);GL.Vertex3(u1,v0,0);
                        GL.TexCoord2(u1,v1);GL.Vertex3(u1,v1,0);
                        GL.TexCoord2(u0,v1);GL.Vertex3(u0,v1,0);
                        GL.End();
                    }
            }
            finally{GL.PopMatrix();}
            Graphics.Blit(staging,output,material,1);
        }
        finally{RenderTexture.active=previousTarget;}
        return output;
    }
    static void Destroy(UnityEngine.Object o)
    {
        if(!o)return;
        if(Application.isPlaying)UnityEngine.Object.Destroy(o);else UnityEngine.Object.DestroyImmediate(o);
    }
    public void Clear()
    {
        if(proof!=null)proof.Dispose();proof=null;previous=-1;count=0;clip=null;
        if(actors)Resources.UnloadAsset(actors);actors=null;
        Destroy(labels);labels=null;Destroy(material);material=null;
        // Unbind these targets before they are released.
        if(RenderTexture.active==staging||RenderTexture.active==output)RenderTexture.active=null;
        if(staging)staging.Release();Destroy(staging);staging=null;
        if(output)output.Release();Destroy(output);output=null;
    }
    public void Dispose(){Clear();}
}
