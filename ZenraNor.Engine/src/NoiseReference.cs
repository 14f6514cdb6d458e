/*
 * Learns a background-noise power spectrum and hands it to callers, mapped to their sample rate
 * and bin count. Toggle and Restore post requests, and Update applies them under a lock. Add
 * averages the frames passed to it while Status is Capturing, then publishes the result as
 * Learned; Empty means no profile. Use and CopyProfile read the learned profile.
 */
using System;
using System.Threading;

namespace ZenraNor {
internal sealed class NoiseReference {
 internal const int MaxBins=1025;
 private readonly object sync=new object();
 private readonly float[] accumulated=new float[MaxBins],learned=new float[MaxBins];
 private int command,seen,learnedBins;private float learnedRate,captureRate;
 private int profileRevision=0,mappedRevision=-1,mappedBins;private float mappedRate;
 private readonly float[] mapped=new float[MaxBins];
 private volatile bool restorePending;private float[] restored;private float restoredRate;
 internal volatile int Status;internal volatile float Progress;
 internal bool Processing { get { return Status==NoiseProfileStatus.Capturing || Volatile.Read(ref command)!=0 || restorePending; } }
 /// <summary>
 /// A pending capture shows Capturing, a pending clear Empty, and a pending restore Learned when
 /// data exists.
 /// </summary>
 internal int DisplayStatus { get { lock(sync) { int pending=Volatile.Read(ref command); return pending==1 ? NoiseProfileStatus.Capturing : pending!=0 ? NoiseProfileStatus.Empty : restorePending ? (restored==null?NoiseProfileStatus.Empty:NoiseProfileStatus.Learned) : Status; } } }
 /// <summary>
 /// Starts capture when nothing is shown, otherwise clears.
 /// </summary>
 internal void Toggle() { Interlocked.Exchange(ref command, DisplayStatus==NoiseProfileStatus.Empty ? 1 : 2); }
 internal void Update(float rate) {
  // Returns without locking when nothing is pending and the capture rate is unchanged.
  if(!restorePending && Volatile.Read(ref command)==0 && (Status!=NoiseProfileStatus.Capturing || captureRate==rate)) return;
  // Does not wait for the lock; the request stays pending for a later call.
  if(!Monitor.TryEnter(sync)) return;
  try {
   if(restorePending) { learnedRate=restoredRate;learnedBins=restored==null?0:restored.Length;if(learnedBins!=0) Array.Copy(restored,learned,learnedBins);restored=null;seen=0;Progress=learnedBins==0?0:1;Status=learnedBins==0?NoiseProfileStatus.Empty:NoiseProfileStatus.Learned;++profileRevision;restorePending=false; }
   int next=Interlocked.Exchange(ref command,0);
   // A rate change during capture starts it over.
   if(next==2) { learnedRate=learnedBins=seen=0;Progress=0;Status=NoiseProfileStatus.Empty;++profileRevision; }
   else if(next==1 || (Status==NoiseProfileStatus.Capturing && captureRate!=rate)) { Array.Clear(accumulated,0,accumulated.Length);captureRate=rate;seen=0;Progress=0;Status=NoiseProfileStatus.Capturing; }
  }
  finally { Monitor.Exit(sync); }
 }
 internal void Add(float[] power,int framesNeeded) {
  if(Status!=NoiseProfileStatus.Capturing) return;
  if(seen<framesNeeded) { for(int i=0;i<power.Length;++i) accumulated[i]+=power[i]; ++seen;Progress=(float)seen/framesNeeded; }
  if(seen<framesNeeded || !Monitor.TryEnter(sync)) return;
  // A pending restore takes precedence over the finished capture.
  try { if(restorePending) return; for(int i=0;i<power.Length;++i) learned[i]=accumulated[i]/seen; learnedRate=captureRate;learnedBins=power.Length;Status=NoiseProfileStatus.Learned;++profileRevision; }
  finally { Monitor.Exit(sync); }
 }
 internal float[] Use(float rate,int bins) {
  if(learnedBins==0) return null;
  if(learnedRate==rate && learnedBins==bins) return learned;
  if(mappedRevision==profileRevision && mappedRate==rate && mappedBins==bins) return mapped;
  // Bin frequency is bin*rate/(2*(bins-1)). Learning with 1025 bins at 48000 and using 513 bins at
  // 44100 gives a step of 1.8375 and a power scale of 0.25.
  double oldLast=2*(learnedBins-1),newLast=2*(bins-1),step=rate*oldLast/(learnedRate*newLast);
  double lengthScale=newLast*newLast/(oldLast*oldLast);
  for(int bin=0;bin<bins;++bin) {
   double oldPosition=bin*step;int first=(int)oldPosition;
   // Bins beyond the learned range get zero unless they land exactly on its last bin.
   if(first >= learnedBins-1) mapped[bin]=oldPosition==learnedBins-1 ? (float)(learned[first]*lengthScale) : 0;
   else { float fraction=(float)(oldPosition-first);mapped[bin]=(float)(Math.Max(learned[first]*(1-0.55f*fraction),learned[first+1]*(0.45f+0.55f*fraction))*lengthScale); }
  }
  mappedRevision=profileRevision;mappedRate=rate;mappedBins=bins;return mapped;
 }
 internal int CopyProfile(float[] destination,out float rate) {
  // A pending clear reports an empty profile, and a pending restore reports its data in place of
  // the learned one.
  lock(sync) { if(Volatile.Read(ref command)==2) { rate=0;return 0; } rate=restorePending?restoredRate:learnedRate; int count=restorePending?(restored==null?0:restored.Length):learnedBins; if(count!=0) Array.Copy(restorePending?restored:learned,destination,count); return count; }
 }
 internal void Restore(float rate,float[] data) { lock(sync) { Interlocked.Exchange(ref command,0);restored=data;restoredRate=rate;restorePending=true; } }
}
/// <summary>
/// The values of NoiseReference.Status and DisplayStatus.
/// </summary>
internal static class NoiseProfileStatus {
 internal const int Empty=0,Capturing=1,Learned=2;
}
}
