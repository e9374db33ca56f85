using UnityEngine;

internal struct RashRoadsterVault
{
    internal RashTraffic.Car Car;
    float rise, clearance;

    const float ExitVelocity=6f,Gravity=24f;
    /// <summary>
    /// Hood rise time plus the fall from clearance with 6 up and gravity 24: clearance 1.5 gives (6
    /// + √108)/24 ≈ .68 s after rise.
    /// </summary>
    internal float Duration{get{return rise+(ExitVelocity+Mathf.Sqrt(ExitVelocity*ExitVelocity+2*Gravity*clearance))/Gravity;}}
    internal bool OnHood(float remaining){return Car!=null&&Duration-remaining<=rise;}

    /// <summary>
    /// Only oncoming family-0 cars, rider speed 8 or more, pitch at least 35 degrees, within 4.5
    /// units before the front face and inside its width less .3.
    /// </summary>
    internal bool TryLaunch(RashTraffic.Car car,float relativeZ,float relativeLane,float speed,float angle)
    {
        if(car.FacingSpeed>=0||speed<8f||RashTrafficCatalog.Family(car.NativeType)!=0)return false;
        var section=RashVehicleContacts.FrontSection(car.NativeType);
        float b=3.078243f*Mathf.Sin(angle*Mathf.Deg2Rad);
        if(angle<35||b+.38f<section.max.y||Mathf.Abs(relativeLane)>section.extents.x-.3f||relativeZ>-section.max.z||relativeZ<-section.max.z-4.5f)return false;
        Car=car;clearance=RashVehicleContacts.RoofHeight(car.NativeType)+.25f;
        rise=Mathf.Clamp((section.size.z+2)/Mathf.Max(1,speed-car.Speed),.055f,.22f);
        return true;
    }

    internal float Height(float remaining)
    {
        if(remaining<=0)return 0;
        float t=Mathf.Max(0,Duration-remaining);
        if(t<rise)
        {
            float u=t/rise;
            // Ends at clearance with upward speed 6, matching the ballistic phase.
            return clearance*u*(2-u)+ExitVelocity*rise*u*(u-1);
        }
        float dt=t-rise;
        return Mathf.Max(0,clearance+dt*(ExitVelocity-Gravity*.5f*dt));
    }
}
