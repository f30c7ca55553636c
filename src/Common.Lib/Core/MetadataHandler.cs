/*
 * Static registry of model metadata, looked up either by the model's full type name or by its
 * List<T> type. Register<T> puts one shared metadata object into both maps.
 */
using System;
using System.Collections.Generic;

namespace Common.Lib.Core
{
    public static class MetadataHandler
    {
        /// <summary>
        /// Model type FullName->metadata
        /// </summary>
        public static Dictionary<string, EntityMetadata> ModelsByTypeName { get; } = new Dictionary<string, EntityMetadata>();

        /// <summary>
        /// typeof(List<Model>)->metadata
        /// </summary>
        public static Dictionary<Type, EntityMetadata> ModelsByListType { get; } = new Dictionary<Type, EntityMetadata>();

        public static void Register<T>() where T : Entity, new()
        {
            EntityMetadata metadata = new EntityMetadata(typeof(T), () => new T(), () => new List<T>());
            // Indexer assignment, so registering a type twice replaces its entries instead of
            // throwing.
            ModelsByTypeName[typeof(T).FullName] = metadata;
            ModelsByListType[typeof(List<T>)] = metadata;
        }
    }
}
