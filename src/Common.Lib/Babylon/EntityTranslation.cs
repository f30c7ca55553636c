/*
 * Links a translation to the entity whose Id equals EntityId.
 */
using System;

namespace Common.Lib.Babylon
{
    public class EntityTranslation
    {
        public Guid EntityId { get; set; }
    }
}
