/*
 * Two example models that write themselves field by field into a QueryResultSerializer and read
 * back from a dictionary keyed by the same small integers. Person always writes keys 1 to 4. Only
 * when children are requested does it first add each pet as an entity of its own and then write
 * key 5 to link those pets. On reading, key 5 is optional and is handed to the serializer, which
 * sets Pets through the given setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Lib.Core;
using Common.Lib.Serialization;

namespace Common.Lib.Example
{
    public class Person : Entity
    {
        public string Name { get; set; }

        public double Height { get; set; }

        public DateTime BirthDate { get; set; }

        public List<Pet> Pets { get; set; } = new List<Pet>();

        public override void Serialize(QueryResultSerializer serializer, bool includeChildren)
        {
            // Keys 1 to 4 must match data[1] to data[4] in Deserialize. Id is written as property
            // 1 as well as being passed as the row's id.
            serializer.AddEntityProperty(TypeName, Id, 1, Id);
            serializer.AddEntityProperty(TypeName, Id, 2, Name);
            serializer.AddEntityProperty(TypeName, Id, 3, Height);
            serializer.AddEntityProperty(TypeName, Id, 4, BirthDate);
            if (includeChildren)
            {
                foreach (Pet pet in Pets)
                    serializer.AddEntity(pet, includeChildren);
                serializer.AddChildrenEntityProperty(TypeName, Id, 5, typeof(Pet).FullName, Pets.Select(x => x.Id).ToList());
            }
        }

        public override void Deserialize(QueryResultSerializer serializer, Dictionary<int, string> data)
        {
            Id = new Guid(data[1]);
            Name = data[2];
            Height = serializer.ParseDouble(data[3]);
            // BirthDate travels as its Ticks count, so it is rebuilt with long.Parse.
            BirthDate = new DateTime(long.Parse(data[4]));
            if (data.ContainsKey(5))
                serializer.RegisterAddChildren<Pet>(data[5], x => Pets = x);
        }
    }

    public class Pet : Entity
    {
        public string Name { get; set; }

        public override void Serialize(QueryResultSerializer serializer, bool includeChildren)
        {
            serializer.AddEntityProperty(TypeName, Id, 1, Id);
            serializer.AddEntityProperty(TypeName, Id, 2, Name);
        }

        public override void Deserialize(QueryResultSerializer serializer, Dictionary<int, string> data)
        {
            Id = new Guid(data[1]);
            Name = data[2];
        }
    }
}
