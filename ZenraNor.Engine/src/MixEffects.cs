/*
 * Processes one stereo sample at a time through saturation, a ducked tempo-synced stereo echo, a
 * four-line feedback reverb with diffused predelay, and a modulated widening signal that is added
 * to one side and subtracted from the other. A settings array indexed by the constants drives
 * every stage. Process glides most values toward their settings per sample. Echo length and reverb
 * decay change only through Configure, which the constructor calls and which must be called again
 * when tempo, division, sync or decay change.
 */
using System;
namespace ZenraNor {
internal sealed class MixEffects {
 internal const int Saturation=14,Delay=15,Division=16,Feedback=17,Sync=18,Reverb=19,Decay=20,Duck=29,Signature=30;
 internal static readonly string[] Patterns={"1/16","1/8","1/4","1/8 pontuado","1/8 tercina","1/2"};
 /// <summary>
 /// Lengths in quarter-note beats, matching Patterns entry by entry.
 /// </summary>
 private static readonly float[] Beats={0.25f,0.5f,1f,0.75f,1f/3,2f};
 private readonly float rate,smooth,echoTone,roomTone,duckAttack,duckRelease;
 private float duckEnvelope,duckAmount;
 private float colorDcL,colorDcR,colorDcStep;
 private readonly float[] signatureLine;
 private readonly float signatureHigh,signatureLow;
 private int signatureHead;
 private float signaturePhase,signatureAmount,signatureBass,signatureTone;
 private readonly float[] echoL,echoR,preL,preR;
 private readonly RoomLine[] room,diffusion;
 private bool processed;
 private int echoHead,preHead;
 private float echoLowL,echoLowR,echoBassL,echoBassR,roomBassL,roomBassR;
 private float sat,delayMix,feedback,reverbMix,previousL,previousR,distance,nextDistance,distanceTarget,bassTone;
 private float tapBlend=1f;
 private readonly float[] gains=new float[4];
 private float decay=-1f;
 internal MixEffects(float rate,float[] settings) {
  // One-pole steps with about 18 ms time constant for parameter glides, and 8 ms attack and 220 ms
  // release for ducking.
  this.rate=rate;smooth=1f-(float)Math.Exp(-1.0/(0.018*rate));
  duckAttack=1f-(float)Math.Exp(-1.0/(0.008*rate));duckRelease=1f-(float)Math.Exp(-1.0/(0.22*rate));
  signatureLine=new float[(int)Math.Ceiling(rate*0.035f)+2];
  colorDcStep=FilterStep(14f);signatureHigh=FilterStep(4800f);signatureLow=FilterStep(230f);
  signatureAmount=settings[Signature];
  echoTone=FilterStep(4100f);roomTone=FilterStep(5900f);bassTone=FilterStep(185f);
  // Four seconds covers the longest echo, a half note at 30 bpm.
  echoL=new float[(int)Math.Ceiling(rate*4f)+2];echoR=new float[echoL.Length];
  preL=new float[Math.Max(1,(int)(rate*0.023f))];preR=new float[preL.Length];
  room=new RoomLine[]{new RoomLine(rate,0.0313f),new RoomLine(rate,0.0377f),new RoomLine(rate,0.0419f),new RoomLine(rate,0.0479f)};
  diffusion=new RoomLine[]{new RoomLine(rate,0.0047f),new RoomLine(rate,0.0083f),new RoomLine(rate,0.0059f),new RoomLine(rate,0.0097f)};
  Configure(settings,0f);
 }
 private float FilterStep(float hz) { return 1f-(float)Math.Exp(-2.0*Math.PI*Math.Min(hz,0.4*rate)/rate); }
 /// <summary>
 /// Rounds a 0..1 value to an index; 0.5 gives 3.
 /// </summary>
 internal static int Pattern(float value) { return (int)(value*(Patterns.Length-1)+0.5f); }
 internal static float DecaySeconds(float value) { return 0.45f+value*3.55f; }
 /// <summary>
 /// Tempo is used only with sync on and within 30..400 bpm, otherwise 120; an eighth at 120 bpm is
 /// 0.25 s.
 /// </summary>
 private static float EchoSeconds(float division,float sync,float tempo) { float bpm=sync>=0.5f && tempo>=30f && tempo<=400f ? tempo : 120f; return 60f/bpm*Beats[Pattern(division)]; }
 /// <summary>
 /// Echo length times one plus the repeats needed for the 0.78*feedback loop gain to reach -60 dB.
 /// Feedback 0.5 gives 8 repeats, so 9 echo lengths.
 /// </summary>
 internal static float EchoTail(float division,float sync,float tempo,float feedback) { return EchoSeconds(division,sync,tempo)*(1f+(float)Math.Ceiling(Math.Log(0.001)/Math.Log(Math.Max(0.0001f,0.78f*feedback)))); }
 internal void Configure(float[] settings,float tempo) {
  distanceTarget=rate*EchoSeconds(settings[Division],settings[Sync],tempo);
  // Before the first Process the tap jumps straight to the new length; afterwards Process
  // crossfades to it.
  if(!processed) distance=nextDistance=distanceTarget;
  // decay starts at -1, so the first call always computes the reverb gains.
  if(decay==settings[Decay]) return;
  decay=settings[Decay];
  // Each line loses 60 dB over the decay time, scaled by its own length.
  for(int i=0;i<room.Length;++i) gains[i]=(float)Math.Pow(0.001,room[i].Seconds/DecaySeconds(decay));
 }
 internal void Process(ref float left,ref float right,float[] settings) {
  processed=true;sat=Glide(sat,settings[Saturation]);delayMix=Glide(delayMix,settings[Delay]);feedback=Glide(feedback,0.78f*settings[Feedback]);reverbMix=Glide(reverbMix,settings[Reverb]);
  float dryL=left,dryR=right;
  if(sat>0f) { left=Saturate(left,previousL,sat,ref colorDcL); right=Saturate(right,previousR,sat,ref colorDcR); }
  else colorDcL=colorDcR=0f;
  duckAmount=Glide(duckAmount,settings[Duck]);
  float strongest=Math.Max(Math.Abs(dryL),Math.Abs(dryR));
  // The dry peak envelope pulls echo and reverb down by up to 88% once it reaches 0.14.
  duckEnvelope+=(strongest-duckEnvelope)*(strongest>duckEnvelope?duckAttack:duckRelease);
  float gain=1f-0.88f*duckAmount*Math.Min(1f,duckEnvelope/0.14f);
  if(Math.Abs(duckEnvelope)<1e-24f) duckEnvelope=0f;
  float sideVoice=SignatureSide(0.5f*(left+right),settings[Signature]);
  // Saturate and the next sample both use the dry input as the previous point.
  previousL=dryL;previousR=dryR;
  // A new length starts only after the previous crossfade ends, then fades in over 24 ms.
  if(tapBlend>=1f && Math.Abs(nextDistance-distanceTarget)>=0.5f) {
   distance=nextDistance;nextDistance=distanceTarget;tapBlend=0f;
  }
  float oldestL=ReadEcho(echoL,nextDistance),oldestR=ReadEcho(echoR,nextDistance);
  if(tapBlend<1f) {
   float oldL=ReadEcho(echoL,distance),oldR=ReadEcho(echoR,distance);
   oldestL=oldL+tapBlend*(oldestL-oldL);oldestR=oldR+tapBlend*(oldestR-oldR);
   tapBlend=Math.Min(1f,tapBlend+1f/(0.024f*rate));
  }
  // Each echo return is band-limited to roughly 185-4100 Hz before feedback and output.
  float echoReturnL=Low(oldestL-Low(oldestL,ref echoBassL,bassTone),ref echoLowL,echoTone);
  float echoReturnR=Low(oldestR-Low(oldestR,ref echoBassR,bassTone),ref echoLowR,echoTone);
  // 65% of each return feeds the opposite channel, so repeats alternate sides.
  echoL[echoHead]=left+feedback*(0.35f*echoReturnL+0.65f*echoReturnR);
  echoR[echoHead]=right+feedback*(0.35f*echoReturnR+0.65f*echoReturnL);
  if(++echoHead==echoL.Length) echoHead=0;
  // The predelay is read before being overwritten, giving a delay equal to its length, about 23
  // ms.
  float inL=preL[preHead],inR=preR[preHead];
  preL[preHead]=left-Low(left,ref roomBassL,bassTone);preR[preHead]=right-Low(right,ref roomBassR,bassTone);
  if(++preHead==preL.Length) preHead=0;
  // All four lines are read before any write because Write advances the head.
  float s1=room[0].Read(roomTone),s2=room[1].Read(roomTone),s3=room[2].Read(roomTone),s4=room[3].Read(roomTone);
  inL=diffusion[1].Diffuse(diffusion[0].Diffuse(inL));
  inR=diffusion[3].Diffuse(diffusion[2].Diffuse(inR));
  float evenIn=0.28f*(inL+inR),oddIn=0.28f*(inL-inR);
  room[0].Write(evenIn+0.5f*gains[0]*(s1+s2+s3+s4));
  room[1].Write(oddIn+0.5f*gains[1]*(s1-s2+s3-s4));
  room[2].Write(evenIn+0.5f*gains[2]*(s1+s2-s3-s4));
  room[3].Write(oddIn+0.5f*gains[3]*(s1-s2-s3+s4));
  // sideVoice cancels in the mono sum.
  left+=sideVoice+gain*(0.65f*delayMix*echoReturnL+0.6f*reverbMix*(s1+s2+0.5f*s3-s4));
  right+=-sideVoice+gain*(0.65f*delayMix*echoReturnR+0.6f*reverbMix*(s1-s2-0.5f*s3-s4));
 }
 private float SignatureSide(float voice,float amount) {
  signatureLine[signatureHead]=Low(voice-Low(voice,ref signatureBass,signatureLow),ref signatureTone,signatureHigh);
  signatureAmount=Glide(signatureAmount,amount);
  float side=0f;
  if(signatureAmount>0f) {
   // A triangle from -1 to 1 that runs at 0.31 Hz and moves the two taps in opposite directions.
   float shape=4f*Math.Abs(signaturePhase-0.5f)-1f;
   float shortTap=ReadDelay(signatureLine,signatureHead,rate*(0.013f+0.0014f*shape)),longTap=ReadDelay(signatureLine,signatureHead,rate*(0.024f-0.0019f*shape));
   side=0.37f*signatureAmount*(shortTap-longTap);
   signaturePhase+=0.31f/rate; if(signaturePhase>=1f) signaturePhase-=1f;
  }
  if(++signatureHead==signatureLine.Length) signatureHead=0;
  return side;
 }
 private float Glide(float current,float target) { return Math.Abs(target-current)<1e-5f ? target : current+smooth*(target-current); }
 private float ReadEcho(float[] buffer,float delaySamples) {
  return ReadDelay(buffer,echoHead,delaySamples);
 }
 /// <summary>
 /// Linear interpolation, which assumes the delay lies between 0 and the buffer length.
 /// </summary>
 private static float ReadDelay(float[] buffer,int head,float delaySamples) {
  double position=head-delaySamples;
  if(position<0) position+=buffer.Length;
  int first=(int)position,second=first+1==buffer.Length?0:first+1;
  return buffer[first]+(float)(position-first)*(buffer[second]-buffer[first]);
 }
 private float Saturate(float input,float previous,float amount,ref float dc) {
  // Averages the shaping curve over the segment from previous to current input by dividing the
  // change of its integral by the input change. When the inputs almost match, the curve is taken
  // at their midpoint instead.
  double drive=1+5*amount,a=drive*input,b=drive*previous,d=a-b;
  double basic;
  if(Math.Abs(d)<1e-4) { double mid=0.5*(a+b),slope=mid/(1+Math.Abs(mid));basic=slope*(1.3+0.16*slope); }
  else basic=(ShaperPrimitive(a)-ShaperPrimitive(b))/d;
  float residual=(float)(basic-0.5*(input+previous));
  // A 14 Hz high-pass removes the offset that the asymmetric curve adds.
  residual-=Low(residual,ref dc,colorDcStep);
  return input+0.82f*amount*residual;
 }
 /// <summary>
 /// Integral of 1.3s+0.16s² with s=x/(1+|x|); the squared term makes the curve asymmetric.
 /// </summary>
 private static double ShaperPrimitive(double x) {
  double ax=Math.Abs(x),log=Math.Log(1+ax);
  return 1.3*(ax-log)+(x>=0?0.16:-0.16)*(ax-2*log+ax/(1+ax));
 }
 private static float Low(float value,ref float state,float step) { state+=step*(value-state);if(Math.Abs(state)<1e-24f) state=0;return state; }
 private sealed class RoomLine {
  private readonly float[] samples;private int head;private float low;internal readonly float Seconds;
  /// <summary>
  /// Seconds comes from the whole-sample length, so the decay gains match the real delay.
  /// </summary>
  internal RoomLine(float rate,float seconds) { samples=new float[Math.Max(1,(int)(rate*seconds))];Seconds=samples.Length/rate; }
  /// <summary>
  /// All-pass diffuser with coefficient 0.57.
  /// </summary>
  internal float Diffuse(float input) { float old=samples[head],output=old-0.57f*input;Write(input+0.57f*output);return output; }
  internal float Read(float tone) { return Low(samples[head],ref low,tone); }
  internal void Write(float value) { samples[head]=value;if(++head==samples.Length) head=0; }
 }
}
}
