/*
 * Pairs a SignalPlan_GPT with a hash string in one immutable record.
 */
namespace BrasaRix.SignalSupply_GPT;
using SignalAssignment_GPT;
internal sealed record SignalSnapshot_GPT(SignalPlan_GPT Plan, string Hash);
