/*
 * Smooths a companion's ground movement by queuing target points and moving a double-precision
 * position toward them. Speed ramps toward a walk or run cap and eases off as the remaining
 * distance shrinks. Enqueue adds points and totals the remaining distance; Advance consumes it in
 * fixed substeps. Jumps and map changes reset the state, bump DiscontinuityVersion and drop the
 * tangent.
 */
using System;
using System.Collections.Generic;
using RenraDex.Core.Models.Entities;
namespace RenraDex.Core.Movement;
public sealed class CompanionGroundMotion {
 readonly Queue<Step>_steps=new(32);double _x,_y,_lastX,_lastY,_remaining,_speed;
 readonly record struct Step(double X,double Y,bool Running);
 public float X=>(float)_x;
 public float Y=>(float)_y;
 public uint MapId{get;private set;}
 public bool IsMoving=>_steps.Count!=0;
 public bool Running{get;private set;}
 public float Speed=>(float)_speed;
 public int PendingSteps=>_steps.Count;
 public bool HasTangent{get;private set;}public float TangentX{get;private set;}
 public float TangentY{get;private set;}public int DiscontinuityVersion{get;private set;}
 public static bool Supports(Player p)=>p.IsCivilian&&p.TransformationID==0&&p.CivilianMasterUID!=0&&p.Mesh is 50010 or 50020 or 50030 or 50040;
 public CompanionGroundMotion(float x,float y,uint mapId){Reset(x,y,mapId);}
  public void Reset(float x,float y,uint mapId){bool d=mapId!=MapId||Distance(_x-x,_y-y)>1e-4||IsMoving||_speed>0;ResetCore(x,y,mapId,d);}
  void ResetCore(double x,double y,uint mapId,bool discontinuity=false){
   bool d=discontinuity;_x=_lastX=x;_y=_lastY=y;MapId=mapId;_steps.Clear();_speed=_remaining=0;
  if(d){HasTangent=false;TangentX=TangentY=0;DiscontinuityVersion++;}
  }
 /// <summary>
 /// Chebyshev distance is the larger axis delta, so (3,-4) gives 4.
 /// </summary>
 static double Distance(double x,double y)=>Math.Max(Math.Abs(x),Math.Abs(y));
 public void Enqueue(float x,float y,bool running,float visualX,float visualY,uint mapId){
 if(MapId!=mapId||Distance(_x-visualX,_y-visualY)>.02f)Reset(visualX,visualY,mapId);
 // A point more than 4 units from the last queued point, or a full queue of 32, snaps there
 // instead of queuing.
 double d=Distance(x-_lastX,y-_lastY);if(d>4||_steps.Count>=32){Reset(x,y,mapId);return;}if(d<1e-4f)return;
 if(_steps.Count==0)Running=running;_steps.Enqueue(new(x,y,running));_remaining+=d;_lastX=x;_lastY=y;
 }
 public void Advance(float seconds){
  if(float.IsNaN(seconds)||float.IsInfinity(seconds)||seconds<0)throw new ArgumentOutOfRangeException(nameof(seconds));if(!IsMoving||seconds==0)return;
  // Frames longer than a quarter second jump straight to the last queued point as a discontinuity.
  if(seconds>.25f){ResetCore(_lastX,_lastY,MapId,true);return;}
  // For example, 0.1 s gives 12 substeps of about 8.3 ms.
  int n=Math.Max(1,(int)MathF.Ceiling(seconds*120f));
  double dt=(double)seconds/n;
  for(int i=0;i<n&&IsMoving;i++){
   Running=_steps.Peek().Running;
   double v=Running?3.33333333333333348:2.5,a=v/(Running?.15:.2);
   // The cap follows v²=2ad, so braking ends at the last point; when running, a=3.333/0.15≈22.2.
   double target=Math.Min(v,Math.Sqrt(2*a*Math.Max(0,_remaining)));
   double old=_speed;_speed+=Math.Clamp(target-_speed,-a*dt,a*dt);
   // Trapezoid distance for the substep, capped at the remaining distance.
   double need=Math.Min(_remaining,(old+_speed)*.5*dt);
   while(need>0&&_steps.TryPeek(out var t)){
    double dx=t.X-_x,dy=t.Y-_y,need2=Distance(dx,dy);
    if(need2>1e-7){TangentX=(float)(dx/need2);TangentY=(float)(dy/need2);HasTangent=true;}
    if(need2<=need+1e-5f){_x=t.X;_y=t.Y;_steps.Dequeue();need=Math.Max(0,need-need2);_remaining=Math.Max(0,_remaining-need2);}
    else{_x+=dx*(need/need2);_y+=dy*(need/need2);_remaining=Math.Max(0,_remaining-need);need=0;}
   }
   // Once the queue drains, the position lands exactly on the last queued point and speed drops to
   // zero.
   if(_steps.Count==0||_remaining<5e-5f)ResetCore(_lastX,_lastY,MapId);
  }
 }
}
