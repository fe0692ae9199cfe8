/*
 * Moves and retimes regions within one clip. Validate checks each region's bounds and stretch
 * ratio, and keeps sources and destinations from overlapping among themselves. Apply clears all
 * source spans first, then stretches each source from the untouched input and crossfades it into
 * its destination. Stretch does the time change by picking overlapping grains whose start best
 * continues the previous grain.
 */
namespace Valvalin;

public static class VocalTiming
{
    /// <summary>
    /// A null list is accepted as no edits. The ends may pass the clip by up to 1 ms, and
    /// destination/source length must lie in 0.5–2; source 1.0–2.0 s to destination 3.0–4.5 s gives
    /// 1.5.
    /// </summary>
    public static void Validate(System.Collections.Generic.IReadOnlyList<TimingRegion>? edits, double seconds)
    {
        if (edits == null) return;
        if (edits.Count > 128) throw new ArgumentException("Maximum 128 timing regions.");
        foreach (var edit in edits)
        {
            bool invalid = !double.IsFinite(edit.Start) || !double.IsFinite(edit.End) ||
                !double.IsFinite(edit.DestinationStart) || !double.IsFinite(edit.DestinationEnd) ||
                edit.Start < 0 || edit.End <= edit.Start ||
                edit.DestinationStart < 0 || edit.DestinationEnd <= edit.DestinationStart ||
                edit.End > seconds + .001 || edit.DestinationEnd > seconds + .001;
            if (!invalid)
            {
                double ratio = (edit.DestinationEnd - edit.DestinationStart) / (edit.End - edit.Start);
                invalid = ratio < .5 || ratio > 2;
            }
            if (invalid) throw new ArgumentException("Keep timing regions inside the clip; stretch range is 0.5–2×.");
        }
        // Sources are only checked against sources and destinations against destinations. One
        // region's destination may overlap another's source, and intervals that merely touch pass.
        for (int i = 0; i < edits.Count; i++)
            for (int j = i + 1; j < edits.Count; j++)
                if ((edits[i].Start < edits[j].End && edits[j].Start < edits[i].End) ||
                    (edits[i].DestinationStart < edits[j].DestinationEnd && edits[j].DestinationStart < edits[i].DestinationEnd))
                    throw new ArgumentException("Timing regions cannot overlap each other.");
    }

    public static ClipAudio Apply(ClipAudio audio, System.Collections.Generic.IReadOnlyList<TimingRegion>? edits)
    {
        // With no edits the same instance is returned, not a copy.
        if (edits == null || edits.Count == 0) return audio;
        Validate(edits, audio.Seconds);
        var output = (float[])audio.Samples.Clone();
        // Source regions are first freed in time, then read from that immutable
        // reservoir.  This permits timing swaps without an input edit corrupting
        // an output region that happens to overlap the source.
        foreach (var edit in edits)
        {
            // End is clamped to the clip because validation allows up to 1 ms past its length.
            int start = (int)Math.Round(edit.Start*audio.Rate), end = Math.Min(audio.Frames,(int)Math.Round(edit.End*audio.Rate));
            Array.Clear(output, start * audio.Channels, (end - start) * audio.Channels);
        }
        foreach (var edit in edits)
        {
            int start = (int)Math.Round(edit.Start*audio.Rate), end = Math.Min(audio.Frames,(int)Math.Round(edit.End*audio.Rate));
            int destination = (int)Math.Round(edit.DestinationStart*audio.Rate);
            // Destination length is held to the 0.5–2× range in frames, which separate rounding of
            // the two ends can leave; writing stops at the last frame.
            int length = Math.Clamp((int)Math.Round((edit.DestinationEnd-edit.DestinationStart)*audio.Rate),(end-start+1)/2,(end-start)*2);
            // The slice comes from the original samples, not output, so spans already cleared or
            // written never feed a later edit.
            var slice = new float[(end-start)*audio.Channels]; Array.Copy(audio.Samples,start*audio.Channels,slice,0,slice.Length);
            // Stretch throws for slices under 32 frames, so a very short region fails the whole
            // Apply.
            var stretched = Stretch(new ClipAudio(slice,audio.Rate,audio.Channels),length);
            // The fade is at most 10 ms and at most a quarter of the length. At 48000 Hz with
            // length 2000 it is 480 frames, so frame 240 blends at gain .5 with what is already in
            // output.
            int fade = Math.Min(audio.Rate/100,length/4);
            for (int i=0;i<length&&destination+i<audio.Frames;i++)
            {
                double gain = fade==0 ? 1 : Math.Clamp(Math.Min(i,length-1-i)/(double)fade,0,1);
                for(int ch=0;ch<audio.Channels;ch++)
                {
                    int n = (destination+i)*audio.Channels+ch; output[n] = (float)(output[n]*(1-gain)+stretched.Samples[i*audio.Channels+ch]*gain);
                }
            }
        }
        return new(output,audio.Rate,audio.Channels);
    }

