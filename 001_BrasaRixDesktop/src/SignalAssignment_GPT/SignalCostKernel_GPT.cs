/*
 * Computes a signalized link's cost as a function of flow: a running time plus a delay chosen by
 * junction model, along with its flow derivative and its integrals. The constructor resolves the
 * model, derives the green ratio and capacity, validates every parameter, and precomputes the
 * Webster continuation and the flows where the cost changes form. Each public method checks flow
 * first and then sums the private running and delay pieces. The integral methods pass those same
 * pieces through adaptive Gauss–Legendre quadrature that is split at the breakpoints.
 */
using System;
using System.Linq;
using TransportData;

namespace SignalAssignment_GPT;

public sealed class SignalCostKernel_GPT:ISeparableSupply_GPT
{
 readonly string model;readonly byte modelCode;readonly double websterValue,websterSlope;
 readonly double cycle,lambda,capacity,period,pf,k,filtering,j,threshold,time,roadCapacity,alpha,beta,gamma,ratioMax,uniformReference,rootFactor;
 readonly double[] breakpoints;
 public double Capacity_GPT=>capacity;public string Model_GPT=>model;
 public SignalCostKernel_GPT(SignalPlan_GPT plan,SignalJunction_GPT junction,SignalApproach_GPT approach,double freeTime,double roadCapacity,double alpha,double beta,double gamma,double ratioMax)
 {
  // Any model name outside the first three maps to code 3, which is the only code that adds
  // flow-dependent running time; names missing from the settings list are rejected below.
  model=SignalSettings_GPT.Model_GPT(plan,junction);modelCode=model=="webster"?(byte)0:model=="akcelik"?(byte)1:model=="hcm"?(byte)2:(byte)3;
  cycle=junction.CycleSeconds;lambda=SignalSettings_GPT.Green_GPT(junction,approach)/cycle;capacity=approach.SaturationFlow*lambda;
  period=junction.PeriodHours;pf=junction.ProgressionFactor;k=junction.IncrementalFactor;filtering=junction.FilteringFactor;j=junction.AkcelikJ;threshold=junction.WebsterThreshold;
  time=freeTime;this.roadCapacity=roadCapacity;this.alpha=alpha;this.beta=beta;this.gamma=gamma;this.ratioMax=ratioMax;
  if(!SignalSettings_GPT.Models_GPT.Contains(model)||!(cycle>0)||!(lambda>0)||!(lambda<1)||!(capacity>0)||!(period>0)||!(pf>0)||!(k>0)||!(filtering>0)||!(j>0)||!(threshold>0)||!(threshold<1)||!double.IsFinite(cycle+lambda+capacity+period+pf+k+filtering+j+threshold+freeTime+alpha+beta+gamma)||freeTime<0||roadCapacity<=0||double.IsNaN(roadCapacity)||alpha<0||gamma<0||beta<1||ratioMax<=0||double.IsNaN(ratioMax))throw new ArgumentException("Invalid signal or running-time supply parameters.");
  // rootFactor uses J for code 1 and the incremental times filtering factors otherwise, scaled by
  // capacity and period so the delay root works in degree of saturation a.
  uniformReference=.5*cycle*(1-lambda)*(1-lambda);rootFactor=8*(modelCode==1?j:k*filtering)/(capacity*period);
  // At and above the threshold, Webster delay becomes a straight line: websterValue is the formula
  // at a = threshold and websterSlope is its derivative in a, so value and slope stay continuous.
  var websterBase=1-lambda*threshold;websterValue=.9*(uniformReference/websterBase+1800/capacity*threshold/(1-threshold));
  websterSlope=.9*(uniformReference*lambda/(websterBase*websterBase)+1800/capacity/((1-threshold)*(1-threshold)));
  // Kinks lie at capacity, at the Webster switch and where running time turns linear; an infinite
  // road capacity is dropped, and sorting lets Integrate walk them in order.
  breakpoints=new[]{capacity,capacity*threshold,roadCapacity*ratioMax}.Where(double.IsFinite).Distinct().Order().ToArray();
 }
 static void Flow_GPT(double q){if(!double.IsFinite(q)||q<0)throw new ArgumentOutOfRangeException(nameof(q));}
 public (double Running,double Delay) Components_GPT(double q){Flow_GPT(q);return(RunningValue_GPT(q),DelayValue_GPT(q));}
 public double Evaluate_GPT(double q){Flow_GPT(q);return RunningValue_GPT(q)+DelayValue_GPT(q);}
 public double Derivative_GPT(double q){Flow_GPT(q);return RunningSlope_GPT(q)+DelaySlope_GPT(q);}
 double RunningValue_GPT(double q)
 {
  if(modelCode!=3||double.IsPositiveInfinity(roadCapacity)||(alpha==0&&gamma==0))return time;
  double ratio=Math.Min(q/roadCapacity,ratioMax),slope=time/roadCapacity*(gamma+alpha*beta*Math.Pow(ratio,beta-1));
  // Past ratioMax the ratio is held and the last term continues linearly with the slope at
  // ratioMax; below it q equals ratio·roadCapacity, so that term is zero.
  return time*(1+gamma*ratio+alpha*Math.Pow(ratio,beta))+slope*(q-ratio*roadCapacity);
 }
 double RunningSlope_GPT(double q)
 {
  if(modelCode!=3||double.IsPositiveInfinity(roadCapacity)||(alpha==0&&gamma==0))return 0;
  double ratio=Math.Min(q/roadCapacity,ratioMax);return time/roadCapacity*(gamma+alpha*beta*Math.Pow(ratio,beta-1));
 }
 double DelayValue_GPT(double q)
 {
  double a=q/capacity,u=uniformReference;
  if(modelCode==0)
  {
   if(a>=threshold)return websterValue+websterSlope*(a-threshold);
   double den=1-lambda*a;return .9*(u/den+1800/capacity*a/(1-a));
  }
  // part equals m + sqrt(m² + d·a); for a below one it is computed as d·a/(rt − m), the same value
  // without subtracting nearly equal numbers.
  double d=rootFactor,m=a-1,rt=Math.Sqrt(m*m+d*a),part=m<0?d*a/(rt-m):m+rt;
  // Non-Akcelik codes cap a at one in the uniform term, so above capacity it stays at pf·u/(1 −
  // λ).
  return (modelCode==1?u:pf*u/(1-lambda*Math.Min(1,a)))+900*period*part;
 }
 double DelaySlope_GPT(double q)
 {
  double a=q/capacity,u=uniformReference;
  if(modelCode==0)
  {
   if(a>=threshold)return websterSlope/capacity;
   double den=1-lambda*a;return .9*(u*lambda/(den*den)+1800/capacity/((1-a)*(1-a)))/capacity;
  }
  // These are the a-derivatives of the two forms of part; the final division by capacity converts
  // them to per unit of flow.
  double d=rootFactor,m=a-1,rt=Math.Sqrt(m*m+d*a),part=m<0?d/(rt-m)-d*a*((2*m+d)/(2*rt)-1)/((rt-m)*(rt-m)):1+(2*m+d)/(2*rt);
  return ((modelCode==1||a>=1?0:pf*u*lambda/Math.Pow(1-lambda*a,2))+900*period*part)/capacity;
 }
 /// <summary>
 /// Kind 2 integrates (end − q)·c′(q), which by parts equals ∫c − c(lo)·(end − lo) when end is the
 /// upper limit.
 /// </summary>
 double Sample_GPT(double q,byte kind,double end)=>kind==0?RunningValue_GPT(q)+DelayValue_GPT(q):kind==1?RunningSlope_GPT(q)+DelaySlope_GPT(q):(end-q)*(RunningSlope_GPT(q)+DelaySlope_GPT(q));
 double Integrate_GPT(byte kind,double lo,double hi,double end=0)
 {
  if(lo==hi)return 0;if(hi<lo)return -Integrate_GPT(kind,hi,lo,end);
  // Each breakpoint strictly inside the range closes one smooth piece before the remainder is
  // integrated.
  double total=0,a=lo;foreach(var b in breakpoints)if(b>a&&b<hi){total+=Adaptive_GPT(kind,a,b,end,0);a=b;}
  return total+Adaptive_GPT(kind,a,hi,end,0);
 }
 double Gauss_GPT(byte kind,double a,double b,double end)
 {
  double mid=(a+b)/2,half=(b-a)/2;
  // Four-point Gauss–Legendre nodes and weights on [−1, 1], mapped onto [a, b] through mid and
  // half.
  double[] nodes={.3399810435848563,.8611363115940526},weights={.6521451548625461,.3478548451374538};
  double sum=weights[1]*(Sample_GPT(mid-half*nodes[1],kind,end)+Sample_GPT(mid+half*nodes[1],kind,end));
  sum+=weights[0]*(Sample_GPT(mid-half*nodes[0],kind,end)+Sample_GPT(mid+half*nodes[0],kind,end));
  return half*sum;
 }
 double Adaptive_GPT(byte kind,double a,double b,double end,int depth,double coarse=double.NaN)
 {
  double mid=(a+b)/2;if(double.IsNaN(coarse))coarse=Gauss_GPT(kind,a,b,end);
  double left=Gauss_GPT(kind,a,mid,end),right=Gauss_GPT(kind,mid,b,end),total=left+right;
  // A split is accepted when the two halves match the whole to a relative 2e-11 (absolute below
  // magnitude one), or after 18 halvings; child calls reuse their half as coarse.
  if(Math.Abs(total-coarse)<=2e-11*Math.Max(1,Math.Abs(total))||depth>=18)return total;
  return Adaptive_GPT(kind,a,mid,end,depth+1,left)+Adaptive_GPT(kind,mid,b,end,depth+1,right);
 }
 public double Integral_GPT(double lower,double upper)
 {
  Flow_GPT(lower);Flow_GPT(upper);return Integrate_GPT(0,lower,upper);
 }
 public double Increment_GPT(double flow,double increment)
 {
  // Integrating the slope yields c(flow + increment) − c(flow) through the same quadrature as the
  // other integrals.
  Flow_GPT(flow);Flow_GPT(flow+increment);return Integrate_GPT(1,flow,flow+increment);
 }
 public double Bregman_GPT(double flow,double increment)
 {
  Flow_GPT(flow);double next=flow+increment;Flow_GPT(next);
  // The result is F(next) − F(flow) − c(flow)·increment for the cost primitive F; the clamp
  // removes small negative quadrature error.
  return Math.Max(0,Integrate_GPT(2,flow,next,next));
 }
}
