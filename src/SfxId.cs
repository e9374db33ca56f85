/// <summary>
/// Effect sequence numbers (clip seq_NNN) that the race plays by name through RashAudio.Play and
/// PlayAt. PoliceCrash1 starts the three crash sequences that RashAudio also plays for bikes
/// going down (70-72). No file names the clips for the other three: they take free sequences.
/// </summary>
public static class SfxId
{
    public const int PoliceCrash1 = 70, Pickup = 93, Nitro = 116, Fanfare = 124;
}