    /// <summary>WSOLA-style timebase change with similarity-based overlaps.</summary>
    public static ClipAudio Stretch(ClipAudio audio, int outputFrames)
    {
        // Fewer than 32 input frames cannot fill one grain.
        if (outputFrames<=0 || audio.Frames<32) throw new ArgumentException("Timing region is too short.");
        // An unchanged length returns a copy rather than the input array.
        if (outputFrames == audio.Frames) return new(audio.Samples.ToArray(),audio.Rate,audio.Channels);
        double ratio=outputFrames/(double)audio.Frames;
        if (ratio<.5 || ratio>2) throw new ArgumentOutOfRangeException(nameof(outputFrames));
        // Grains are 40 ms with a quarter-grain hop, and the search tolerance is 10 ms. At 48000
        // Hz these are 1920, 480 and 480 frames.
        int frame=Math.Min(audio.Frames,Math.Max(32,audio.Rate/25)),synthesisHop=frame/4;
        int tolerance=audio.Rate/100;
        // Both accumulators run one grain past the end, so grains that start near outputFrames can
        // be written in full.
        var outputAccumulator=new double[(outputFrames+frame)*audio.Channels];
        var overlap=new double[outputFrames+frame];
        var mono=audio.Mono();
        int lastSource=0;
        for(int dest=0, chosen=0; dest<outputFrames; dest+=synthesisHop)
        {
            // The expected source position maps the output position back through the ratio. It is
            // clamped so a whole grain fits inside the input.
            int expected=Math.Clamp((int)Math.Round(dest/ratio),0,Math.Max(0,audio.Frames-frame));
            chosen=expected;
            if(dest>0)
            {
                double best=double.NegativeInfinity;
                // previous is where the last grain would naturally continue. Candidates within
                // ±tolerance, in steps of 4, are scored by normalized correlation with it over
                // every fourth mono sample, minus up to .03 for distance from expected.
                int previous=Math.Min(audio.Frames-synthesisHop-1,lastSource+synthesisHop);
                for(int candidate=Math.Max(0,expected-tolerance);candidate<=Math.Min(audio.Frames-frame,expected+tolerance);candidate+=4)
                {
                    double dot=0,previousEnergy=0,candidateEnergy=0;
                    for(int i=0,count=Math.Min(synthesisHop,audio.Frames-previous);i<count;i+=4)
                    {
                        double p=mono[previous+i],c=mono[candidate+i]; dot+=p*c; previousEnergy+=p*p; candidateEnergy+=c*c;
                    }
                    double score=dot/Math.Sqrt(Math.Max(1e-20,previousEnergy*candidateEnergy))-.03*Math.Abs(candidate-expected)/Math.Max(1,tolerance);
                    if(score>best) { best=score;chosen=candidate; }
                }
            }
            lastSource=chosen;
            // The Hann window is offset by half a sample, and overlap sums it so the division
            // below restores unit gain. Grains stop at the input end.
            for(int i=0;i<frame&&chosen+i<audio.Frames&&dest+i<overlap.Length;i++)
            {
                double window=.5-.5*Math.Cos(Math.Tau*(i+.5)/frame);
                overlap[dest+i]+=window;
                for(int ch=0;ch<audio.Channels;ch++)
                    outputAccumulator[(dest+i)*audio.Channels+ch]+=audio.Samples[(chosen+i)*audio.Channels+ch]*window;
            }
        }
        var result=new float[outputFrames*audio.Channels];
        // Output frames that no grain covers are left silent.
        for(int i=0;i<outputFrames;i++)
            for(int ch=0;ch<audio.Channels;ch++)
                result[i*audio.Channels+ch]=overlap[i]>1e-8?(float)(outputAccumulator[i*audio.Channels+ch]/overlap[i]):0;
        return new(result,audio.Rate,audio.Channels);
    }
}

/// <summary>
/// All four times are in clip seconds.
/// </summary>
public sealed record TimingRegion(double Start, double End, double DestinationStart, double DestinationEnd);
