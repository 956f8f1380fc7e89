/*
 * Pure limits and formulas for steering, speed, lean, yaw, parking and input checks, in degrees
 * and m/s unless named Kmh. Every time step is capped at 0.05 s, and most functions answer 0 or
 * false for non-finite input.
 */
using System;
using UnityEngine;

namespace PedalBike
{
  internal static class BikeRules
  {
    internal const float SteerLimit = 30f,Wheelbase = 1.9f,Radius = 0.46f,LeanLimit = 8f,YawRateLimit = 48f,PitchLimit = 25f,CruiseLimitKmh = 37f,SpeedLimitKmh = 42f;
    internal static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    /// <summary>
    /// Drive and steer must lie within ±1, and sprint must be exactly 0 or 1.
    /// </summary>
    internal static bool InputValid(float drive, float steer, float sprint) { return Finite(drive)&&Finite(steer)&&Finite(sprint)&&Math.Abs(drive)<=1f&&Math.Abs(steer)<=1f&&(sprint==0f||sprint==1f); }
    /// <summary>
    /// Staying ridden needs the sender to own the actor, which must be the rider, within 8 m;
    /// MountAllowed also accepts an empty seat (rider 0), but only within 3.5 m.
    /// </summary>
    internal static bool RiderAllowed(long actor, long rider, long sender, long actorOwner, float distance, bool alive) { return actor!=0&&actor==rider&&sender==actorOwner&&alive&&Finite(distance)&&distance>=0f&&distance<=8f; }
    internal static bool MountAllowed(long actor, long rider, long sender, long actorOwner, float distance, bool alive) { return actor!=0&&(rider==0||rider==actor)&&sender==actorOwner&&alive&&Finite(distance)&&distance>=0f&&distance<=3.5f;}
    internal static bool Fresh(float now,float last){return Finite(now)&&Finite(last)&&last>0f&&now>=last&&now-last<1f;}
    internal static float Clamp(float v,float min,float max){return Math.Max(min,Math.Min(max,v));}
    /// <summary>
    /// Eases the angle toward input × 30° at rate 7/s and snaps when within 0.05°; from 0 with full
    /// input at dt 0.02 it moves about 3.9°.
    /// </summary>
    internal static float Steer(float value,float input,float dt){value=Clamp(value,-SteerLimit,SteerLimit);float want=Clamp(input,-1f,1f)*SteerLimit,a=1f-(float)Math.Exp(-7.0*Math.Max(0f,Math.Min(.05f,dt)));float next=value+(want-value)*a;return Math.Abs(want-next)<.05f?want:next;}
    internal static bool Braking(float input,float speed){return input<-.1f&&speed>.02f;}
    /// <summary>
    /// Up to 2 km/h is lost, scaled by the larger of steer over 30° and uphill slope over 25°;
    /// downhill counts as 0.
    /// </summary>
    internal static float HandlingLossKmh(float steer,float slopeDegrees){return 2f*Math.Max(Math.Abs(Clamp(steer,-SteerLimit,SteerLimit))/SteerLimit,Clamp(slopeDegrees,0,PitchLimit)/PitchLimit);}
    /// <summary>
    /// Reverse is a fixed 30/36 m/s, 3 km/h. Forward is the cruise or sprint ceiling minus handling
    /// loss: 37 km/h with 15° steer gives 36 km/h, 10 m/s.
    /// </summary>
    internal static float Target(float input,bool boost,float normal,float sprint,float steer,float slopeDegrees=0){if(input==0)return 0;if(input<0)return -30f/36f;float ceiling=boost?Math.Min(SpeedLimitKmh,sprint):Math.Min(CruiseLimitKmh,normal);return Math.Max(0,ceiling-HandlingLossKmh(steer,slopeDegrees))/3.6f;}
    /// <summary>
    /// Moves toward the goal at 4 m/s² when powered or 6 m/s² when braking, never past it; coasting
    /// keeps the current speed.
    /// </summary>
    internal static float StepSpeed(float current,float target,bool powered,bool brake,float dt){if(!Finite(current)||!Finite(target)||!Finite(dt)||dt<=0)return Finite(current)?current:0;if(!brake&&!powered)return current;float goal=brake?0:target,accel=(brake?6f:4f)*Math.Min(.05f,dt);return current<goal?Math.Min(goal,current+accel):Math.Max(goal,current-accel);}
    /// <summary>
    /// Lean is atan(v·ω/g) with ω in rad/s, negated and capped at 8°: 5 m/s at 26.6°/s gives 13°,
    /// held at -8°.
    /// </summary>
    internal static float Lean(float speed,float steering,bool grounded){return grounded?-Clamp((float)(Math.Atan(speed*YawRate(speed,steering)*(float)Math.PI/180f/9.81)*180d/Math.PI),-LeanLimit,LeanLimit):0f;}
    /// <summary>
    /// Bicycle model v / 1.9 m · tan(steer), in °/s and capped at 48: 5 m/s with 10° steer gives
    /// 26.6°/s.
    /// </summary>
    internal static float YawRate(float speed,float steer){if(!Finite(speed)||!Finite(steer)||Math.Abs(speed)<.02f)return 0;return Clamp((float)(Clamp(speed,-SpeedLimitKmh/3.6f,SpeedLimitKmh/3.6f)/Wheelbase*Math.Tan(Clamp(steer,-SteerLimit,SteerLimit)*Math.PI/180.0)*180.0/Math.PI),-YawRateLimit,YawRateLimit);}
    internal static float SmoothYaw(float current,float desired,float dt){if(!Finite(current)||!Finite(desired)||!Finite(dt)||dt<=0)return 0;float a=1-(float)Math.Exp(-8*Math.Min(.05f,dt));return Clamp(current+(desired-current)*a,-YawRateLimit,YawRateLimit);}
    internal static float YawDelta(float speed,float steer,float dt){return Finite(dt)&&dt>0?YawRate(speed,steer)*Math.Min(.05f,dt):0;}
    /// <summary>
    /// Correction toward target plus the predicted loss, capped at 30 × dt m/s, so at most 1.5.
    /// </summary>
    internal static float CartCorrection(float actual,float target,float feed,float dt){if(!Finite(actual)||!Finite(target)||!Finite(feed)||!Finite(dt)||dt<=0)return 0;float max=SteerLimit*Math.Min(.05f,dt);return Clamp(target-actual+feed,-max,max);}
    internal static float TerrainPitch(float alongNormal,float upNormal,bool grounded){if(!grounded||!Finite(alongNormal)||!Finite(upNormal)||upNormal<.1f)return 0;return Clamp((float)(Math.Atan(alongNormal/upNormal)*180d/Math.PI),-PitchLimit,PitchLimit);}
    /// <summary>
    /// Parking needs the root within 0.2 m of the ground, total speed under 0.2, and up within
    /// about 1.1° of vertical.
    /// </summary>
    internal static bool HasParkingSupport(float rootY,float highestGroundY){return Finite(rootY)&&Finite(highestGroundY)&&rootY-highestGroundY<=.2f;}
    internal static bool CanPark(bool contact,bool support,float totalSpeed,float upDot){return contact&&support&&Finite(totalSpeed)&&totalSpeed>=0&&totalSpeed<.2f&&Finite(upDot)&&upDot>.9998f;}
    internal static float Effort(float dt,bool sprint,float normalCost,float fastCost){return Finite(dt)&&dt>0?Math.Min(.05f,dt)*(sprint?fastCost:normalCost):0f;}
    internal static bool Reserved(string name){return name=="Use"||name=="JoyUse"||name=="AutoRun"||name=="JoyAutoRun"||name=="Run"||name=="JoyRun"||name=="Jump"||name=="JoyJump";}
  }
}
