/*
 * Checks that text from SerializeAction, or hand-written in the same format, reads back into typed
 * or untyped QueryResults. The tests cover shared children coming back as one instance, links
 * rebuilt from ids and codes, and reserved characters surviving the trip. They also cover attached
 * translations and traces, base types and subclasses, images, and empty results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Lib.Babylon;
using Common.Lib.Core;
using Common.Lib.Infrastructure.ActionsResults;
using Common.Lib.Infrastructure.Log;
using Common.Lib.Serialization;
using Xunit;

namespace Common.Lib.Tests
{
    public class DeserializeTests
    {
        /// <summary>
        /// Serializes objectValue as a successful result with no children types listed, then reads
        /// it back typed as T.
        /// </summary>
        private static QueryResult<T> RoundTrip<T>(object objectValue) where T : class, new()
        {
            string text = CommonSerializer.SerializeAction(new QueryResult() { IsSuccess = true, ObjectValue = objectValue });
            return new QueryResultSerializer().DeserializeQueryResult<T>(text, null);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DeserializeQueryResult_ListOfModel_GivesValuesLinkedChildrenTranslationsAndTrace(bool base64)
        {
            QueryResult queryResult = new QueryResult() { IsSuccess = true, Message = "a|b¬c{d", ObjectValue = TestModels.Persons() };
            queryResult.IncludeChildrenTypes.Add(typeof(Person).FullName);
            string text = CommonSerializer.SerializeAction(queryResult);
            // The same text wrapped in base64 must read back the same way, so the theory runs both
            // forms.
            if (base64)
                text = QueryResultSerializer.EncodeTo64(text);
            // Only ids 1 and 3 get a translation, that is the first person and the pet Rex, so the
            // second person must end up with none.
            List<EntityTranslation> translations = new List<EntityTranslation> { new EntityTranslation() { EntityId = TestModels.Id(1) }, new EntityTranslation() { EntityId = TestModels.Id(3) } };
            OperationInfo trace = new OperationInfo();

            QueryResult<List<Person>> result = new QueryResultSerializer().DeserializeQueryResult<List<Person>>(text, translations, trace);

            Assert.True(result.IsSuccess);
            Assert.Equal("a|b¬c{d", result.Message);
            Person ann = result.Value[0], bob = result.Value[1];
            Assert.Equal(new[] { TestModels.Id(1), TestModels.Id(2) }, result.Value.Select(x => x.Id));
            // The name holds every reserved character, each escaped on write and restored on read.
            Assert.Equal("Ann |¬{}·~,[]", ann.Name);
            Assert.Equal(1.75, ann.Height);
            Assert.Equal(new DateTime(1990, 5, 1), ann.BirthDate);
            Assert.Equal(new[] { "Rex", "Tom" }, ann.Pets.Select(x => x.Name));
            // Tom is added once per person when serializing, yet both lists must hold the very
            // same instance.
            Assert.Same(ann.Pets[1], Assert.Single(bob.Pets));
            // Favorite, sent as key 6, resolves to the same object as the first pet, not to a
            // copy.
            Assert.Same(ann.Pets[0], ann.Favorite);
            Assert.Same(ann, ann.Pets[0].Owner);
            Assert.Same(bob, ann.Pets[1].Owner);
            // Pets go through four AddEntity calls (Rex, Tom, Rex as favorite, Tom again), but
            // only two distinct entities are kept.
            Assert.Equal(2, result.MultiResultEntities[typeof(Pet).FullName].Count);
            Assert.Equal(TestModels.Id(1), Assert.Single(ann.Translations).EntityId);
            Assert.Empty(bob.Translations);
            Assert.Equal(TestModels.Id(3), Assert.Single(ann.Pets[0].Translations).EntityId);
            // The trace object passed in becomes result.Trace, with the steps appended to it.
            Assert.Same(trace, result.Trace);
            Assert.Equal("deserialize entities of type " + typeof(Person).FullName, trace.Steps[0]);
            Assert.StartsWith("deserialized " + typeof(Pet).FullName, trace.Steps[3]);
        }

        [Fact]
        public void DeserializeQueryResult_ModelBaseTypeAndListOfBaseType()
        {
            // OwnerId survives as a value, but Owner stays null because no Person is in this
            // result.
            Pet pet = RoundTrip<Pet>(new Pet() { Id = TestModels.Id(3), Name = "Rex", OwnerId = TestModels.Id(1) }).Value;
            Assert.Equal("Rex", pet.Name);
            Assert.Equal(TestModels.Id(1), pet.OwnerId);
            Assert.Null(pet.Owner);

            // The row is written under Dog's full type name and Dog is registered, so it comes
            // back as a Dog.
            Pet dog = RoundTrip<Pet>(new Dog() { Id = TestModels.Id(5), Name = "Max" }).Value;
            Assert.IsType<Dog>(dog);
            Assert.Equal("Max", dog.Name);

            // A List<Dog> reads into a List<Pet>, keeping the order and each element's runtime
            // type.
            List<Pet> dogs = RoundTrip<List<Pet>>(new List<Dog> { new Dog() { Id = TestModels.Id(5) }, new Dog() { Id = TestModels.Id(6) } }).Value;
            Assert.Equal(new[] { TestModels.Id(5), TestModels.Id(6) }, dogs.Select(x => x.Id));
            Assert.All(dogs, x => Assert.IsType<Dog>(x));
        }

        [Fact]
        public void DeserializeQueryResult_ReferencedImageDataAndList()
        {
            ReferencedImageData logo = new ReferencedImageData() { ImageId = "logo|1{}", Data = new byte[] { 1, 2, 3 } };
            ReferencedImageData one = RoundTrip<ReferencedImageData>(logo).Value;
            Assert.Equal(logo.ImageId, one.ImageId);
            Assert.Equal(logo.Data, one.Data);

            // Images added before the query result come back in order as the Value when T is a
            // list of ReferencedImageData.
            QueryResultSerializer serializer = new QueryResultSerializer();
            serializer.AddReferencedImageData(logo);
            serializer.AddReferencedImageData(new ReferencedImageData() { ImageId = "icon", Data = new byte[] { 9 } });
            serializer.AddQueryResult(new QueryResult() { IsSuccess = true });
            List<ReferencedImageData> list = new QueryResultSerializer().DeserializeQueryResult<List<ReferencedImageData>>(serializer.ToString(), null).Value;
            Assert.Equal(new[] { "logo|1{}", "icon" }, list.Select(x => x.ImageId));
            Assert.Equal(new byte[] { 9 }, list[1].Data);
        }

        [Fact]
        public void DeserializeQueryResult_EmptyResultAndFixedDefaultSuccessGiveEmptyList()
        {
            QueryResult<List<Person>> empty = RoundTrip<List<Person>>(new List<Person>());
            Assert.True(empty.IsSuccess);
            Assert.Empty(empty.Value);

            // A fixed literal text gives the same empty, successful result.
            QueryResult<List<Person>> success = new QueryResultSerializer().DeserializeQueryResult<List<Person>>("ScKsVHJ1ZXxNwqx7wrfCt30=", null);
            Assert.True(success.IsSuccess);
            Assert.Empty(success.Value);
        }

        [Fact]
        public void DeserializeQueryResult_ModelReadsSecondaryNodeRowAndScriptSideWildcards()
        {
            // After the header, the segment before the first · holds row 5 (1¬a|2¬b), and the
            // pet's key 4 carries that row's number. The name uses the three-dollar form of the
            // pipe token, which reads back as '|'.
            string text = "I¬True|M¬|P¬0{5]1¬a|2¬b·" + typeof(Pet).FullName + "~0¬0|1¬" + TestModels.Id(3) + "|2¬R$$$B_A:R_R:A$$$ex|3¬" + Guid.Empty + "|4¬5·}";

            Pet pet = new QueryResultSerializer().DeserializeQueryResult<Pet>(text, null).Value;

            Assert.Equal("R|ex", pet.Name);
            // GetRowData turns row 5 into a dictionary keyed by the number before each ¬.
            Assert.Equal(new Dictionary<int, string> { { 1, "a" }, { 2, "b" } }, pet.Tags);
        }

        [Fact]
        public void DeserializeQueryResult_Untyped_GivesHeaderTraceAndEntitiesByType()
        {
            OperationInfo trace = new OperationInfo();
            trace.AddStep("query persons");
            trace.AddStep("query pets|dogs");
            Person bob = TestModels.Persons()[1];
            QueryResult queryResult = new QueryResult() { IsSuccess = false, Message = "not found: a|b¬c{d", Trace = trace, ObjectValue = new List<Person> { bob } };
            // Pets reach the output only through this map, keyed by Pet's full name.
            queryResult.MultiResultEntities.Add(typeof(Pet).FullName, bob.Pets);

            QueryResult result = new QueryResultSerializer().DeserializeQueryResult(CommonSerializer.SerializeAction(queryResult));

            Assert.False(result.IsSuccess);
            Assert.Equal("not found: a|b¬c{d", result.Message);
            // The trace steps round-trip through OperationInfo's newline join and split, pipe
            // included.
            Assert.Equal(new[] { "query persons", "query pets|dogs" }, result.Trace.Steps);
            Assert.Equal("Bob", ((Person)Assert.Single(result.MultiResultEntities[typeof(Person).FullName])).Name);
            // The untyped result groups entities by full type name, so the pet supplied through
            // MultiResultEntities appears under Pet.
            Assert.Equal("Tom", ((Pet)Assert.Single(result.MultiResultEntities[typeof(Pet).FullName])).Name);
        }

        [Fact]
        public void DeserializeQueryResult_Untyped_DefaultQueryResultSuccess()
        {
            // The library's constant success text parses to IsSuccess true and ResultNum 1.
            QueryResult result = new QueryResultSerializer().DeserializeQueryResult(QueryResultSerializer.DefaultQueryResultSuccess);

            Assert.True(result.IsSuccess);
            Assert.Equal(1, result.ResultNum);
        }
    }
}
