/*
 * Test models and data. Person, Pet and Dog are registered once when the test assembly loads,
 * Id(n) makes readable fixed Guids, and Persons() builds a small graph in which two persons share
 * a pet and one pet is also a favorite. Person writes children and links only when asked, while
 * Pet always writes its owner's id and resolves Owner on read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Common.Lib.Core;
using Common.Lib.Serialization;

namespace Common.Lib.Tests
{
    public class Person : Entity
    {
        public string Name { get; set; }

        public double Height { get; set; }

        public DateTime BirthDate { get; set; }

        public List<Pet> Pets { get; set; } = new List<Pet>();

        public Pet Favorite { get; set; }

        public override void Serialize(QueryResultSerializer serializer, bool includeChildren)
        {
            serializer.AddEntityProperty(TypeName, Id, 1, Id);
            serializer.AddEntityProperty(TypeName, Id, 2, Name);
            serializer.AddEntityProperty(TypeName, Id, 3, Height);
            serializer.AddEntityProperty(TypeName, Id, 4, BirthDate);
            // Without children, keys 5 and 6 are never written, which is why Deserialize checks
            // ContainsKey for both.
            if (!includeChildren)
                return;
            // Each pet is added as its own entity before key 5 refers to it, so a pet shared
            // between persons is added once per person.
            foreach (Pet pet in Pets)
                serializer.AddEntity(pet, includeChildren);
            serializer.AddChildrenEntityProperty(TypeName, Id, 5, typeof(Pet).FullName, Pets.Select(x => x.Id).ToList());
            if (Favorite != null)
            {
                // The favorite is added even when it is already in Pets. Key 6 holds a single
                // code, which Deserialize reads with int.Parse.
                serializer.AddEntity(Favorite, includeChildren);
                serializer.AddChildrenEntityProperty(TypeName, Id, 6, Favorite.TypeName, Favorite.Id);
            }
        }

        public override void Deserialize(QueryResultSerializer serializer, Dictionary<int, string> data)
        {
            Id = new Guid(data[1]);
            Name = data[2];
            Height = serializer.ParseDouble(data[3]);
            BirthDate = new DateTime(long.Parse(data[4]));
            if (data.ContainsKey(5))
                serializer.RegisterAddChildren<Pet>(data[5], x => Pets = x);
            if (data.ContainsKey(6))
                serializer.RegisterAddOneChildren<Pet>(int.Parse(data[6]), x => Favorite = x);
        }
    }

    public class Pet : Entity
    {
        public string Name { get; set; }

        public Guid OwnerId { get; set; }

        public Person Owner { get; set; }

        /// <summary>
        /// Read from a secondary-node row
        /// </summary>
        public Dictionary<int, string> Tags { get; set; }

        public override void Serialize(QueryResultSerializer serializer, bool includeChildren)
        {
            serializer.AddEntityProperty(TypeName, Id, 1, Id);
            serializer.AddEntityProperty(TypeName, Id, 2, Name);
            serializer.AddEntityProperty(TypeName, Id, 3, OwnerId);
        }

        public override void Deserialize(QueryResultSerializer serializer, Dictionary<int, string> data)
        {
            Id = new Guid(data[1]);
            Name = data[2];
            OwnerId = new Guid(data[3]);
            // Runs on every read. When no Person with OwnerId is in the result, Owner stays null,
            // as the base-type test shows.
            serializer.RegisterTryAddOneChildren<Person>(OwnerId, x => Owner = x);
            if (data.ContainsKey(4))
                Tags = serializer.GetRowData(data[4]);
        }
    }

    public class Dog : Pet
    {
    }

    public static class TestModels
    {
        /// <summary>
        /// ModuleInitializer runs Register when the assembly loads, before any test touches the
        /// registry.
        /// </summary>
        [ModuleInitializer]
        internal static void Register()
        {
            MetadataHandler.Register<Person>();
            MetadataHandler.Register<Pet>();
            MetadataHandler.Register<Dog>();
        }

        /// <summary>
        /// Puts n in the first group, so Id(1) is 00000001-0000-0000-0000-000000000000.
        /// </summary>
        public static Guid Id(int n) => new Guid(n, 0, 0, new byte[8]);

        /// <summary>
        /// Two persons sharing Tom; Rex is Ann's favorite.
        /// </summary>
        public static List<Person> Persons()
        {
            // The first name holds every reserved character of the format, to exercise the
            // escaping.
            Person ann = new Person() { Id = Id(1), Name = "Ann |¬{}·~,[]", Height = 1.75, BirthDate = new DateTime(1990, 5, 1) };
            Person bob = new Person() { Id = Id(2), Name = "Bob", Height = 1.8, BirthDate = new DateTime(1985, 1, 2) };
            Pet rex = new Pet() { Id = Id(3), Name = "Rex", OwnerId = ann.Id };
            Pet tom = new Pet() { Id = Id(4), Name = "Tom", OwnerId = bob.Id };
            ann.Pets = new List<Pet> { rex, tom };
            ann.Favorite = rex;
            bob.Pets = new List<Pet> { tom };
            return new List<Person> { ann, bob };
        }
    }
}
