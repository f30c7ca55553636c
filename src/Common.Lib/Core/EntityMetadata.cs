/*
 * Holds, per registered model type, factories for a new instance and a new typed list, plus two
 * checks of another type against the model type.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Common.Lib.Core
{
    public class EntityMetadata
    {
        private readonly Type _modelType;

        public EntityMetadata(Type modelType, Func<Entity> constructor, Func<IList> listConstructor)
        {
            _modelType = modelType;
            Constructor = constructor;
            ListConstructor = listConstructor;
        }

        public Func<Entity> Constructor { get; }

        public Func<IList> ListConstructor { get; }

        public bool IsChildOf(Type type)
        {
            return _modelType.IsSubclassOf(type);
        }

        public bool IsCollectionTypeOf(Type type)
        {
            // Example: for Dog metadata, typeof(List<Pet>) gives true, because List<> matches and
            // Pet is assignable from Dog; a non-generic type gives false.
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)
                && type.GetGenericArguments()[0].IsAssignableFrom(_modelType);
        }
    }
}
