using UnityEngine;

public static class KickstandWeatherProfiles
{
    public struct Profile
    {
        public Color top, horizon, cloud;
        public float minimum, maximum, drift, evolution;
        public bool snow, rain;
    }

    /// <summary>
    /// Countries outside 0..6 keep the defaults. Rain is set true only while the Isle of Man is
    /// active, so rain weather is only available then.
    /// </summary>
    public static Profile Get(int country)
    {
        var profile = new Profile
        {
            top = new Color(.25f, .48f, .70f), horizon = new Color(.72f, .79f, .83f),
            cloud = Color.white, minimum = .18f, maximum = .76f, drift = .10f, evolution = .016f
        };
        switch (country)
        {
            case 0:
                profile.top = new Color(.20f, .48f, .76f); profile.drift = .035f; profile.evolution = .012f; break;
            case 1:
                profile.top = new Color(.40f, .51f, .62f); profile.minimum = .40f; profile.maximum = .95f; break;
            case 2:
                profile.top = new Color(.30f, .46f, .62f); profile.horizon = new Color(.69f, .75f, .80f);
                profile.minimum = .35f; profile.maximum = .98f; profile.cloud = new Color(.9f, .94f, 1); profile.snow = true; break;
            case 3:
                profile.top = new Color(.25f, .48f, .73f); profile.horizon = new Color(.78f, .80f, .78f);
                profile.minimum = .15f; profile.maximum = .72f; break;
            case 4:
                profile.top = new Color(.32f, .51f, .68f); profile.horizon = new Color(.80f, .77f, .67f);
                profile.minimum = .08f; profile.maximum = .48f; break;
            case 5:
                profile.top = new Color(.39f, .51f, .63f); profile.minimum = .35f; profile.maximum = .90f; break;
            case 6:
                profile.top = new Color(.23f, .46f, .70f); profile.horizon = new Color(.79f, .78f, .70f);
                profile.minimum = .08f; profile.maximum = .55f; break;
        }
        if (KickstandIsleOfMan.IsActive)
        {
            profile.rain = true;
            // This matches the 0.74..0.98 cover span that AUTO rain maps to intensity.
            profile.minimum = .74f;
            profile.maximum = .98f;
            profile.top = new Color(.36f, .42f, .48f);
            // Reads live rain intensity, so the result changes from frame to frame and must be
            // fetched again.
            profile.horizon = Color.Lerp(new Color(.44f, .50f, .53f), new Color(.33f, .39f, .42f), KickstandRainWeather.Intensity);
            profile.cloud = new Color(.8f, .84f, .87f);
        }
        return profile;
    }
}
