using UnityEngine;

/// <summary>Two gas taps within 0.3 s ignite five seconds of nitro.</summary>
public sealed class RashNitro
{
    const float TapWindow = 0.3f;
    float clock=-100f,lastTap=-100f;
    public int Charges { get; private set; }
    public float Remaining { get; private set; }
    public bool Started { get; private set; }
    public void Reset(int charges){Charges=charges;Remaining=clock=0f;lastTap=-100f;Started=false;}
    public void Step(float dt,bool pressed,bool gas,bool brake,bool riding,bool direct=false,bool doubleTap=true)
    {
        // Started is true for at most one step. Negative dt never runs the clock backwards.
        clock+=Mathf.Max(0f,dt); Started=false; Remaining=Mathf.Max(0f,Remaining-dt);
        // Leaving the bike or braking cancels the boost and forgets any pending first tap.
        if(!riding||brake){Remaining=0f;lastTap=-100f;return;}
        // Direct mode fires on held gas with no tap needed.
        if(direct&&gas&&Remaining<=0f&&Charges>0){Charges--;Remaining=5f;Started=true;lastTap=-100f;return;}
        if(!doubleTap){lastTap=-100f;return;}
        if(!pressed||!gas||Remaining>0f)return;
        // A successful pair clears lastTap, so a third tap starts a new pair. Taps during a boost
        // are ignored.
        if(clock-lastTap<=TapWindow&&Charges>0){Charges--;Remaining=5f;Started=true;lastTap=-100f;}
        else lastTap=clock;
    }
}
