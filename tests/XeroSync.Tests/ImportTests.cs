/*
 * Runs the -user, -taxrate and -account imports against seeded "caltano" and "xero" data, then
 * checks how each record in the "caltano" list is matched, updated or created. Each test resets
 * the shared state first and reads the list back through CaltaNo after the run.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace XeroSync.Tests
{
    [Collection("stand-in")]
    public class ImportTests
    {
        private readonly StandIn standIn;

        public ImportTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// Reads State() on each call, so it returns the list as the run left it.
        /// </summary>
        private JArray CaltaNo(string list)
        {
            return (JArray)standIn.State()["caltano"][list];
        }

        [Fact]
        public void UserLinksEachCaltaNoContactToItsXeroUserByLinkIdElseByEmail()
        {
            // Contact 1 has no LinkID but the same email as user 0001, while contact 2 has user
            // 0002's LinkID with an outdated email; the expected result links 1 by email and
            // updates 2's email by its LinkID, and both take the user's last name.
            standIn.Reset(StandIn.Data(
                """
                {"contact":[{"CompanyContactID":1,"CompanyID":3,"FirstName":"Jo","Email":"jo@example.com","LinkID":"","IsActive":true},
                    {"CompanyContactID":2,"CompanyID":3,"FirstName":"Ana","Email":"old@example.com","LinkID":"6f1c2a10-0002-4000-8000-000000000002","IsActive":true}]}
                """,
                """
                {"Users":[{"UserID":"6f1c2a10-0001-4000-8000-000000000001","FirstName":"Jo","LastName":"Smith","EmailAddress":"jo@example.com"},
                    {"UserID":"6f1c2a10-0002-4000-8000-000000000002","FirstName":"Ana","LastName":"Diaz","EmailAddress":"ana@example.com"}]}
                """));

            standIn.Run("-user");

            JArray contacts = CaltaNo("contact");
            Assert.Equal("6f1c2a10-0001-4000-8000-000000000001", (string)contacts[0]["LinkID"]);
            Assert.Equal("Smith", (string)contacts[0]["LastName"]);
            Assert.Equal("ana@example.com", (string)contacts[1]["Email"]);
            Assert.Equal("Diaz", (string)contacts[1]["LastName"]);
            // Fields the user record has no counterpart for, such as CompanyID and IsActive, stay
            // as seeded.
            Assert.True(contacts.All(c => (int)c["CompanyID"] == 3 && (bool)c["IsActive"]));
        }

        [Fact]
        public void TaxRateUpdatesTheCodeWithItsLinkCodeAndCreatesTheOthers()
        {
            // OUTPUT matches code 1 by LinkCode, and its ACTIVE status clears InActive; its rate
            // comes out as 15, not 17, the sum of its two components. OLD is DELETED, so code 2
            // turns inactive, while NONE, new and without components, is created with rate 0 and
            // left active.
            standIn.Reset(StandIn.Data(
                """
                {"taxcode":[{"TaxCodeID":1,"Description":"GST","Rate":10,"LinkCode":"OUTPUT","InActive":true},
                    {"TaxCodeID":2,"Description":"Old GST","Rate":12.5,"LinkCode":"OLD","InActive":false}]}
                """,
                """
                {"TaxRates":[{"Name":"GST on Income","TaxType":"OUTPUT","Status":"ACTIVE","TaxComponents":[{"Rate":15},{"Rate":2}]},
                    {"Name":"Old GST","TaxType":"OLD","Status":"DELETED","TaxComponents":[{"Rate":12.5}]},
                    {"Name":"BAS Excluded","TaxType":"NONE","Status":"DELETED","TaxComponents":[]}]}
                """));

            standIn.Run("-taxrate");

            JArray codes = CaltaNo("taxcode");
            Assert.Equal(3, codes.Count);
            Assert.Equal(("GST on Income", 15m, false), ((string)codes[0]["Description"], (decimal)codes[0]["Rate"], (bool)codes[0]["InActive"]));
            Assert.True((bool)codes[1]["InActive"]);
            Assert.Equal(("NONE", 0m, false), ((string)codes[2]["LinkCode"], (decimal)codes[2]["Rate"], (bool)codes[2]["InActive"]));
        }

        [Fact]
        public void AccountUpdatesTheAccountWithItsCodeAndCreatesTheOthersActive()
        {
            // Account 200 is renamed and reactivated, 090 turns inactive because it is ARCHIVED,
            // and 400 is created active although it is ARCHIVED too.
            standIn.Reset(StandIn.Data(
                """
                {"account":[{"AccountID":1,"AccountCode":"200","AccountName":"Sales","TaxCode":"OUTPUT","InActive":true},
                    {"AccountID":2,"AccountCode":"090","AccountName":"Bank","TaxCode":"NONE","InActive":false}]}
                """,
                """
                {"Accounts":[{"Code":"200","Name":"Sales Income","TaxType":"OUTPUT","Status":"ACTIVE"},
                    {"Code":"090","Name":"Bank","TaxType":"NONE","Status":"ARCHIVED"},
                    {"Code":"400","Name":"Repairs","TaxType":"INPUT","Status":"ARCHIVED"}]}
                """));

            standIn.Run("-account");

            JArray accounts = CaltaNo("account");
            Assert.Equal(3, accounts.Count);
            Assert.Equal(("Sales Income", false), ((string)accounts[0]["AccountName"], (bool)accounts[0]["InActive"]));
            Assert.True((bool)accounts[1]["InActive"]);
            Assert.Equal(("400", "Repairs", "INPUT", false), ((string)accounts[2]["AccountCode"], (string)accounts[2]["AccountName"], (string)accounts[2]["TaxCode"], (bool)accounts[2]["InActive"]));
        }
    }
}
