/*
 * Declares an empty interface with no members.
 */
namespace Common.Lib.Serialization
{
    public interface IQueryResultSerializer
    {
    }
}
