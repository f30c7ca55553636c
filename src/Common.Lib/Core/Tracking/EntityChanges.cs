/*
 * Declares an empty class with no members.
 */
namespace Common.Lib.Core.Tracking
{
    public class EntityChanges
    {
    }
}
