/*
 * Turns the desktop command line into one immutable options record. Arguments are read left to
 * right: switches set booleans, value options consume the following argument, and any unrecognised
 * token throws. The check that ties microsimulation to a startup project runs only once every
 * argument is read.
 */
namespace BrasaRix.Desktop;

internal sealed record DesktopOptions(string? EvteRiaRoot, bool SelfTest, string? OpenProject, bool RunMicrosimulation, string? AgentPipe = null,
    IReadOnlyList<string>? StudyAreaCold = null)
{
    internal static DesktopOptions Parse(string[] args)
    {
        string? evteRiaRoot = null;
        string? openProject = null;
        var selfTest = false;
        var runMicrosimulation = false;
        string? agentPipe = null;
        IReadOnlyList<string>? studyAreaCold = null;
        for (var index = 0; index < args.Length; index++)
        {
            var value = args[index];
            if (string.Equals(value, "--self-test", StringComparison.OrdinalIgnoreCase))
            {
                selfTest = true;
            }
            else if (value.StartsWith("--evteria-root=", StringComparison.OrdinalIgnoreCase))
            {
                // Everything after the first '=' is kept, so "--evteria-root=" yields an empty
                // string, which the locator treats as not given.
                evteRiaRoot = value[(value.IndexOf('=') + 1)..];
            }
            else if (string.Equals(value, "--evteria-root", StringComparison.OrdinalIgnoreCase))
            {
                // The pre-increment both tests for and skips the consumed value, so the loop's own
                // increment moves past it; with only "--evteria-root", index becomes 1, 1 >= 1,
                // and it throws.
                if (++index >= args.Length)
                {
                    throw new ArgumentException("--evteria-root requires a directory path.");
                }
                evteRiaRoot = args[index];
            }
            else if (string.Equals(value, "--open-project", StringComparison.OrdinalIgnoreCase))
            {
                if (++index >= args.Length) throw new ArgumentException("--open-project requires a project JSON path.");
                // The path is resolved against the current directory and checked here, so a
                // missing project fails during parsing rather than later.
                openProject = Path.GetFullPath(args[index]);
                if (!File.Exists(openProject)) throw new FileNotFoundException("The startup project was not found.", openProject);
            }
            else if (string.Equals(value, "--run-microsimulation", StringComparison.OrdinalIgnoreCase))
            {
                runMicrosimulation = true;
            }
            else if (string.Equals(value, "--agent-pipe", StringComparison.OrdinalIgnoreCase))
            {
                if (++index >= args.Length) throw new ArgumentException("--agent-pipe requires a pipe name.");
                agentPipe = args[index];
            }
            else if (string.Equals(value, "--self-test-study-area-cold", StringComparison.OrdinalIgnoreCase))
            {
                // The study-area regression starts this executable with the project, the expected
                // saved model and the evidence file to write.
                if (index + 3 >= args.Length) throw new ArgumentException("--self-test-study-area-cold requires a project, an expected model and an evidence path.");
                // The earlier bound guarantees three more values: with the flag at index 0 and
                // four arguments, 3 >= 4 is false, arguments 1 to 3 are taken and index ends at 3.
                studyAreaCold = [args[++index], args[++index], args[++index]];
            }
            else
            {
                // Stray positional values land here too, so nothing is silently ignored.
                throw new ArgumentException($"Unknown desktop argument: {value}");
            }
        }
        // Because this runs after the loop, the two flags may appear in either order.
        if (runMicrosimulation && openProject is null) throw new ArgumentException("--run-microsimulation requires --open-project.");
        return new DesktopOptions(evteRiaRoot, selfTest, openProject, runMicrosimulation, agentPipe, studyAreaCold);
    }
}
