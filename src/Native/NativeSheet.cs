/*
 * Looks up the sequences of a sheet by id and samples one at a given time. The time is wrapped or
 * clamped to the sequence duration, and the current frame is found by adding up frame display
 * times. The result carries the frame, the next frame, and a 0 to 1 blend between them.
 */
using System;
using System.Collections.Generic;

namespace Wish.Quarezo.Native
{
    public sealed class NativeSheet
    {
        public readonly Data Definition;
        private readonly Dictionary<int,Data> sequences=new Dictionary<int,Data>();
        /// <summary>
        /// Ids must be unique, because Dictionary.Add throws on a duplicate; a definition with no
        /// sequences throws.
        /// </summary>
        public NativeSheet(Data definition){Definition=definition;foreach(Data s in definition["sequences"].Items)sequences.Add(s.I("id",0),s);if(sequences.Count==0)throw new ArgumentException("Sheet has no native sequences");}
        public SheetSample Sample(int sequenceId,float time)
        {
            Data s;if(!sequences.TryGetValue(sequenceId,out s))throw new ArgumentOutOfRangeException("sequenceId","No native sequence "+sequenceId);
            Data frames=s["frames"];float duration=s.F("total_time",0);if(duration<=0||frames.Count==0)throw new InvalidOperationException("Invalid source sequence duration");
            // Looping uses floor so negative times also land in [0,duration): with duration 2, 5.5
            // maps to 1.5 and -0.5 maps to 1.5.
            if(s.B("clamp",false))time=Inputs.Clamp(time,0,duration);else time-=(float)Math.Floor(time/duration)*duration;
            float start=0;
            for(int i=0;i<frames.Count;i++)
            {
                float d=frames[i].F("display_time",0);if(d<0)throw new InvalidOperationException("Invalid frame duration");
                // Zero-length frames are skipped, except the last one, which catches time past the
                // earlier frames and blends toward frame 0, or toward itself when clamped.
                if(d==0){if(i==frames.Count-1)return new SheetSample{Frame=frames[i],NextFrame=frames[s.B("clamp",false)?i:0],Sequence=s,Blend=0};continue;}
                // The last frame also catches any time past the summed display times. With frames
                // of 0.5, 0.5 and 1 looping over 2, time 1.2 passes frames 0 and 1, lands in frame
                // 2 with blend 0.2, and blends toward frame 0.
                if(time<start+d||i==frames.Count-1)
                {
                    // After the last frame, clamped sequences hold on that frame and looping ones
                    // blend back to frame 0.
                    int n=i+1;if(n==frames.Count)n=s.B("clamp",false)?i:0;
                    return new SheetSample{Frame=frames[i],NextFrame=frames[n],Sequence=s,Blend=Inputs.Clamp((time-start)/d,0,1)};
                }
                start+=d;
            }
            throw new InvalidOperationException("Unreachable frame sample");
        }
    }
}
