/*
 * Turns query results and their entities into one delimited text format and rebuilds typed results
 * from that text. On the writing side, AddQueryResult walks the result's entities; each entity's
 * Serialize calls back into AddEntityProperty and AddChildrenEntityProperty. Child links are
 * resolved to integer codes only at the end, and ToString joins everything into header, secondary,
 * main and image sections. On the reading side, DeserializeQueryResult splits those sections,
 * builds entities through MetadataHandler and passes each to Entity.Deserialize. Child links
 * registered through the Register methods are then run once every entity exists. Code maps and
 * node tables are per instance, so one instance serves one result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Lib.Babylon;
using Common.Lib.Core;
using Common.Lib.Core.Tracking;
using Common.Lib.Infrastructure;
using Common.Lib.Infrastructure.ActionsResults;
using Common.Lib.Infrastructure.Log;

using static System.String;

namespace Common.Lib.Serialization
{
    /// <summary>
    /// Holds per-instance state for a single serialization or deserialization pass, plus static
    /// separators and escaping helpers shared by every instance.
    /// </summary>
    public class QueryResultSerializer: IQueryResultSerializer, IDependencyInjectable, IDisposable
    {
        /// <summary>
        /// Used only by the string overload of EncodeTo64 and by DecodeFrom64 to turn text into
        /// bytes and back.
        /// </summary>
        public static UTF8Encoding Encoder = new UTF8Encoding();

        #region Fields

        /// <summary>
        /// Separates the secondary-node section, the main-node section and the image section after
        /// the header.
        /// </summary>
        public static string MainAndSecondaryNodesSeparator = "·";

        /// <summary>
        /// Same character as NodeCodeSeparator. One splits type blocks apart; the other splits a
        /// secondary node's code from its row, and the two are used in different sections.
        /// </summary>
        public static string NodeTypeSeparator = "]";

        public static string EntityTypesSeparator = "~";

        public static string NodeCodeSeparator = "]";

        /// <summary>
        /// Separates the fields of one row and the fields of the header.
        /// </summary>
        public static string FieldSeparator = "|";

        /// <summary>
        /// Splits a field into its numeric key and its value, as in "5¬abc".
        /// </summary>
        public static string ValueSeparator = "¬";

        /// <summary>
        /// Ends the header. Text before the first "{" is the header and the text after it is the
        /// body.
        /// </summary>
        public static string QueryResultSeparator = "{";

        /// <summary>
        /// Separates rows inside a type block and inside the secondary-node section.
        /// </summary>
        public static string NodeSeparator = "}";

        /// <summary>
        /// Separates the codes or Guids inside a list-valued field.
        /// </summary>
        public static string IdArraySeparator = ",";

        /// <summary>
        /// Maps each separator character to a placeholder token. AddWildcards substitutes these
        /// tokens into string values so that user text can't split rows or fields when the output
        /// is parsed.
        /// </summary>
        public static Dictionary<string, string> Wildcards = new Dictionary<string, string>() {
           { MainAndSecondaryNodesSeparator,"$$P_U:N_T:O$$" },
           { FieldSeparator,"$$B_A:R_R:A$$" },
           { ValueSeparator,"$$G_A:N_CHI:TO$$" },
           { EntityTypesSeparator,"$$A_P:OS_TRO:FE$$" },
           { IdArraySeparator,"$$C_O:M_A$$" },
           { "[","$$C_O:R_CH1$$" },
           { "]","$$C_O:R_CH2$$" },
           { QueryResultSeparator,"$$LL_A:V_E1$$" },
           { NodeSeparator,"$$LL_A:V_E2$$" },
        };

        /// <summary>
        /// Same keys as Wildcards, but each token has an extra "$" on both sides. ReplaceWildcards
        /// accepts either form.
        /// </summary>
        public static Dictionary<string, string> WildcardsJs = new Dictionary<string, string>() {
           { MainAndSecondaryNodesSeparator,"$$$P_U:N_T:O$$$" },
           { FieldSeparator,"$$$B_A:R_R:A$$$" },
           { ValueSeparator,"$$$G_A:N_CHI:TO$$$" },
           { EntityTypesSeparator,"$$$A_P:OS_TRO:FE$$$" },
           { IdArraySeparator,"$$$C_O:M_A$$$" },
           { "[","$$$C_O:R_CH1$$$" },
           { "]","$$$C_O:R_CH2$$$" },
           { QueryResultSeparator,"$$$LL_A:V_E1$$$" },
           { NodeSeparator,"$$$LL_A:V_E2$$$" },
        };

        /// <summary>
        /// Set once IsComaUsedInDoubles has probed the culture, so the probe runs only on the first
        /// read.
        /// </summary>
        private static bool _isComaFormatInit = false;

        private static bool _isComaUsedInDoubles = false;

        public static string DefaultQueryResultSuccess
        {
            get
            {
                // Built lazily through CommonSerializer and then cached. The non-generic
                // DeserializeQueryResult compares its input with this string to skip parsing in
                // the plain success case.
                return _defaultQueryResultSuccess ??= CommonSerializer.SerializeAction(new QueryResult() { IsSuccess = true, ResultNum = 1 });
            }
        }

        private static string _defaultQueryResultSuccess;

        public static bool IsComaUsedInDoubles
        {
            get
            {
                // Formats 8.8 under the current culture and checks for a comma. The answer is
                // cached, so a culture change after the first call is not seen.
                if (!_isComaFormatInit)
                {
                    _isComaFormatInit = true;
                    string result = (8.8).ToString();
                    _isComaUsedInDoubles = (result.Contains(","));
                }

                return _isComaUsedInDoubles;
            }
        }

        #endregion Fields

        /// <summary>
        /// SecondaryNodesStrings is only created when deserializing, so GetRow and GetRows need one
        /// of the DeserializeQueryResult methods to run first.
        /// </summary>
        public QueryResultSerializer()
        {
            MainNodes = new Dictionary<string, Dictionary<Guid, List<string>>>();
            ReferencedImagesData = new Dictionary<string, ReferencedImageData>();
            SecondaryNodes = new Dictionary<int, List<string>>();
        }

        public IDependencyContainer DepCon { get; set; }

        /// <summary>
        /// Next code to hand out. Each entity or child id gets a code from it the first time it is
        /// seen, and codes stand in for Guids inside the text.
        /// </summary>
        private int AllEntitiesCounter = 0;

        private QueryResult QueryResult { get; set; }

        /// <summary>
        /// EntityMetadataId->(EntityId,List<propertyValue)
        /// </summary>
        private Dictionary<string, Dictionary<Guid, List<string>>> MainNodes { get; set; }

        /// <summary>
        /// (SubnodeId,entityCode)
        /// </summary>
        private Dictionary<int, List<string>> SecondaryNodes { get; set; }

        /// <summary>
        /// Secondary node code to row text, filled while parsing and read through GetRow, GetRows
        /// and GetRowData.
        /// </summary>
        private Dictionary<string, string> SecondaryNodesStrings { get; set; }

        private Dictionary<string, ReferencedImageData> ReferencedImagesData { get; set; }
        /// <summary>
        /// Guid to code. Written during serialization and also during generic deserialization,
        /// where RegisterTryAddOneChildren uses it to find entities by id.
        /// </summary>
        private Dictionary<Guid, int> AllEntitiesCodesById { get; set; } = new Dictionary<Guid, int>();
        /// <summary>
        /// Code to entity, filled during generic deserialization and read by the deferred
        /// child-assign callbacks.
        /// </summary>
        private Dictionary<int, Entity> AllEntitiesByCode { get; set; } = new Dictionary<int, Entity>();

        /// <summary>
        /// One pending child link recorded while serializing: the parent's type and id, the
        /// property's metadata id and the child Guids. It is turned into a code list at the end of
        /// AddQueryResult.
        /// </summary>
        internal struct ChildrenData
        {
            internal string ParentType;

            internal Guid ParentId;

            internal int MetadataId;

            internal string PropertyTypeName;

            internal List<Guid> Ids;
        }

        private List<ChildrenData> ChildrenDataList { get; set; } = new List<ChildrenData>();

        /// <summary>
        /// Callbacks queued by the Register methods during Entity.Deserialize. They run only after
        /// every type block is parsed, so a child can refer to an entity from a later block.
        /// </summary>
        private List<Action> ChildrenAssignActions { get; set; } = new List<Action>();

        private int SecondayNodeCode = 0;

        #region Serializing

        /// <summary>
        /// Gives the entity a code even when it is already present, because TryAdd keeps any
        /// earlier code. Its row list is created before Serialize runs so that AddEntityProperty
        /// calls made from inside Serialize find it. An id already listed under the same type name
        /// is not serialized again.
        /// </summary>
        public void AddEntity(Entity entity, bool includeChildren)
        {
            AllEntitiesCodesById.TryAdd(entity.Id, AllEntitiesCounter++);
            if (!MainNodes.ContainsKey(entity.TypeName))
                MainNodes.Add(entity.TypeName, new Dictionary<Guid, List<string>>());
            if (!MainNodes[entity.TypeName].ContainsKey(entity.Id))
            {
                MainNodes[entity.TypeName].Add(entity.Id, new List<string>());
                entity.Serialize(this, includeChildren);
            }
        }

        /// <summary>
        /// Keyed by ImageId, so adding the same image twice keeps the last one.
        /// </summary>
        public void AddReferencedImageData(ReferencedImageData refImg)
        {
            if (!ReferencedImagesData.ContainsKey(refImg.ImageId))
                ReferencedImagesData.Add(refImg.ImageId, refImg);
            else
                ReferencedImagesData[refImg.ImageId] = refImg;
        }

        /// <summary>
        /// Appends "metadataId¬value" to the parent's row. The parent must already have been added
        /// through AddEntity, or the dictionary lookup throws.
        /// </summary>
        public void AddEntityProperty(string parentType, Guid parentId, int metadataId, object value)
        {
            string textValue = GetPairValue(metadataId.ToString(), value);
            MainNodes[parentType][parentId].Add(textValue);
        }

        /// <summary>
        /// Records the link only the first time a parent and metadata id pair appears, and gives
        /// each child id a code. For example, with the counter at 3 and new ids a and b, they get
        /// codes 3 and 4. The child entities don't have to be serialized for their codes to exist.
        /// </summary>
        public void AddChildrenEntityProperty(string parentType, Guid parentId, int metadataId, string propertyTypeName, List<Guid> ids)
        {
            ChildrenData data;
            data.ParentType = parentType;
            data.ParentId = parentId;
            data.MetadataId = metadataId;
            data.PropertyTypeName = propertyTypeName;
            data.Ids = ids;
            if (ChildrenDataList.All(x => !(x.MetadataId == metadataId && x.ParentId == parentId)))
            {
                ChildrenDataList.Add(data);
                foreach (var id in ids)
                    AllEntitiesCodesById.TryAdd(id, AllEntitiesCounter++);
            }
        }
        /// <summary>
        /// Single-id form of the overload above, with the same duplicate rule and code assignment.
        /// </summary>
        public void AddChildrenEntityProperty(string parentType, Guid parentId, int metadataId, string propertyTypeName, Guid id)
        {
            ChildrenData data;
            data.ParentType = parentType;
            data.ParentId = parentId;
            data.MetadataId = metadataId;
            data.PropertyTypeName = propertyTypeName;
            data.Ids = new List<Guid> { id };
            if (ChildrenDataList.All(x => !(x.MetadataId == metadataId && x.ParentId == parentId)))
            {
                ChildrenDataList.Add(data);
                AllEntitiesCodesById.TryAdd(id, AllEntitiesCounter++);
            }
        }

        public void AddEntityChanges(EntityChanges entityChanges, Guid mainEntityId)
        {

        }

        /// <summary>
        /// Builds one field, such as key "5" with value 2.5 giving "5¬2.5".
        /// </summary>
        public static string GetPairValue(string getterKey, object value)
        {
            string textValue = AdaptValue(value);
            return getterKey + ValueSeparator + textValue;
        }

        /// <summary>
        /// Converts a value to its text form: null becomes empty, an enum its number, a double
        /// always uses "." as decimal mark, a DateTime its tick count, a ReferencedImage its Id,
        /// Guid and int lists joined with ",", and bytes as Base64. Only strings are escaped with
        /// wildcards. Any other type throws.
        /// </summary>
        public static string AdaptValue(object value)
        {
            if (value == null)
                return Empty;
            else if (value is Enum)
                return ((int)value).ToString();
            else if (value is double)
            {
                return IsComaUsedInDoubles ? value.ToString().Replace(",", ".") : value.ToString();
            }
            else if (value is string)
                return AddWildcards(value.ToString());
            else if (value is int || value is bool || value is double || value is Guid)
                return value.ToString();
            else if (value is DateTime)
                return ((DateTime)value).Ticks.ToString();
            else if (value is ReferencedImage)
                return (value as ReferencedImage).Id;
            else if (value is List<Guid>)
                return Join(IdArraySeparator, value as List<Guid>);
            else if (value is List<int>)
                return Join(IdArraySeparator, value as List<int>);
            else if (value is byte[] byteArr)
                return EncodeTo64(byteArr);
            else
                throw new Exception("value is not in any valid format type:" + value.GetType().FullName + " value:" + value.ToString());
        }

        /// <summary>
        /// Replaces every separator character in the text with its plain placeholder token, so the
        /// text can sit inside a field.
        /// </summary>
        public static string AddWildcards(string value)
        {
            foreach (string key in Wildcards.Keys)
            {
                value = value.Replace(key, Wildcards[key]);
            }

            return value;
        }

        /// <summary>
        /// Reverses AddWildcards for either token form. JS tokens are removed first in the check
        /// because each one contains the plain token as a substring. The value counts as JS-style
        /// only when no plain token is left afterwards, and in that case only JS tokens are
        /// replaced.
        /// </summary>
        public static string ReplaceWildcards(string value)
        {
            bool isJs = Wildcards.Keys.All(key => !value.Replace(WildcardsJs[key], Empty).Contains(Wildcards[key]));
            foreach (string key in Wildcards.Keys)
            {
                if (!isJs && value.Contains(Wildcards[key]))
                    value = value.Replace(Wildcards[key], key);
                else if (value.Contains(WildcardsJs[key]))
                    value = value.Replace(WildcardsJs[key], key);
            }

            return value;
        }

        public static string EncodeTo64(byte[] toEncode)
        {
            return Convert.ToBase64String(toEncode);
        }

        public static string EncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = Encoder.GetBytes(toEncode);
            return Convert.ToBase64String(toEncodeAsBytes);
        }

        /// <summary>
        /// Text that starts with "{", or whose second character is "¬" as in the "I¬" header
        /// ToString writes, is returned as it is. Only other input is treated as Base64 of UTF-8
        /// text. The input needs at least two characters for this check.
        /// </summary>
        public static string DecodeFrom64(string encodedData)
        {
            if (encodedData[0] == '{' || encodedData[1] == ValueSeparator[0])
                return encodedData;
            byte[] encodedDataAsBytes = Convert.FromBase64String(encodedData);

            return Encoder.GetString(encodedDataAsBytes, 0, encodedDataAsBytes.Length);
        }

        public static byte[] DecodeFrom64ToByteArray(string encodedData)
        {
            return Convert.FromBase64String(encodedData);
        }

        /// <summary>
        /// Writes the format "I¬ok|M¬msg|P¬pages[|T¬trace]{" + secondary rows + "·" + type blocks +
        /// "·" + images + "}". For example, one entity of type A with code 0 and field 5="x" gives
        /// "I¬True|M¬|P¬0{·A~0¬0|5¬x·}". With nothing added the body is "{··}", which both
        /// deserializers check for.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            if (QueryResult != null)
            {
                // The trace field is added only when a trace exists. This makes the header four
                // fields long, which the deserializers use to decide whether to read it.
                string traceString = QueryResult.Trace == null ? String.Empty : "|T¬" + AdaptValue(QueryResult.Trace?.ToString());
                builder.Append("I¬" + QueryResult.IsSuccess.ToString() + "|M¬" + AdaptValue(QueryResult.Message) + "|P¬" + QueryResult.AvailablePages.ToString() +
                    traceString + QueryResultSeparator);
            }

            // Filled from the end backwards, so rows appear in reverse order of dictionary
            // enumeration.
            string[] subNodesRows = new string[SecondaryNodes.Count];
            int subNodesIndex = SecondaryNodes.Count;
            foreach (var subnode in SecondaryNodes)
            {
                subNodesIndex--;
                subNodesRows[subNodesIndex] = subnode.Key.ToString() + NodeCodeSeparator + Join(FieldSeparator, subnode.Value);
            }

            builder.Append(Join(NodeSeparator, subNodesRows));
            builder.Append(MainAndSecondaryNodesSeparator);
            string[] finalArray = new string[MainNodes.Count];
            int finalCounter = 0;

            foreach (var item in MainNodes)
            {
                string[] rows = new string[item.Value.Count];
                int index = 0;
                foreach (var entity in item.Value)
                {
                    int code = AllEntitiesCodesById[entity.Key];
                    // Every main row starts with the pseudo-field "0¬code". GetData takes key 0 as
                    // the entity code, not as a property.
                    rows[index] = "0¬" + code.ToString() + FieldSeparator + Join(FieldSeparator, entity.Value);
                    index++;
                }

                // A type block is "TypeName~row}row", and blocks are joined with "]".
                finalArray[finalCounter] = item.Key + EntityTypesSeparator + Join(NodeSeparator, rows);
                finalCounter++;
            }

            builder.Append(Join(NodeTypeSeparator, finalArray));
            builder.Append(MainAndSecondaryNodesSeparator);
            if (ReferencedImagesData.Count > 0)
            {
                builder.Append(string.Join(FieldSeparator, ReferencedImagesData.Values.Select(x => x.ToString())));
            }

            // Closes the image section. Readers of images strip this "}" from the last row.
            builder.Append("}");
            return builder.ToString();
        }

        /// <summary>
        /// Returns the same plain text as ToString, which DecodeFrom64 passes through without
        /// Base64 decoding.
        /// </summary>
        public string ToStringEncoded()
        {
            return ToString();
        }

        /// <summary>
        /// Clears the node tables, so adding entities or calling ToString afterwards fails with a
        /// null reference.
        /// </summary>
        public void Dispose()
        {
            MainNodes = null;
            SecondaryNodes = null;
        }

        /// <summary>
        /// Call once per instance. The closing loop appends child fields to parent rows, so a
        /// second call would append them again. A single entity, a single image, or the entities in
        /// a list are added, where the child flag comes from the list's first element. Multi-result
        /// entities are added per type.
        /// </summary>
        public void AddQueryResult(QueryResult queryResult)
        {
            QueryResult = queryResult;
            if (queryResult.ObjectValue != null)
            {
                if (queryResult.ObjectValue is Entity)
                {
                    Entity entity = queryResult.ObjectValue as Entity;
                    AddEntity(entity, queryResult.TypeIncludeChildren(entity.TypeName));
                }
                else if (queryResult.ObjectValue is ReferencedImageData)
                {
                    AddReferencedImageData(queryResult.ObjectValue as ReferencedImageData);
                }
                else if (queryResult.ObjectValue is IList)
                {
                    IList allEntities = (IList)queryResult.ObjectValue;
                    if (allEntities.Count > 0)
                    {
                        bool includeChildren = false;

                        Entity entity = allEntities[0] as Entity;
                        if (entity != null)
                            includeChildren = queryResult.TypeIncludeChildren(entity.TypeName);
                        foreach (var item in allEntities)
                        {
                            if (item is Entity)
                            {
                                AddEntity(item as Entity, includeChildren);
                            }
                        }
                    }
                }
            }

            // Uses QueryResult, the same object just stored from queryResult.
            if (QueryResult.MultiResultEntities != null && QueryResult.MultiResultEntities.Count > 0)
            {
                foreach (var entityList in QueryResult.MultiResultEntities)
                {
                    bool includeChildren = queryResult.TypeIncludeChildren(entityList.Key);
                    foreach (Entity item in entityList.Value)
                    {
                        AddEntity(item, includeChildren);
                    }
                }
            }

            // Runs after every entity is added, so every child id already has a code. Each link
            // becomes a field like "7¬3,4" on its parent's row. A child id never given a code
            // throws here.
            foreach (var data in ChildrenDataList)
            {
                List<int> values = new List<int>();
                foreach (var id in data.Ids)
                {
                    values.Add(AllEntitiesCodesById[id]);
                }

                string value = GetPairValue(data.MetadataId.ToString(), values);
                MainNodes[data.ParentType][data.ParentId].Add(value);
            }
        }

        #endregion Serializing

        #region Deserializing

        /// <summary>
        /// Rebuilds a typed result. Entities whose type matches T fill Value, and other types go
        /// into MultiResultEntities. Child links are resolved only after all blocks are read.
        /// </summary>
        public QueryResult<T> DeserializeQueryResult<T>(string input, List<EntityTranslation> translations, OperationInfo trace = null) where T : class, new()
        {
            try
            {
                // A fixed literal input that short-circuits parsing. It returns a new empty list
                // when T is a registered list type, and otherwise default.
                if (input == "ScKsVHJ1ZXxNwqx7wrfCt30=")
                {
                    var type = typeof(T);
                    return new QueryResult<T>() { IsSuccess = true, Message = Empty, Value = !MetadataHandler.ModelsByListType.ContainsKey(type) ? default : (T)MetadataHandler.ModelsByListType[type].ListConstructor() };
                }

                QueryResult<T> result = new QueryResult<T>();
                Type referenceType = typeof(T);

                var decoded = DecodeFrom64(input);
                // Index 0 is the header and index 1 is the body. Because strings are escaped, only
                // the header-ending "{" splits here.
                string[] primaryMainArray = decoded.Split(QueryResultSeparator[0]);
                int entityCounter = 0;
                string[] headRows = primaryMainArray[0].Split(FieldSeparator[0]);
                result.IsSuccess = headRows[0] == "I¬True";
                // Header field 1 is "M¬msg", so index 1 of its split is the message. Page count in
                // field 2 is not read.
                result.Message = ReplaceWildcards(headRows[1].Split('¬')[1]);
                if (headRows.Length == 4)
                {
                    string[] tValue = headRows[3].Split('¬');
                    result.Trace = OperationInfo.FromString(ReplaceWildcards(tValue[1]));
                }

                string[] secondaryMainArray = primaryMainArray[1].Split(MainAndSecondaryNodesSeparator[0]);

                // Image results are read from the third body section. Only the first image row is
                // used, after the trailing "}" is removed.
                if (typeof(T) == typeof(ReferencedImageData))
                {
                    if (secondaryMainArray.Length > 0)
                    {
                        string[] imageRow = secondaryMainArray[2].Split(FieldSeparator[0]);
                        result.Value = ReferencedImageData.FromString(imageRow[0].Replace("}", Empty)) as T;
                    }
                    else
                        result.Value = default;
                    return result;
                }

                if (typeof(T) == typeof(List<ReferencedImageData>))
                {
                    if (secondaryMainArray.Length > 0)
                    {
                        string[] imageRows = secondaryMainArray[2].Split(FieldSeparator[0]);
                        List<ReferencedImageData> list = new List<ReferencedImageData>();
                        foreach (var x in imageRows)
                        {
                            list.Add(ReferencedImageData.FromString(x.Replace("}", Empty)));
                        }

                        result.Value = list as T;
                    }
                    else
                        result.Value = default;
                    return result;
                }
                // Secondary rows are "code]row". Reading stops at the first empty row, which is
                // what splitting an empty section gives.
                string[] subNodesRows = secondaryMainArray[0].Split(NodeSeparator[0]);
                SecondaryNodesStrings = new Dictionary<string, string>();
                for (int i = 0; i < subNodesRows.Length; i++)
                {
                    if (IsNullOrEmpty(subNodesRows[i]))
                    {
                        break;
                    }

                    string[] subnode = subNodesRows[i].Split(NodeCodeSeparator[0]);
                    SecondaryNodesStrings.Add(subnode[0], subnode[1]);
                }

                // Empty body. T gets a new empty instance when it is enumerable, and otherwise
                // default.
                if (decoded.EndsWith("{··}"))
                {
                    IEnumerable enumerable = new T() as IEnumerable;
                    result.Value = enumerable != null ? enumerable as T : default;
                    return result;
                }

                string[] mainNodes = secondaryMainArray[1].Split(NodeTypeSeparator[0]);

                Dictionary<string, IList> allEntitiesByType = new Dictionary<string, IList>();
                for (int i = 0; i < mainNodes.Length; i++)//recorre cada entityType
                {
                    string[] entityType = mainNodes[i].Split(EntityTypesSeparator[0]);

                    string type = entityType[0];
                    string[] entities = entityType[1].Split(NodeSeparator[0]);
                    // Both the list and the entity constructor come from MetadataHandler by type
                    // name, so an unknown type name throws KeyNotFoundException.
                    IList entityList = MetadataHandler.ModelsByTypeName[type].ListConstructor();
                    Func<Entity> entityConstructor = MetadataHandler.ModelsByTypeName[type].Constructor;
                    allEntitiesByType.Add(type, entityList);
                    if (trace != null)
                        trace.AddStep("deserialize entities of type " + type);
                    DateTime initialTime = DateTime.Now;

                    for (int j = 0; j < entities.Length; j++) // recorre cada entdad del tipo 
                    {
                        if (!IsNullOrEmpty(entities[j]))
                        {
                            int code = 0;
                            // code receives the row's "0¬" value, and rowData holds property key
                            // to unescaped text.
                            Dictionary<int, string> rowData = GetData(entities[j], ref code);
                            Entity newEntity = entityConstructor();
                            // Deserialize may queue Register callbacks, which run after all blocks
                            // are parsed.
                            newEntity.Deserialize(this, rowData);
                            if (translations != null)
                                newEntity.AssignTranslations(translations.Where(x => x.EntityId == newEntity.Id));
                            // Both maps are filled here so deferred callbacks can find this entity
                            // by code or by Guid. A repeated code or id throws on Add.
                            AllEntitiesByCode.Add(code, newEntity);
                            AllEntitiesCodesById.Add(newEntity.Id, code);
                            entityList.Add(newEntity);
                            entityCounter++;
                        }
                    }

                    // When the whole list type is T, the first matching block becomes Value. Later
                    // matching blocks are added to it as one element each.
                    if (entityList is T)
                    {
                        if (result.Value == null)
                            result.Value = entityList as T;
                        else
                            ((IList)result.Value).Add(entityList as T);

                        if (result.MultiResultEntities != null)
                            result.MultiResultEntities.Add(type, entityList);
                    }
                    else if (referenceType.FullName == type || MetadataHandler.ModelsByTypeName[type].IsChildOf(referenceType))
                    {
                        if (entityList.Count == 0)
                            result.Value = default(T);
                        else if (entityList.Count == 1)
                            result.Value = entityList[0] as T;
                        else
                        {
                            var first = entityList[0];
                            result.Value = first as T;
                            entityList.Remove(first);
                        }
                    }
                    else if (
                        MetadataHandler.ModelsByTypeName[type].IsCollectionTypeOf(referenceType)
                    )
                    {
                        if (result.Value == null)
                            result.Value = new T();
                        IList resultList = (IList)result.Value;
                        foreach (var item in entityList)
                        {
                            resultList.Add(item);
                        }

                        if (result.MultiResultEntities != null)
                            result.MultiResultEntities.Add(type, entityList);
                    }
                    else
                    {
                        // Blocks that match none of the cases above are kept by type name in
                        // MultiResultEntities.
                        if (result.MultiResultEntities == null)
                            result.MultiResultEntities = new Dictionary<string, IList>();
                        result.MultiResultEntities.Add(type, entityList);
                    }
                    if (trace != null)
                    {
                        double ms = (DateTime.Now - initialTime).TotalMilliseconds;
                        // entityCounter is cumulative over all blocks so far, while ms covers only
                        // this block. For example, 100 earlier plus 50 entities now in 10 ms
                        // reports 15 e/ms.
                        double avg = Math.Round(entityCounter / ms, 3);
                        trace.AddStep(String.Format("deserialized {0} total time:{1}ms results: {2} avg: {3}e/ms", type, ms, entityCounter, avg));
                    }
                } //FIN:for:Types

                // Each callback resolves codes or ids through the maps filled above, so a child
                // code no block defined throws here.
                foreach (Action action in ChildrenAssignActions)
                    action();

                result.Trace = trace;
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Untyped reading: every type block goes into MultiResultEntities. No codes are registered
        /// and queued child callbacks are not run, so child links are not assigned.
        /// </summary>
        public QueryResult DeserializeQueryResult(string input)
        {
            // The plain success string matching DefaultQueryResultSuccess yields a success result
            // without any splitting.
            if (input == DefaultQueryResultSuccess)
                return new QueryResult() { IsSuccess = true, Message = Empty, ResultNum = 1 };
            QueryResult result = new QueryResult();

            var decoded = DecodeFrom64(input);
            string[] primaryMainArray = decoded.Split(QueryResultSeparator[0]);

            string[] headRows = primaryMainArray[0].Split(FieldSeparator[0]);
            string[] mValue = headRows[1].Split('¬');
            result.IsSuccess = headRows[0] == "I¬True";
            result.Message = ReplaceWildcards(mValue[1]);
            result.AvailablePages = 0;
            if (headRows.Length == 4)
            {
                string[] tValue = headRows[3].Split('¬');
                result.Trace = OperationInfo.FromString(ReplaceWildcards(tValue[1]));
            }

            // Here the empty check comes before the body split, so an empty result returns only
            // its header values.
            if (decoded.EndsWith("{··}"))
            {
                return result;
            }

            string[] secondaryMainArray = primaryMainArray[1].Split(MainAndSecondaryNodesSeparator[0]);

            string[] subNodesRows = secondaryMainArray[0].Split(NodeSeparator[0]);
            SecondaryNodesStrings = new Dictionary<string, string>();
            for (int i = 0; i < subNodesRows.Length; i++)
            {
                if (IsNullOrEmpty(subNodesRows[i]))
                {
                    break;
                }

                string[] subnode = subNodesRows[i].Split(NodeCodeSeparator[0]);
                SecondaryNodesStrings.Add(subnode[0], subnode[1]);
            }

            string[] mainNodes = secondaryMainArray[1].Split(NodeTypeSeparator[0]);

            Dictionary<string, IList> allEntitiesByType = new Dictionary<string, IList>();
            for (int i = 0; i < mainNodes.Length; i++)//recorre cada entityType
            {
                string[] entityType = mainNodes[i].Split(EntityTypesSeparator[0]);

                string type = entityType[0];

                string[] entities = entityType[1].Split(NodeSeparator[0]);
                IList entityList = MetadataHandler.ModelsByTypeName[type].ListConstructor();
                Func<Entity> entityConstructor = MetadataHandler.ModelsByTypeName[type].Constructor;
                allEntitiesByType.Add(type, entityList);

                for (int j = 0; j < entities.Length; j++) // recorre cada entdad del tipo 
                {
                    if (!IsNullOrEmpty(entities[j]))
                    {
                        int code = 0;
                        Dictionary<int, string> rowData = GetData(entities[j], ref code);

                        Entity newEntity = entityConstructor();
                        newEntity.Deserialize(this, rowData);
                        entityList.Add(newEntity);
                    }
                }

                // MultiResultEntities has to exist on the new QueryResult for this Add to succeed.
                result.MultiResultEntities.Add(type, entityList);
            } //FIN:for:Types

            return result;
        }
        #endregion Deserializing

        /// <summary>
        /// Splits a row on "|" and each field on "¬". For example, "0¬12|5¬a|5¬b" sets entityCode
        /// to 12 and returns {5:"a"}, because a repeated key keeps its first value. Non-numeric
        /// keys throw FormatException.
        /// </summary>
        public Dictionary<int, string> GetData(string entityString, ref int entityCode)
        {
            Dictionary<int, string> returnValue = new Dictionary<int, string>();
            string[] entityCells = entityString.Split(FieldSeparator[0]);

            for (int i = 0; i < entityCells.Length; i++)
            {
                string[] cellSplit = entityCells[i].Split(ValueSeparator[0]);
                if (cellSplit[0] == "0")
                    entityCode = int.Parse(cellSplit[1]);
                else
                {
                    if (!returnValue.ContainsKey(int.Parse(cellSplit[0])))
                    {
                        returnValue.Add(int.Parse(cellSplit[0]), ReplaceWildcards(cellSplit[1]));
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Parses a ","-separated Guid list and skips empty items, so an empty string gives an
        /// empty list.
        /// </summary>
        public List<Guid> GetIds(string value)
        {
            string[] numbers = value.Split(IdArraySeparator[0]);
            List<Guid> returnValue = new List<Guid>();
            foreach (var number in numbers)
            {
                if (!IsNullOrEmpty(number))
                    returnValue.Add(new Guid(number));
            }

            return returnValue;
        }

        /// <summary>
        /// Each "," separated code is looked up in SecondaryNodesStrings. Results keep their input
        /// positions even though the loop runs backwards, and an unknown code throws.
        /// </summary>
        public string[] GetRows(string subnodes)
        {
            string[] ids = subnodes.Split(IdArraySeparator[0]);
            string[] returnValue = new string[ids.Length];

            for (int x = ids.Length - 1; x > -1; x--)
            {
                returnValue[x] = SecondaryNodesStrings[ids[x]];
            }

            return returnValue;
        }

        /// <summary>
        /// The "0¬" pseudo-field of a secondary row is read into a discarded local.
        /// </summary>
        public Dictionary<int, string> GetRowData(string rowId)
        {
            int code = 0;
            return GetData(GetRow(rowId), ref code);
        }

        public string GetRow(string subnode)
        {
            return SecondaryNodesStrings[subnode];
        }

        /// <summary>
        /// Accepts either "." or "," and switches it to the current culture's decimal mark before
        /// parsing. For example, "3.5" becomes "3,5" under a comma culture.
        /// </summary>
        public double ParseDouble(string value)
        {
            if (IsComaUsedInDoubles && value.Contains("."))
            {
                value = value.Replace('.', ',');
            }
            else if (!IsComaUsedInDoubles && value.Contains(","))
            {
                value = value.Replace(',', '.');
            }

            return Double.Parse(value);
        }

        /// <summary>
        /// data is a ","-separated code list such as "3,7". It is resolved only when the callback
        /// runs, after all entities exist, and each code becomes the entity registered under it,
        /// cast to T.
        /// </summary>
        public void RegisterAddChildren<T>(string data, Action<List<T>> action) where T : Entity
        {
            Action callback = () =>
            {
                List<int> codes = GetCodes(data);
                List<T> list = new List<T>();
                foreach (int i in codes)
                    list.Add(AllEntitiesByCode[i] as T);

                action(list);
            };

            ChildrenAssignActions.Add(callback);
        }

        /// <summary>
        /// The code is looked up when the callback runs, and a code no entity was given throws.
        /// </summary>
        public void RegisterAddOneChildren<T>(int code, Action<T> action) where T : Entity
        {
            Action callback = () => action(AllEntitiesByCode[code] as T);

            ChildrenAssignActions.Add(callback);
        }

        /// <summary>
        /// Looks up by Guid when the callback runs and skips silently when no parsed entity has
        /// that id.
        /// </summary>
        public void RegisterTryAddOneChildren<T>(Guid id, Action<T> action) where T : Entity
        {
            Action callback = () =>
            {
                if (AllEntitiesCodesById.ContainsKey(id))
                {
                    int code = AllEntitiesCodesById[id];
                    action(AllEntitiesByCode[code] as T);
                }
            };

            ChildrenAssignActions.Add(callback);
        }

        /// <summary>
        /// An empty string gives an empty list. Otherwise every ","-separated part must be an
        /// integer, or int.Parse throws.
        /// </summary>
        public List<int> GetCodes(string data)
        {
            List<int> codes = new List<int>();
            if (data.Length > 0)
            {
                string[] parts = data.Split(',');
                foreach (var part in parts)
                    codes.Add(int.Parse(part));
            }

            return codes;
        }
    }
}
