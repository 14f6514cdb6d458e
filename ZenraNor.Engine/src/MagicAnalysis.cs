/*
 * Measures a recorded take. Add is fed one sample at a time, and every rate/50 samples it closes a
 * 20 ms frame, adding that frame's level to a 1 dB histogram and filtering active frames into low,
 * treble and pitch statistics. Suggest turns these totals into an 11-value settings array, an
 * optional key and a text summary, or returns false when the take is too short, quiet or flat.
 * Reset must run before a new take.
 */
using System;
namespace ZenraNor {
internal sealed class MagicAnalysis {
 /// <summary>
 /// Bin index is the frame level in dB plus 90, clamped to -90..0 dB.
 /// </summary>
 private readonly int[] levels = new int[91];
 private readonly float[] notes = new float[12];
 private readonly int[] pitchHistogram = new int[128];
 private float low, bright, peak, previousMidi;
 private double energy, lows, sparkle, syllables, syllableLow, syllableBright;
 private int samples, frames, active, voiced, noteChanges, lastNote, pitchFrames, stableRun, stableFrames;
 private long activeSamples;
 private float pitchErrorSum;
 private float periodicitySum, motionSum;
 private int motionCount;
 private int brightFrames;
 internal volatile float Seconds;
 internal string Measurements { get; private set; }
 internal bool DetectedMelody { get; private set; }
 internal void Reset() {
  Array.Clear(levels,0,levels.Length); Array.Clear(notes,0,notes.Length); Array.Clear(pitchHistogram,0,pitchHistogram.Length);
  low=bright=peak=previousMidi=pitchErrorSum=Seconds=0; energy=lows=sparkle=syllables=syllableLow=syllableBright=0;
  samples=frames=active=voiced=noteChanges=pitchFrames=stableRun=stableFrames=0;
  periodicitySum=motionSum=0; motionCount=0; brightFrames=0;
  Measurements=null; DetectedMelody=false; activeSamples=0; lastNote=-1;
 }
 internal void Add(float source,float rate,float lowStep,float brightStep,bool newPitch,float pitch,float channelPeak=0f,float periodicity=1f) {
  // The two one-pole filters give a low band, and a treble band equal to the source minus the
  // bright filter's output.
  low+=lowStep*(source-low); bright+=brightStep*(source-bright); float treble=source-bright;
  peak=Math.Max(peak,Math.Max(Math.Abs(source),channelPeak));
  energy+=source*source; lows+=low*low; sparkle+=treble*treble;
  if(newPitch) {
   ++pitchFrames;
   if(pitch>0f) {
    float midi=PitchCorrection.Midi(pitch);int nearest=Math.Max(0,Math.Min(127,(int)Math.Round(midi)));
    // Only strongly periodic frames enter the histogram that LowerPitch reads.
    if(periodicity>=0.78f) ++pitchHistogram[nearest];
    float error=Math.Abs(midi-nearest);
    periodicitySum+=periodicity;
    if(lastNote>=0) { motionSum+=Math.Min(1f,Math.Abs(midi-previousMidi));++motionCount; }
    // A run counts consecutive frames moving less than 0.4 semitone, and frames after the fifth
    // count as stable.
    if(lastNote>=0 && Math.Abs(midi-previousMidi)<0.4f) ++stableRun; else stableRun=0;
    if(stableRun>=5) ++stableFrames;
    // The weight shrinks with distance from the nearest semitone: 0.1 semitone off adds 0.9.
    previousMidi=midi; pitchErrorSum+=error; ++voiced; notes[nearest%12]+=1f-error;
    if(lastNote>=0 && lastNote!=nearest) ++noteChanges;
    lastNote=nearest;
   } else { lastNote=-1; stableRun=0; }
  }
  // At 48000 Hz a frame closes every 960 samples.
  if(++samples<rate/50f) return;
  float db=Db(energy/samples);
  levels[Math.Max(0,Math.Min(levels.Length-1,(int)Math.Round(db)+90))]+=1;
  if(db>-64f) {
   if(sparkle>0.13*energy) ++brightFrames;
   ++active;
   activeSamples+=samples;
   syllables+=energy;syllableLow+=lows;syllableBright+=sparkle;
  }
  ++frames;Seconds=frames*0.02f;
  energy=lows=sparkle=0;samples=0;
 }
 private static float Db(double energy) { return 10f*(float)Math.Log10(Math.Max(energy,1e-10)); }
 /// <summary>
 /// Returns the dB of the first bin at or above floor where the running count reaches the quantile
 /// share of those frames. For example, with 100 frames and a quantile of 0.9 it is the 90th
 /// quietest. It returns 0 when there are no frames.
 /// </summary>
 private float Percentile(float quantile,int floor=-90) {
  int first=Math.Max(0,Math.Min(levels.Length-1,floor+90)), total=0,seen=0;
  for(int i=first;i<levels.Length;++i) total+=levels[i];
  int target=Math.Max(1,(int)(total*quantile));
  for(int i=first;i<levels.Length;++i) { seen+=levels[i]; if(seen>=target) return i-90; }
  return 0f;
 }
 private static float Clamp(float value,float lower,float upper) { return Math.Max(lower,Math.Min(upper,value)); }
 internal bool Suggest(float[] result,ref int key) {
  // Requires at least one second of frames and 18 frames above -64 dB.
  if(frames<50 || active<18 || Percentile(0.9f)<-62f) return false;
  float noise=Percentile(0.1f), span=Percentile(0.86f)-noise;
  if(span<6f && motionSum/Math.Max(1,motionCount)<0.015f) return false;
  // The threshold sits 9 dB above the noise percentile, kept within -64..-28; noise at -70 gives
  // -61.
  int threshold=Math.Max(-64,Math.Min(-28,(int)noise+9));
  if(Percentile(0.9f)<threshold) threshold=(int)Percentile(0.65f);
  float top=Percentile(0.86f,threshold), bottom=Percentile(0.54f,threshold);
  float likelyLow=(float)(syllableLow/Math.Max(syllables,1e-12)), likelyBright=(float)(syllableBright/Math.Max(syllables,1e-12));
  float speech=Db(syllables/activeSamples);
  float bodyTarget=voiced>8 ? 62f+42f*likelyLow : 66f+53f*likelyLow;
  // Maps bodyTarget on a log-5 scale from 40, so 40 gives 0 and 200 gives 1. For example, 74.6
  // gives about 0.39.
  result[0]=Clamp((float)(Math.Log(bodyTarget/40f)/Math.Log(5.0)),0.2f,0.58f);
  result[1]=Clamp(0.25f+(top-bottom)*0.018f,0.24f,0.69f);
  result[2]=Clamp(0.19f+likelyBright*2.45f,0.18f,0.72f);
  result[3]=Clamp(0.4f-likelyBright*1.6f,0.08f,0.39f);
  // Takes the smaller of the distance from typical level to -17 dB and from peak to -1.5 dB.
  // Clamped, -12 maps to 0 and +7 to about 0.79.
  float headroom=Math.Min(-17f-speech,-1.5f-Db(peak*peak));
  result[4]=0.5f+Clamp(headroom,-12f,7f)/24f;
  result[5]=1f;result[6]=0f;
  result[7]=top-noise>=9f && noise>-67f ? Clamp(0.25f+(noise+67f)*0.022f,0.28f,0.82f) : 0.19f;
  float pitchCoverage=(float)voiced/Math.Max(1,pitchFrames), stableCoverage=(float)stableFrames/Math.Max(1,voiced);
  float meanError=pitchErrorSum/Math.Max(1,voiced);
  float melodyScore=VoiceModel.MelodyScore(pitchCoverage,stableCoverage,(float)noteChanges/Math.Max(1,voiced),meanError,periodicitySum/Math.Max(1,voiced),motionSum/Math.Max(1,motionCount));
  bool melodicPhrase=pitchCoverage>=0.18f && voiced>=18 && stableCoverage>=0.26f && melodyScore>=0.58f;
  DetectedMelody=melodicPhrase;
  result[8]=melodicPhrase ? Clamp(0.28f+meanError*0.96f+0.09f*melodyScore,0.4f,0.7f) : 0f;
  result[9]=melodicPhrase ? Clamp(0.34f+1.1f*noteChanges/voiced,0.34f,0.65f) : 0.45f;
  // A nonzero key passed in is kept; otherwise a key is estimated only from a melodic take with at
  // least 28 voiced frames.
  if(key==0) { if(melodicPhrase && voiced>=28) key=LiveKeyDetector.Estimate(notes); }
  result[10]=PitchCorrection.KeyValue(key);
  VoiceTreatment.Suggest(result,likelyLow/0.85f,likelyBright/0.24f,(top-bottom)/22f,(noise+72f)/45f,(top-noise)/42f,(float)brightFrames/active);
  // Caps result[0] so its target stays at or below 0.8 times the frequency of the low-pitch note.
  // MIDI 45 gives 110 Hz, a target of 88 and a cap of about 0.49.
  int lower=LowerPitch();
  if(lower>=0) {
   float frequency=(float)(440.0*Math.Pow(2.0,(lower-69)/12.0));
   float lowNoteTarget=Math.Max(40f,0.8f*frequency);
   result[0]=Math.Min(result[0],(float)(Math.Log(lowNoteTarget/40f)/Math.Log(5.0)));
  }
  // Reapplies the noise-floor limit, since VoiceTreatment.Suggest may have raised result[7].
  if(top-noise<9f || noise<=-67f) result[7]=Math.Min(0.19f,result[7]);
  // Each unit of result[3] lowers the peak allowance by 9 dB.
  headroom=Math.Min(headroom,-1.5f-Db(peak*peak)-9f*result[3]);result[4]=0.5f+Clamp(headroom,-12f,7f)/24f;
  Measurements=string.Format("Trecho analisado: {0:0.0} s\r\nNível típico: {1:0.0} dBFS RMS\r\nPercentil inferior: {2:0} dBFS RMS\r\nPico de entrada: {3:0.0} dBFS\r\nFrames com nota: {4:P0}\r\nEvidência de melodia: {5}",Seconds,speech,noise,Db(peak*peak),pitchCoverage,melodicPhrase?"suficiente":"insuficiente");
  return true;
 }
 /// <summary>
 /// Returns the MIDI note at the 20th percentile of the periodic-pitch histogram, or -1 when it
 /// holds fewer than 18 entries.
 /// </summary>
 private int LowerPitch() {
  int total=0;foreach(int count in pitchHistogram) total+=count;
  if(total<18) return -1;
  int target=Math.Max(1,(int)Math.Ceiling(total*0.2)),seen=0;
  for(int i=0;i<pitchHistogram.Length;++i) { seen+=pitchHistogram[i]; if(seen>=target) return i; }
  return -1;
 }
}
}
