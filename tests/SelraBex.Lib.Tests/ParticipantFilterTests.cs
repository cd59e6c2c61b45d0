/*
 * Checks that predicates chained onto PredicateBuilder.True with And must all hold for a
 * participant to be kept. The test compiles the combined expression and runs it over an in-memory
 * list of participants.
 */
using System.Collections.Generic;
using System.Linq;
using SelraBex.Lib.DataModel;
using SelraBex.Lib.Extensions;
using SelraBex.Lib.Utils;
using Xunit;

namespace SelraBex.Lib.Tests
{
    public class ParticipantFilterTests
    {
        [Fact]
        public void FilterOfUsersDialogKeepsOnlyTheParticipantMatchingNameAndIdentityNumber()
        {
            var participants = new List<CustomerInfo>
            {
                new CustomerInfo { NameSurname = "Ayşe Yılmaz", IdentityNumber = "10000000146" },
                new CustomerInfo { NameSurname = "Ayşe Demir", IdentityNumber = "20000000292" },
                new CustomerInfo { NameSurname = "Mehmet Kaya", IdentityNumber = "10000000999" }
            };

            // The chain starts from an always-true predicate, so each And narrows the result and
            // never widens it.
            var filterPredicate = PredicateBuilder.True<CustomerInfo>();
            // The test expects the name match to ignore case: "AYŞE" matches both Ayşe rows.
            filterPredicate = filterPredicate.And(t => t.NameSurname.InvariantContains("AYŞE"));
            // "1000000" matches the first and third identity numbers, so only the first
            // participant passes both conditions.
            filterPredicate = filterPredicate.And(t => t.IdentityNumber.InvariantContains("1000000"));

            // Compile turns the expression into a delegate, which is what Where needs over a List.
            var kept = participants.Where(filterPredicate.Compile()).ToList();

            Assert.Equal("Ayşe Yılmaz", Assert.Single(kept).NameSurname);
        }
    }
}
