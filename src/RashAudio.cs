using System.Collections.Generic;
using UnityEngine;

public sealed class RashAudio : MonoBehaviour
{
    public string CurrentMusicTitle
    {
        get
        {
            // Null unless the playlist is playing and the current clip has a title in the
            // manifest.
            return playlistPlaying && musicTitles.TryGetValue(CurrentMusicTrack, out var title) ? title : null;
        }
    }
    public string CurrentMusicTrack
    {
        // While the playlist runs, this is the playing clip's name; otherwise it is the active
        // music key.
        get { return playlistPlaying && playlistCurrent && playlistCurrent.clip ? playlistCurrent.clip.name : ActiveMusic; }
    }
    public int BrazilPlaylistCount
    {
        get { return playlistTracks.Count; }
    }
    private readonly Dictionary<string, string> musicTitles = new Dictionary<string, string>();
    private readonly List<AudioClip> playlistTracks = new List<AudioClip>();
    private string loadedPlaylist;
    private RashMusicShuffle playlistOrder;
    private AudioSource playlistCurrent;
    private AudioSource playlistNext;
    private bool playlistPlaying;
    private double playlistNextStart;
    private AudioSource copVoice;
    private AudioClip[] copLines;
    private RashMusicShuffle copBag;
    private int copVoiceCountry = -1;
    private float copChaseTime;
    private float copVoiceWait = 3f;
    private int countryIndex;
    private void LoadCountryPlaylist()
    {
        // Catalog keys germany and uk map to fixed folder names. Other countries use their display
        // name with "U.K." replaced by "UK".
        var playlist = RashCountryCatalog.Get(countryIndex).key == "germany"
            ? "Germany"
            : RashCountryCatalog.Get(countryIndex).key == "uk"
                ? "UK"
                : RashCountryCatalog.Get(countryIndex).name.Replace("U.K.", "UK");
        // Tracks and titles reload only when the folder changes. Restarting the same country
        // reuses them and only resets the shuffle.
        if (loadedPlaylist == playlist) return;
        loadedPlaylist = playlist;
        playlistTracks.Clear();
        musicTitles.Clear();
        var manifest = Resources.Load<TextAsset>("Remaster/Music/" + playlist + "/titles");
        // Without a titles manifest the list stays empty, StartBrazilPlaylist returns false, and
        // PlayMusic falls back to the intro/loop pair.
        if (manifest) foreach (var track in JsonUtility.FromJson<MusicTitles>(manifest.text).tracks)
        {
            var clip = Resources.Load<AudioClip>("Remaster/Music/" + playlist + "/" + track.clip);
            // Clips that failed to load or have no samples are skipped, so each entry has a
            // nonzero length and a title.
            if (clip && clip.samples > 0)
            {
                playlistTracks.Add(clip);
                // Titles are keyed by clip name, so entries sharing a clip name get the later
                // title.
                musicTitles[clip.name] = track.title;
            }
        }
        playlistOrder = new RashMusicShuffle(playlistTracks.Count);
    }
    /// <summary>
    /// Length in seconds from the sample count. Clips with zero samples never enter the playlist,
    /// so this never yields zero there.
    /// </summary>
    private static double Duration(AudioClip clip) { return clip.samples / (double)clip.frequency; }
    private bool StartBrazilPlaylist()
    {
        LoadCountryPlaylist();
        if (playlistTracks.Count == 0) return false;
        intro.Stop();
        loop.Stop();
        // Looping is cleared on both decks; otherwise a finished track would repeat over the one
        // scheduled after it.
        intro.loop = loop.loop = false;
        playlistOrder.Reset();
        // The loop and intro sources act as two alternating decks. One plays while the other holds
        // the next shuffled track, already scheduled.
        playlistCurrent = loop;
        playlistNext = intro;
        playlistCurrent.clip = playlistTracks[playlistOrder.Next()];
        playlistNext.clip = playlistTracks[playlistOrder.Next()];
        var start = AudioSettings.dspTime + 0.15;
        // Example: a 2,646,000-sample clip at 44,100 Hz lasts 60 s, so the second deck starts
        // 60.15 s after now.
        playlistNextStart = start + Duration(playlistCurrent.clip);
        playlistCurrent.PlayScheduled(start);
        playlistNext.PlayScheduled(playlistNextStart);
        playlistPlaying = true;
        return true;
    }
    private void StopBrazilPlaylist()
    {
        playlistPlaying = false;
        playlistNextStart = 0;
    }
    private void Update() { AdvanceBrazilPlaylist(AudioSettings.dspTime); }
    private void AdvanceBrazilPlaylist(double now)
    {
        if (!playlistPlaying || now < playlistNextStart) return;
        var finished = playlistCurrent;
        playlistCurrent = playlistNext;
        playlistNext = finished;
        // Tracks are chained on the DSP clock, so the next start is the previous start plus the
        // new current clip's length, not the frame time. This keeps songs gapless despite frame
        // jitter.
        playlistNextStart += Duration(playlistCurrent.clip);
        // If a stall has carried the clock past that point, the next track starts 0.15 s from now
        // instead, leaving a short gap.
        if (playlistNextStart <= now) playlistNextStart = now + 0.15;
        // The finished source becomes the spare deck. It is stopped before its clip changes, so
        // the next track is scheduled from its start.
        playlistNext.Stop();
        playlistNext.clip = playlistTracks[playlistOrder.Next()];
        playlistNext.PlayScheduled(playlistNextStart);
    }
    public int CopVoiceCount { get; private set; }
    public string LastCopVoice { get; private set; }
    public void StepCopVoice(float dt, bool pursuing, float gap, float pan, bool paused)
    {
        // Only countries 0 and 2 have police voice folders. Elsewhere, or while paused, any line
        // is cut and the chase timer restarts.
        if ((countryIndex != 0 && countryIndex != 2) || paused)
        {
            copChaseTime = 0;
            if (copVoice) copVoice.Stop();
            return;
        }
        // After a country change the loaded lines belong to the other folder, so they are dropped
        // and pacing restarts with a 3 s wait.
        if (copVoiceCountry != countryIndex)
        {
            if (copVoice) copVoice.Stop();
            copVoiceCountry = countryIndex;
            copLines = null;
            copBag = null;
            copChaseTime = 0;
            copVoiceWait = 3f;
        }
        if (copVoice && copVoice.isPlaying)
        {
            // A line already playing follows the cop's distance, and is muted rather than stopped
            // when pursuit ends.
            copVoice.volume = pursuing ? 0.85f * ContactGain(gap) : 0f;
            copVoice.panStereo = Mathf.Clamp(pan, -0.6f, 0.6f);
        }
        // The cooldown runs down even when there is no pursuit.
        copVoiceWait = Mathf.Max(0f, copVoiceWait - dt);
        if (!pursuing)
        {
            copChaseTime = 0;
            return;
        }
        copChaseTime += Mathf.Max(0f, dt);
        // A new line needs 5 s of unbroken pursuit, the cop within 95 m, the cooldown elapsed and
        // no line still playing.
        if (copChaseTime < 5f || gap > 95f || copVoiceWait > 0f
            || (copVoice && copVoice.isPlaying))
            return;
        if (copLines == null)
        {
            var folder = countryIndex == 2 ? "GermanyPolice" : "BrazilPolice";
            copLines = Resources.LoadAll<AudioClip>("Remaster/Audio/" + folder);
            // Sorting by name gives the shuffle a fixed clip order, whatever order LoadAll
            // returns.
            System.Array.Sort(copLines, (a, b) => string.CompareOrdinal(a.name, b.name));
            copBag = new RashMusicShuffle(copLines.Length);
        }
        if (copLines.Length == 0) return;
        if (!copVoice) copVoice = Source("Regional police voice", 0.65f);
        copVoice.clip = copLines[copBag.Next()];
        copVoice.volume = 0.85f * ContactGain(gap);
        copVoice.panStereo = Mathf.Clamp(pan, -0.6f, 0.6f);
        copVoice.Play();
        CopVoiceCount++;
        LastCopVoice = copVoice.clip.name;
        // The next line comes no sooner than 22 to 34 s later.
        copVoiceWait = 22f + Random.value * 12f;
    }
    public float MusicMultiplier { get; private set; } = 1f;
    public void SetMusicMultiplier(float value)
    {
        MusicMultiplier = Mathf.Clamp01(value);
        if (introGain) introGain.Multiplier = MusicMultiplier;
        if (loopGain) loopGain.Multiplier = MusicMultiplier;
    }
    public void SetCountry(int index) { countryIndex = index; }
    private RashMusicGain introGain;
    private RashMusicGain loopGain;
    private readonly HornVoice[] hornVoices = new HornVoice[3];
    private readonly AudioSource[] voices = new AudioSource[8];
    private readonly Dictionary<int, AudioClip> effects = new Dictionary<int, AudioClip>();
    private readonly Dictionary<int, int> played = new Dictionary<int, int>();
    private readonly int[] rivalFalls = new int[14];
    private readonly Vector2?[] impactOrigins = new Vector2?[8];
    private readonly float[] impactLevels = new float[8];
    private AudioSource intro;
    private AudioSource loop;
    private AudioSource skid;
    private AudioSource steps;
    private AudioSource slide;
    private AudioSource siren;
    private AudioSource specialPolice;
    private AudioSource backgroundRotor;
    private Transform rotorListener;
    private int specialPoliceSequence;
    private int hornCursor;
    private int cursor;
    private int variant;
    private int playerFalls;
    private int bumpSeen;
    private bool explosionSeen;
    public const int ExplosionEffect = 950;
    private Vector2 lastFoot;
    private RashRaceState listenerRace;
    private AudioClip[] rockChipSounds;
    private AudioClip bugSplatClip;
    private AudioClip[] birdDroppings;
    /// <summary>
    /// The leading zero in 098 has no meaning in C#. The value is 98, loaded as seq_098.
    /// </summary>
    public const int CrowbarWhoosh = 951, OilThrowEffect = 952, OilSplashEffect = 953, SprayEffect = 954, SignImpactSequence = 098, DonnyVoiceEffect = 955;
    private readonly System.Random donnyVoiceRandom = new System.Random();
    public bool SpecialPoliceAudible
    {
        get { return specialPolice && specialPolice.isPlaying; }
    }
    public string ActiveMusic { get; private set; }
    public bool MusicScheduled { get; private set; }
    public int EffectCount { get; private set; }
    public int SuspensionCount { get; private set; }
    public bool Skidding { get { return skid && skid.isPlaying; } }
    public bool Sirening { get { return siren && siren.isPlaying; } }
    public int Count(int sequence) { int n; return played.TryGetValue(sequence, out n) ? n : 0; }
    public void Initialize(Camera camera)
    {
        // Other active listeners are disabled so only the camera's listener hears these sources.
        foreach (var existing in RashObjectLookup.All<AudioListener>(FindObjectsInactive.Exclude))
            existing.enabled = false;
        var listener = camera.GetComponent<AudioListener>();
        if (!listener) listener = camera.gameObject.AddComponent<AudioListener>();
        listener.enabled = true;
        intro = Source("Original music intro", 0.6f);
        loop = Source("Original music loop", 0.6f);
        loop.loop = true;
        introGain = intro.gameObject.AddComponent<RashMusicGain>(); loopGain = loop.gameObject.AddComponent<RashMusicGain>();
        RashAudioSettings.Load();
        skid = Source("Original tire skid", 0.3f);
        skid.loop = true;
        skid.clip = Effect(115);
        steps = Source("Original footsteps", 0.3f); steps.loop = true; steps.clip = Effect(119);
        slide = Source("Original slide", 0.85f); slide.loop = true; slide.clip = Effect(123);
        siren = Source("Original police siren", 0.4f);
        siren.loop = true;
        siren.clip = Effect(100);
        specialPolice = Source("Original police car / helicopter", 0.4f);
        specialPolice.loop = true;
        rotorListener = listener.transform;
        backgroundRotor = Source("Background helicopter rotor", 0f);
        backgroundRotor.loop = true;
        for (var i = 0; i < voices.Length; i++) voices[i] = Source("Original effect voice " + i, 1f);
        for (var i = 0; i < hornVoices.Length; i++) hornVoices[i] = new HornVoice
        {
            Source = Source("Original traffic horn " + i, 1f)
        };
        // This needs intro and loop created above, so it must stay last.
        PlayMusic(false);
    }
    private AudioSource Source(string name, float volume)
    {
        var value = new GameObject(name);
        value.transform.SetParent(transform, false);
        var source = value.AddComponent<AudioSource>();
        source.playOnAwake = false;
        // All sources are 2D with Doppler off, because distance is applied by hand through volume
        // and pan.
        source.spatialBlend = 0f;
        // The name picks the category: a name containing "music" joins the music group and gets
        // priority 0. Renaming a source changes both.
        value.AddComponent<RashCategoryGain>().Group = name.Contains("music") ? RashCategoryGain.Music : RashCategoryGain.Effects;
        source.volume = volume; source.dopplerLevel = 0f; source.priority = name.Contains("music") ? 0 : 128;
        return source;
    }
    private AudioClip Effect(int sequence)
    {
        // A packaged clip takes precedence and is looked up on every call. Only the Resources
        // fallback is cached.
        var packaged = KickstandGermanyTestAudio.Load("seq_" + sequence.ToString("000"));
        if (packaged) return packaged;
        AudioClip clip;
        if (!effects.TryGetValue(sequence, out clip))
        { clip = Resources.Load<AudioClip>("RoadRash3/Audio/Effects/seq_" + sequence.ToString("000")); effects[sequence] = clip; }
        return clip;
    }
    public void PlayMusic(bool racing, bool restart = false)
    {
        var shuffle = racing;
        var key = shuffle ? RashCountryCatalog.Get(countryIndex).key + "_shuffle"
            : racing ? RashCountryCatalog.Get(countryIndex).key : "menu";
        // Music that is already active keeps running unless restart is set.
        if (ActiveMusic == key && !restart) return;
        intro.volume = loop.volume = 0.6f;
        StopBrazilPlaylist();
        if (shuffle && StartBrazilPlaylist())
        {
            ActiveMusic = key;
            MusicScheduled = true;
            return;
        }
        // No playlist tracks were found, so the plain intro/loop pair plays and its key, without
        // the shuffle suffix, is recorded.
        if (shuffle) key = RashCountryCatalog.Get(countryIndex).key;
        // The playlist path clears looping on this source, and the intro-and-loop fallback needs
        // it back on.
        loop.loop = true;
        intro.volume = 0.6f;
        loop.volume = 0.6f;
        if (!racing)
        {
            var menuClip = Resources.Load<AudioClip>("Remaster/Audio/Menu/loop");
            if (menuClip)
            {
                intro.Stop();
                loop.Stop();
                intro.clip = null;
                loop.clip = menuClip;
                loop.volume = 0.45f;
                loop.PlayScheduled(AudioSettings.dspTime + 0.1);
                ActiveMusic = "menu";
                MusicScheduled = true;
                return;
            }
        }
        intro.Stop();
        loop.Stop();
        intro.clip = Resources.Load<AudioClip>("RoadRash3/Audio/Music/" + key + "_intro");
        loop.clip = Resources.Load<AudioClip>("RoadRash3/Audio/Music/" + key + "_loop");
        ActiveMusic = key;
        MusicScheduled = false;
        // With either half missing, nothing is scheduled and MusicScheduled stays false.
        if (!intro.clip || !loop.clip)
        {
            Debug.LogError("Original music asset missing: " + key);
            return;
        }
        var start = AudioSettings.dspTime + 0.1;
        intro.PlayScheduled(start);
        // The loop is queued to start exactly when the intro ends, then repeats.
        loop.PlayScheduled(start + intro.clip.samples / (double)intro.clip.frequency);
        MusicScheduled = true;
    }
    private Vector2 ListenerRoad
    {
        get
        {
            // Vectors here are (lane, distance). While the player is down, the listener follows
            // the rider on foot.
            return listenerRace == null
                ? Vector2.zero
                : listenerRace.PlayerDown > 0
                    ? listenerRace.FootPosition
                    : new Vector2(listenerRace.PlayerLane, listenerRace.PlayerDistance);
        }
    }
    /// <summary>
    /// Gain is full up to 3 m and falls with the square of the remaining fraction, reaching zero at
    /// 100 m. Example: 51.5 m gives close = 0.5 and gain 0.25.
    /// </summary>
    internal static float ContactGain(float meters)
    {
        var close = Mathf.Clamp01((meters - 3f) / 97f);
        return (1f - close) * (1f - close);
    }
    private void PositionImpact(int slot)
    {
        if (impactOrigins[slot] == null) return;
        var offset = impactOrigins[slot].Value - ListenerRoad;
        voices[slot].volume = impactLevels[slot] * ContactGain(offset.magnitude);
        // Pan is the lane offset over 12, so 6 to the right gives 0.5. It is capped at ±0.7, so no
        // effect is fully one-sided.
        voices[slot].panStereo = Mathf.Clamp(offset.x / 12f, -0.7f, 0.7f);
    }
    public void PlayAt(int sequence, float distance, float lane, float level = 1f)
    {
        PlayClip(sequence, Effect(sequence), level, 0f, new Vector2(lane, distance));
    }
    public void Play(int sequence, float volume = 1f, float pan = 0f)
    {
        PlayClip(sequence, Effect(sequence), volume, pan);
    }
    public void Suspension(bool landing, float volume = 1f, float pan = 0f, Vector2? origin = null)
    {
        SuspensionCount++;
        // Counted under sequence 70, shared with crash sounds in Count.
        PlayClip(70, Resources.Load<AudioClip>("RoadRash3/Audio/Effects/suspension_knock"),
            volume * (landing ? 1f : 0.7f), pan, origin);
    }
    public void PlayRockChip()
    {
        if (rockChipSounds == null) rockChipSounds = Resources.LoadAll<AudioClip>("Remaster/RockChips");
        if (rockChipSounds.Length > 0) PlayClip(702, rockChipSounds[Random.Range(0, rockChipSounds.Length)], 1f, 0f);
    }
    public void PlayBugSplat()
    {
        if (!bugSplatClip) bugSplatClip = Resources.Load<AudioClip>("Remaster/BugSwarms/bug_splatter01");
        if (birdDroppings == null) birdDroppings = Resources.LoadAll<AudioClip>("Remaster/RegionalBirds/Impact");
        // Choice 0 plays the bug splat and 1..n a bird dropping. With no dropping clips it is
        // always the bug.
        var choice = Random.Range(0, birdDroppings.Length + 1);
        PlayClip(703, choice == 0 ? bugSplatClip : birdDroppings[choice - 1], 0.8f, 0f);
    }
    public void PlayBirdDropping()
    {
        if (birdDroppings == null) birdDroppings = Resources.LoadAll<AudioClip>("Remaster/RegionalBirds/Impact");
        if (birdDroppings.Length == 0) return;
        PlayClip(701, birdDroppings[Random.Range(0, birdDroppings.Length)], 1f, 0f);
    }
    public void PlayerHorn()
    {
        PlayClip(108, KickstandGermanyTestAudio.Resolve(
            "motorcycle_horn", Effect(108)), 1f, 0f);
    }
    private void PlayClip(int sequence, AudioClip clip, float volume, float pan, Vector2? origin = null)
    {
        // Positioned effects 100 m or more from the listener are dropped, which is where
        // ContactGain reaches zero anyway.
        if (!clip || (origin != null && (origin.Value - ListenerRoad).sqrMagnitude >= 100f * 100f)) return;
        // Eight voices are reused round robin, so a ninth effect cuts off the oldest one.
        var slot = cursor++ % voices.Length;
        // Origin and base level are kept per slot so Race can rescale and re-pan the voice each
        // frame as the listener moves.
        impactOrigins[slot] = origin;
        impactLevels[slot] = Mathf.Clamp01(volume) * 0.85f;
        var source = voices[slot];
        source.Stop();
        source.clip = clip;
        source.volume = Mathf.Clamp01(volume) * 0.85f;
        source.panStereo = Mathf.Clamp(pan, -0.7f, 0.7f);
        // For a positioned effect this replaces the flat volume and pan just set. Without an
        // origin they stay as given.
        PositionImpact(slot);
        source.GetComponent<RashCategoryGain>().SyncClip(clip);
        source.Play();
        EffectCount++;
        played[sequence] = Count(sequence) + 1;
    }
    public void PlayTrafficHorn(object owner, int sequence, float volume, float pan)
    {
        var clip = Effect(sequence);
        if (!clip) return;
        // Three horn voices rotate, so a fourth horn takes over the oldest slot and its owner.
        var slot = hornVoices[hornCursor++ % hornVoices.Length];
        slot.Source.Stop();
        slot.Owner = owner;
        slot.Source.clip = clip;
        slot.Source.volume = Mathf.Clamp01(volume) * 0.85f;
        slot.Source.panStereo = Mathf.Clamp(pan, -0.7f, 0.7f);
        slot.Source.Play();
        EffectCount++;
        played[sequence] = Count(sequence) + 1;
    }
    public float TrafficHornVolume(object owner)
    {
        // Gives the first slot held by this owner, or 0 when there is none.
        foreach (var slot in hornVoices) if (slot != null && slot.Owner == owner)
                return slot.Source.volume;
        return 0f;
    }
    public void UpdateTrafficHorns(float dt, float playerDistance, float playerLane)
    {
        foreach (var slot in hornVoices)
        {
            if (slot == null || slot.Owner == null) continue;
            float distance;
            float lane;
            // Only parallel and crossing cars are tracked. Any other owner is stopped and
            // released.
            if (slot.Owner is RashTraffic.Car parallel)
            {
                distance = parallel.Distance - playerDistance;
                lane = parallel.Lane - playerLane;
            }
            else if (slot.Owner is RashCrossTraffic.Car crossing)
            {
                distance = crossing.Distance - playerDistance;
                lane = crossing.Lane - playerLane;
            }
            else
            {
                slot.Source.Stop();
                slot.Owner = null;
                continue;
            }
            var target = RashTrafficHorns.Volume(Mathf.Sqrt(distance * distance + lane * lane)) * 0.85f;
            // Volume glides at 2.5 per second and pan at 2 per second, so horns don't jump as cars
            // move.
            slot.Source.volume = Mathf.MoveTowards(slot.Source.volume, target, Mathf.Max(0f, dt) * 2.5f);
            slot.Source.panStereo = Mathf.MoveTowards(slot.Source.panStereo,
                Mathf.Clamp(lane / 14f, -0.7f, 0.7f), Mathf.Max(0f, dt) * 2f);
        }
    }
    public void SignImpact(float pan = 0f, float volume = 1f, Vector2? origin = null)
    {
        PlayClip(SignImpactSequence, Effect(SignImpactSequence), volume, pan, origin);
    }
    public void SwingAt(RashWeapon weapon, bool ready, Vector3 position)
    {
        var road = ListenerRoad;
        if (listenerRace == null) return;
        float gain = ContactGain((position - RashCourse.Point(road.y, road.x)).magnitude);
        if (gain > 0f) WeaponSwing(weapon, ready, gain * (ready ? 0.7f : 1f));
    }
    public void WeaponSwing(RashWeapon weapon, bool ready, float volume)
    {
        // Crowbar and mace have their own sounds only for the unready swing. A ready mace is
        // silent, and every other swing, including a ready crowbar, uses sequence 92.
        if (weapon == RashWeapon.Crowbar && !ready)
            PlayClip(CrowbarWhoosh, KickstandGermanyTestAudio.Resolve(
                "crowbar_whoosh",
                Resources.Load<AudioClip>("Remaster/Effects/crowbar_whoosh")), volume, 0f);
        else if (weapon == RashWeapon.Mace && !ready)
            PlayClip(SprayEffect, Resources.Load<AudioClip>("Remaster/Effects/mace_spray"), volume, 0f);
        else if (weapon != RashWeapon.Mace) Play(092, volume);
    }
    public void Oil(bool splash, float volume, Vector2? origin = null)
    {
        PlayClip(splash ? OilSplashEffect : OilThrowEffect,
            Resources.Load<AudioClip>("Remaster/Effects/" + (splash ? "oil_splash" : "oil_throw")),
            volume, 0f, origin);
    }
    public void Hit(RashWeapon weapon, float volume = 1f, float pan = 0f, Vector2? origin = null)
    {
        if (weapon == RashWeapon.OilCan || weapon == RashWeapon.Mace) return;
        // choice is taken before the increment, while the chain reads variant after it, stepping
        // through 64, 65, 66, 65.
        var choice = (variant++) % 3;
        var sequence = weapon == RashWeapon.Nunchuks ? 61 + choice
            : weapon == RashWeapon.Chain ? new[] { 64, 65, 66, 65 }[variant % 4]
            : weapon == RashWeapon.Crowbar ? 97 + choice
            : weapon == RashWeapon.Club ? 67 + choice
            : RashCombat.Stuns(weapon) ? 51 : 85 + choice;
        var remaster = weapon == RashWeapon.Club ? "baton_hit1"
            : weapon == RashWeapon.Crowbar ? (choice == 0 ? "pipe_hit1" : choice == 1 ? "pipe_hit2" : "pipe_hit3")
            : weapon == RashWeapon.Chain ? "chain_hit1"
            : weapon == RashWeapon.None ? "punch_hit" : null;
        var clip = remaster == null ? null : KickstandGermanyTestAudio.Load(remaster);
        // A remaster clip replaces the numbered one when found, but the play is still counted
        // under the numbered sequence.
        PlayClip(sequence, clip ? clip : Effect(sequence), volume, pan, origin);
    }
    public void Person(RashRoadActors.Kind kind, Vector2? origin = null)
    {
        void Reaction(int seq) { PlayClip(seq, Effect(seq), 1f, 0f, origin); }
        if (kind == RashRoadActors.Kind.Pedestrian) Reaction(new[] { 18, 20, 23 }[variant++ % 3]);
        else if (kind == RashRoadActors.Kind.FlagGirl) Reaction(9 + variant++ % 3);
        else if (kind == RashRoadActors.Kind.SmallAnimal) Reaction(37);
        else if (kind == RashRoadActors.Kind.LargeAnimal) Reaction(variant++ % 2 == 0 ? 30 : 29);
    }
    public void Person(RashRoadActors.Actor actor)
    {
        var origin = new Vector2(actor.Lane, actor.Distance);
        if (actor.NativeModel == RashRoadActors.DonnyModel && KickstandGermanyTestAudio.Active)
        {
            // Next(1, 4) yields 1 to 3.
            var donnyClip = KickstandGermanyTestAudio.Load("donny_" + donnyVoiceRandom.Next(1, 4));
            if (donnyClip)
            {
                PlayClip(DonnyVoiceEffect, donnyClip, 1f, 0f, origin);
                return;
            }
        }
        // An empty, non-null list stays silent instead of falling back. NativeSound 0 uses the
        // generic reaction for the kind; a negative value plays nothing.
        if (actor.NativeSounds != null)
        {
            if (actor.NativeSounds.Length > 0)
                PlayAt(actor.NativeSounds[variant++ % actor.NativeSounds.Length], actor.Distance, actor.Lane);
        }
        else if (actor.NativeSound > 0)
            PlayAt(actor.NativeSound, actor.Distance, actor.Lane);
        else if (actor.NativeSound >= 0)
            Person(actor.Type, origin);
    }
    public void RiderVoice(bool female = false, float volume = 1f, float pan = 0f, Vector2? origin = null)
    {
        // Female voices cycle through 9–16 and male voices through 17–24.
        var sequence = (female ? 9 : 17) + (variant++) % 8;
        PlayClip(sequence, Effect(sequence), volume, pan, origin);
    }
    public void CombatHit(RashWeapon weapon, float pan = 0f, bool female = false, Vector2? origin = null)
    {
        Hit(weapon, 1f, pan, origin);
        if (RashCombat.Stuns(weapon))
        {
            var sequence = female ? 11 : 20;
            PlayClip(sequence, Effect(sequence), 1f, pan, origin);
        }
        else RiderVoice(female, 1f, pan, origin);
    }
    public void ResetEffects(RashRaceState race)
    {
        listenerRace = race;
        StopActions();
        foreach (var voice in voices) if (voice) voice.Stop();
        // Counters are snapshotted so Race only sounds falls and bumps that happen after this
        // point.
        playerFalls = race.PlayerFalls;
        lastFoot = race.FootPosition;
        bumpSeen = race.BumpEventVersion;
        // race.Rivals must hold at least 14 entries.
        for (var i = 0; i < rivalFalls.Length; i++) rivalFalls[i] = race.Rivals[i].Falls;
    }
    public void StopActions()
    {
        if (copVoice) copVoice.Stop();
        if (skid) skid.Stop();
        if (steps) steps.Stop();
        if (slide) slide.Stop();
        if (siren) siren.Stop();
        if (specialPolice) specialPolice.Stop();
        if (backgroundRotor) backgroundRotor.Stop();
        foreach (var slot in hornVoices)
            if (slot != null) { slot.Source.Stop(); slot.Owner = null; }
    }
    public void Police(RashPolice police, RashRaceState race, bool paused)
    {
        var gap = Vector2.Distance(new Vector2(police.Rider.Lane, police.Rider.Distance), ListenerRoad);
        var active = !paused && race.State == RashRaceState.Phase.Running && police.Active && police.Chasing && police.Rider.Down == 0 && gap < 180f;
        // The siren fades linearly to silence at 180 m, so 90 m gives 0.2.
        siren.volume = 0.4f * Mathf.Clamp01(1f - gap / 180f);
        siren.panStereo = Mathf.Clamp((police.Rider.Lane - race.PlayerLane) / 12f, -0.7f, 0.7f);
        Action(siren, active);
    }
    public void SpecialPolice(RashPoliceVehicles police, RashRaceState race, bool paused, Vector3? aircraftPosition = null)
    {
        if (!specialPolice) return;
        if (police.Helicopter)
        {
            var flying = !paused && race.State == RashRaceState.Phase.Running && police.Pursuing;
            Rotor(specialPolice, aircraftPosition ?? RashCourse.Point(police.Car.Distance, police.Car.Lane) + Vector3.up * police.Height,
                flying, 0.4f, 400f, 1f);
            return;
        }
        var gap = Vector2.Distance(new Vector2(police.Car.Lane, police.Car.Distance), ListenerRoad);
        var active = !paused && race.State == RashRaceState.Phase.Running && police.Pursuing && gap < 180f;
        if (active)
        {
            var sequence = police.Type == 17 ? 102 : 100;
            // The clip is swapped only when the sequence or the resolved clip changes, so the
            // looping sound is not restarted each frame.
            if (sequence != specialPoliceSequence || specialPolice.clip != Effect(sequence))
            {
                specialPolice.Stop();
                specialPolice.clip = Effect(sequence);
                specialPoliceSequence = sequence;
            }
            specialPolice.volume = 0.4f * Mathf.Clamp01(1f - gap / 180f);
            specialPolice.panStereo = Mathf.Clamp((police.Car.Lane - race.PlayerLane) / 12f, -0.7f, 0.7f);
        }
        Action(specialPolice, active);
    }
    public void BackgroundHelicopter(Transform aircraft, float visibility, bool running)
    {
        var flying = aircraft && aircraft.gameObject.activeInHierarchy && running;
        Rotor(backgroundRotor, flying ? aircraft.position : Vector3.zero, flying, 0.06f, 550f, visibility);
    }
    private void Rotor(AudioSource source, Vector3 position, bool flying, float peak, float range,
        float visibility)
    {
        if (!source || !rotorListener) return;
        var reference = listenerRace == null ? rotorListener.position
            : RashCourse.Point(ListenerRoad.y, ListenerRoad.x) + Vector3.up;
        var offset = position - reference;
        // Linear falloff over the range, scaled by visibility. Example: 200 m from a helicopter
        // with a 400 m range at full visibility gives half of peak.
        var gain = Mathf.Clamp01(1f - offset.magnitude / range) * Mathf.Clamp01(visibility);
        if (!flying || gain <= 0f) { Action(source, false); return; }
        var clip = Effect(104);
        if (source.clip != clip) { source.Stop(); source.clip = clip; }
        source.volume = peak * gain;
        // Pan comes from the sideways part of the direction to the aircraft, up to ±0.8.
        source.panStereo = 0.8f * Vector3.Dot(rotorListener.right, offset.normalized);
        // The clip converts to bool through Unity's object test, so a missing rotor clip keeps the
        // source stopped.
        Action(source, clip);
    }
    /// <summary>
    /// Playback changes only when the state changes, so looping sources driven every frame are not
    /// restarted.
    /// </summary>
    private static void Action(AudioSource source, bool active)
    {
        if (active) { if (!source.isPlaying) source.Play(); }
        else if (source.isPlaying) source.Stop();
    }
    public void Race(RashRaceState race, bool smoking, bool paused)
    {
        listenerRace = race;
        for (var i = 0; i < voices.Length; i++)
            if (voices[i] && voices[i].isPlaying) PositionImpact(i);
        var clip = Effect(100);
        if (siren.clip != clip) { siren.Stop(); siren.clip = clip; }
        var racing = race.State == RashRaceState.Phase.Running && !paused;
        if (!paused)
        {
            var exploding = race.PlayerRecovery == RashRaceState.Recovery.Exploding;
            // The explosion plays once, when the Exploding state begins. The flag is left alone
            // while paused.
            if (exploding && !explosionSeen)
                PlayClip(ExplosionEffect, Resources.Load<AudioClip>("Remaster/Effects/bike_explosion"), 0.85f, 0f);
            explosionSeen = exploding;
        }
        if (racing && race.BumpEventVersion > bumpSeen) Play(70 + variant++ % 3, 0.45f, race.BumpPan);
        // The bump version is taken even when not racing, so bumps during a pause are dropped
        // rather than played later.
        bumpSeen = race.BumpEventVersion;
        if (race.PlayerFalls > playerFalls) { Play(70 + variant++ % 3); RiderVoice(); }
        playerFalls = race.PlayerFalls;
        for (var i = 0; i < rivalFalls.Length; i++)
        {
            var rival = race.Rivals[i];
            if (rival.Falls > rivalFalls[i])
            {
                var origin = new Vector2(rival.Lane, rival.Distance);
                PlayAt(70 + variant++ % 3, rival.Distance, rival.Lane);
                RiderVoice(RashCombat.FemaleVoice(rival.Name), 1f, 0f, origin);
            }
            rivalFalls[i] = rival.Falls;
        }
        Action(skid, racing && smoking);
        // Footsteps loop only while the rider runs on foot and the foot has moved since the last
        // frame.
        Action(steps, racing && race.PlayerRecovery == RashRaceState.Recovery.Running
            && Vector2.Distance(lastFoot, race.FootPosition) > 0.0001f);
        Action(slide, racing && race.PlayerRecovery == RashRaceState.Recovery.Thrown
            && race.RecoveryPhaseTime > 0.35f);
        lastFoot = race.FootPosition;
    }
    [System.Serializable] private sealed class MusicTitles
    {
        public MusicTitle[] tracks;
    }
    [System.Serializable] private sealed class MusicTitle
    {
        public string clip;
        public string title;
    }
    private sealed class HornVoice
    {
        public AudioSource Source;
        public object Owner;
    }
}
