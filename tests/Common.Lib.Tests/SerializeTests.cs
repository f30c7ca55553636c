/*
 * Pins the exact text that SerializeAction writes for the shared test data, and the string
 * AdaptValue gives each value type it accepts.
 */
using System;
using System.Collections.Generic;
using Common.Lib.Core;
using Common.Lib.Infrastructure.ActionsResults;
using Common.Lib.Serialization;
using Xunit;

namespace Common.Lib.Tests
{
    public class SerializeTests
    {
        [Fact]
        public void SerializeAction_WritesHeaderEntitiesByTypeAndChildrenCodes()
        {
            QueryResult queryResult = new QueryResult() { IsSuccess = true, Message = "ok", AvailablePages = 2, ObjectValue = TestModels.Persons() };
            queryResult.IncludeChildrenTypes.Add(typeof(Person).FullName);

            // Key 0 holds each entity's code, and keys 5 and 6 list codes rather than Guids. The
            // first person's 5¬1,2 and 6¬1 point at the pets coded 1 and 2, and the second
            // person's 5¬2 points at the shared pet.
            string text = CommonSerializer.SerializeAction(queryResult);

            Assert.Equal(
                "I¬True|M¬ok|P¬2{·" +
                "Common.Lib.Tests.Person~" +
                "0¬0|1¬00000001-0000-0000-0000-000000000000|2¬Ann $$B_A:R_R:A$$$$G_A:N_CHI:TO$$$$LL_A:V_E1$$$$LL_A:V_E2$$$$P_U:N_T:O$$$$A_P:OS_TRO:FE$$$$C_O:M_A$$$$C_O:R_CH1$$$$C_O:R_CH2$$" +
                "|3¬1.75|4¬627771168000000000|5¬1,2|6¬1}" +
                "0¬7|1¬00000002-0000-0000-0000-000000000000|2¬Bob|3¬1.8|4¬626090688000000000|5¬2]" +
                "Common.Lib.Tests.Pet~" +
                "0¬1|1¬00000003-0000-0000-0000-000000000000|2¬Rex|3¬00000001-0000-0000-0000-000000000000}" +
                "0¬2|1¬00000004-0000-0000-0000-000000000000|2¬Tom|3¬00000002-0000-0000-0000-000000000000" +
                "·}",
                text);
        }

        [Fact]
        public void AdaptValue_WritesEachTypeItTakesAndThrowsForOthers()
        {
            Assert.Equal("", QueryResultSerializer.AdaptValue(null));
            Assert.Equal("1", QueryResultSerializer.AdaptValue(DayOfWeek.Monday));
            Assert.Equal("2.5", QueryResultSerializer.AdaptValue(2.5));
            // Each reserved character · | ¬ ~ , [ ] { } is replaced by its own $$-wrapped token,
            // in the same order as the input.
            Assert.Equal("a$$P_U:N_T:O$$b$$B_A:R_R:A$$c$$G_A:N_CHI:TO$$d$$A_P:OS_TRO:FE$$e$$C_O:M_A$$f$$C_O:R_CH1$$g$$C_O:R_CH2$$h$$LL_A:V_E1$$i$$LL_A:V_E2$$",
                QueryResultSerializer.AdaptValue("a·b|c¬d~e,f[g]h{i}"));
            Assert.Equal("True", QueryResultSerializer.AdaptValue(true));
            // A DateTime is written as its Ticks count.
            Assert.Equal("630822816000000000", QueryResultSerializer.AdaptValue(new DateTime(2000, 1, 1)));
            Assert.Equal("img1", QueryResultSerializer.AdaptValue(new ReferencedImage() { Id = "img1" }));
            Assert.Equal("00000001-0000-0000-0000-000000000000,00000002-0000-0000-0000-000000000000",
                QueryResultSerializer.AdaptValue(new List<Guid> { TestModels.Id(1), TestModels.Id(2) }));
            Assert.Equal("3,4", QueryResultSerializer.AdaptValue(new List<int> { 3, 4 }));
            Assert.Equal("AQID", QueryResultSerializer.AdaptValue(new byte[] { 1, 2, 3 }));
            // Types outside the handled set, such as float, throw a plain Exception.
            Assert.Throws<Exception>(() => QueryResultSerializer.AdaptValue(1.5f));
        }
    }
}
