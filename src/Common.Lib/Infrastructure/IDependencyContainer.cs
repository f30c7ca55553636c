/*
 * Declares an empty interface with no members.
 */
namespace Common.Lib.Infrastructure
{
    public interface IDependencyContainer
    {
    }
}
