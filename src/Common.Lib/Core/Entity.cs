/*
 * Base for every serialized model. Each subclass writes and reads its own numbered fields, while
 * Id identifies its row. TypeName comes from the runtime type, so a Dog held as a Pet still
 * reports Dog's full name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Lib.Babylon;
using Common.Lib.Serialization;

namespace Common.Lib.Core
{
    public abstract class Entity
    {
        public Guid Id { get; set; }

        public string TypeName => GetType().FullName;

        public List<EntityTranslation> Translations { get; set; } = new List<EntityTranslation>();

        public abstract void Serialize(QueryResultSerializer serializer, bool includeChildren);

        public abstract void Deserialize(QueryResultSerializer serializer, Dictionary<int, string> data);

        public void AssignTranslations(IEnumerable<EntityTranslation> translations)
        {
            Translations = translations.ToList();
        }
    }
}
