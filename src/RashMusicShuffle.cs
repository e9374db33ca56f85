using System;
using UnityEngine;
using UnityEngine.Audio;

public sealed class RashMusicShuffle
{
    private readonly System.Random random;
    private readonly int[] bag;
    private int cursor;
    private int last = -1;

    public RashMusicShuffle(int count, int? seed = null)
    {
        bag = new int[Mathf.Max(0, count)];
        random = seed.HasValue ? new System.Random(seed.Value) : new System.Random(System.Guid.NewGuid().GetHashCode());
        // Starting at the end makes the first Next call shuffle.
        cursor = bag.Length;
    }

    public void Reset()
    {
        // Keeps last, so the fresh round still avoids the previous track.
        cursor = bag.Length;
    }

    public int Next()
    {
        if (bag.Length == 0)
        {
            return -1;
        }

        if (cursor >= bag.Length)
        {
            for (int index = 0; index < bag.Length; index++)
            {
                bag[index] = index;
            }

            for (int index = bag.Length - 1; index > 0; index--)
            {
                int other = random.Next(index + 1);
                int value = bag[index];
                bag[index] = bag[other];
                bag[other] = value;
            }

            // Swapping slot 0 with a later slot stops a new round from opening with the track just
            // played; a single track must repeat.
            if (bag.Length > 1 && bag[0] == last)
            {
                int other = random.Next(1, bag.Length);
                int value = bag[0];
                bag[0] = bag[other];
                bag[other] = value;
            }

            cursor = 0;
        }

        last = bag[cursor++];
        return last;
    }
}
