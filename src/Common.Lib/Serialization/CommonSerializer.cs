/*
 * Turns a QueryResult into text in one call, using a fresh serializer that is disposed as soon as
 * the encoded string has been taken.
 */
using Common.Lib.Infrastructure.ActionsResults;

namespace Common.Lib.Serialization
{
    public static class CommonSerializer
    {
        public static string SerializeAction(QueryResult queryResult)
        {
            using (QueryResultSerializer serializer = new QueryResultSerializer())
            {
                serializer.AddQueryResult(queryResult);
                return serializer.ToStringEncoded();
            }
        }
    }
}
