// Stand-in for the Robots library's Robots.Commands namespace. cyrolor imports the namespace and
// uses none of its commands; this base type is what makes the namespace exist.
namespace Robots.Commands
{
    /// <summary>A program command (wait, set tool, ...): none is used here.</summary>
    public abstract class Command
    {
    }
}
