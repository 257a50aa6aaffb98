// Stand-in for the implicit assignment engine's StaticAssignment class: the signal phasing file
// imports its static members and calls none of them, so the stand-in only declares the class.
namespace ImplicitAssignment_GPT;

public static class StaticAssignment
{
}
