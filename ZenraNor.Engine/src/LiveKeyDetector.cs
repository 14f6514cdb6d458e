/*
 * Builds a weighted count of the 12 pitch classes from confident, sustained, in-tune pitch frames.
 * Every 18 frames it estimates a key from that count, and Key only changes after the same estimate
 * repeats several times. After each estimate the count decays by 0.962.
 */
using System;
namespace ZenraNor {
internal sealed class LiveKeyDetector {
 private readonly float[] notes = new float[12];
 private int lastNote = -1;
 private int sustained, frames, candidate, confirmations;
 internal int Key { get; private set; }
 internal void Reset() {
  Array.Clear(notes,0,notes.Length);
  lastNote=-1;
  sustained=frames=candidate=confirmations=Key=0;
 }
 internal void Observe(float frequency,float confidence) {
  // Silence or low confidence ends the sustain run.
  if(frequency<=0f || confidence<0.84f) { lastNote=-1;sustained=0;return; }
  float midi=PitchCorrection.Midi(frequency);int nearest=(int)Math.Round(midi);
  if(nearest!=lastNote) sustained=0;
  lastNote=nearest;++sustained;
  if(sustained>=4 && Math.Abs(midi-nearest)<=0.44f) {
   int pitchClass=nearest%12;
   // At the fourth frame a note gets 2.2 + 0.4. It then gets 0.4 per frame up to 32 frames and
   // 0.17 up to 85, so long holds stop adding weight.
   if(sustained==4) notes[pitchClass]+=2.2f;
   if(sustained<=32) notes[pitchClass]+=0.4f;
   else if(sustained<=85) notes[pitchClass]+=0.17f;
  }
  if(++frames%18!=0) return;
  int estimate=Estimate(notes);
  if(estimate!=candidate) { candidate=estimate;confirmations=0; }
  // Moving to 0, or away from a different confirmed key, needs four agreeing estimates; otherwise
  // three are enough.
  if(++confirmations>=(estimate==0 || Key!=0 && Key!=estimate ? 4 : 3)) Key=estimate;
  for(int i=0;i<notes.Length;++i) notes[i]*=0.962f;
 }
 internal static int Estimate(float[] notes) {
  int strong=0;float total=0f;
  foreach(float weight in notes) { if(weight>=3f) ++strong; total+=weight; }
  if(strong<5) return 0;
  int bestKey=0;float best=float.MinValue,second=float.MinValue;
  for(int key=1;key<PitchCorrection.KeyOptions;++key) {
   // Keys 1-12 score a major third and keys 13-24 a minor third. The result 0 means no key.
   int root=(key-1)%12,third=key<=12 ? 4 : 3;
   float score=notes[root]*0.54f+notes[(root+7)%12]*0.13f+notes[(root+third)%12]*0.08f;
   float outside=0f;
   for(int note=0;note<notes.Length;++note) if(!PitchCorrection.InScale(note,key)) outside+=notes[note];
   if(outside>0.14f*total) continue;
   score-=2.4f*outside;
   if(score>best) { second=best;best=score;bestKey=key; }
   else second=Math.Max(second,score);
  }
  // The winner must beat the runner-up by 5.5% of the total weight.
  if(!(best-second>=total*0.055f)) return 0;
  return bestKey;
 }
}
}
