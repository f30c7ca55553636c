/*
 * Runs one round trip. It registers both model types, builds a successful result holding two
 * persons who share one pet, and marks Person as a type whose children are written. It serializes
 * that result to text and prints it, then reads the text back twice: once typed as a list of
 * persons, and once untyped, where entities come grouped by full type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Lib.Core;
using Common.Lib.Infrastructure.ActionsResults;
using Common.Lib.Serialization;

namespace Common.Lib.Example
{
    public static class Program
    {
        public static void Main()
        {
            MetadataHandler.Register<Person>();
            MetadataHandler.Register<Pet>();

            Pet luna = new Pet() { Id = Guid.NewGuid(), Name = "Luna" };
            Pet rex = new Pet() { Id = Guid.NewGuid(), Name = "Rex" };
            // The first name holds a '|', which AdaptValue swaps for a wildcard token so that it
            // cannot split fields.
            QueryResult queryResult = new QueryResult()
            {
                IsSuccess = true,
                ObjectValue = new List<Person>
                {
                    new Person() { Id = Guid.NewGuid(), Name = "Ann | Smith", Height = 1.68, BirthDate = new DateTime(1990, 5, 1), Pets = new List<Pet> { luna, rex } },
                    new Person() { Id = Guid.NewGuid(), Name = "Bob", Height = 1.82, BirthDate = new DateTime(1985, 1, 2), Pets = new List<Pet> { luna } },
                }
            };
            // With this entry, TypeIncludeChildren answers true for Person's full name.
            queryResult.IncludeChildrenTypes.Add(typeof(Person).FullName);

            string text = CommonSerializer.SerializeAction(queryResult);
            Console.WriteLine(text);

            // Passes null for the translations, as the tests also do when they assign none.
            QueryResult<List<Person>> typed = new QueryResultSerializer().DeserializeQueryResult<List<Person>>(text, null);
            foreach (Person person in typed.Value)
                Console.WriteLine(person.Name + ", " + person.Height + ", " + person.BirthDate.ToString("yyyy-MM-dd") + ", pets: " + string.Join(", ", person.Pets.Select(x => x.Name)));

            QueryResult untyped = new QueryResultSerializer().DeserializeQueryResult(text);
            Console.WriteLine("MultiResultEntities: " + string.Join(", ", untyped.MultiResultEntities.Select(x => x.Key + " (" + x.Value.Count + ")")));
        }
    }
}
