/*
 * Carries the outcome of a query: success flag, message, counts, an optional trace, the payload in
 * ObjectValue, and entities grouped by full type name. QueryResult<T> adds the typed Value that
 * typed deserialization fills.
 */
using System.Collections;
using System.Collections.Generic;
using Common.Lib.Infrastructure.Log;

namespace Common.Lib.Infrastructure.ActionsResults
{
    public class QueryResult
    {
        public bool IsSuccess { get; set; }

        public string Message { get; set; }

        public int ResultNum { get; set; }

        public int AvailablePages { get; set; }

        public OperationInfo Trace { get; set; }

        public object ObjectValue { get; set; }

        /// <summary>
        /// TypeName->entities of that type
        /// </summary>
        public Dictionary<string, IList> MultiResultEntities { get; set; } = new Dictionary<string, IList>();

        public List<string> IncludeChildrenTypes { get; set; } = new List<string>();

        /// <summary>
        /// An exact, case-sensitive match on the full type name in IncludeChildrenTypes.
        /// </summary>
        public bool TypeIncludeChildren(string typeName)
        {
            return IncludeChildrenTypes.Contains(typeName);
        }
    }

    public class QueryResult<T> : QueryResult
    {
        public T Value { get; set; }
    }
}
