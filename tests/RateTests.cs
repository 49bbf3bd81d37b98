/*
 * End-to-end tests that host the service in memory with WebApplicationFactory and drive its HTTP
 * routes. xUnit creates a new class instance for each test, so every test gets fresh application,
 * user and object ids. Tests share the fixture's server and database, but the service filters by
 * application, so they do not see each other's rows. Ratings are posted through Rate, and
 * responses are read through Send. Summaries are checked as a count and an average.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace GALREVAN.RatingService.Tests
{
    public class RateTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly HttpClient _client;
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _user = Guid.NewGuid();
        private readonly Guid _object = Guid.NewGuid();

        public RateTests(WebApplicationFactory<Program> factory)
        {
            _client = factory.CreateClient();
        }

        /// <summary>
        /// Every request carries the user and application headers, defaulting to this test's ids.
        /// It asserts the status code and returns the parsed JSON root.
        /// </summary>
        private async Task<JsonElement> Send(string method, string url, object body = null, Guid? user = null, Guid? app = null, HttpStatusCode status = HttpStatusCode.OK)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            request.Headers.Add("X-User-Id", (user ?? _user).ToString());
            request.Headers.Add("X-Application-Id", (app ?? _app).ToString());
            request.Content = body == null ? null : JsonContent.Create(body);
            var response = await _client.SendAsync(request);
            Assert.Equal(status, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        private async Task<JsonElement> Rate(Guid user, int point, Guid? objectId = null, Guid? app = null)
        {
            // Posts a rating for the object. The returned data is the saved row, and some tests
            // read its id.
            var result = await Send("POST", $"v1/rates/by-object/{objectId ?? _object}", new { objectType = "post", ratePoint = point }, user, app);
            return result.GetProperty("data");
        }

        private static void AssertSummary(JsonElement result, int count, double average)
        {
            Assert.Equal(count, result.GetProperty("data").GetProperty("count").GetInt32());
            // Exact double equality is used; the expected averages here, such as 2.5, are exact in
            // binary.
            Assert.Equal(average, result.GetProperty("data").GetProperty("average").GetDouble());
        }

        private static int[] Points(JsonElement result)
        {
            return result.GetProperty("data").EnumerateArray().Select(x => x.GetProperty("ratePoint").GetInt32()).ToArray();
        }

        [Fact]
        public async Task SummaryCountsEachUsersRating()
        {
            // Two users rate one object, so the summary is (4 + 1) / 2 = 2.5.
            await Rate(_user, 4);
            await Rate(Guid.NewGuid(), 1);
            AssertSummary(await Send("GET", $"v1/rates/by-object/{_object}"), 2, 2.5);
        }

        [Fact]
        public async Task SecondSaveBySameUserChangesThatRating()
        {
            await Rate(_user, 4);
            await Rate(_user, 2);
            // The same user rates twice, which leaves one row with the last point: count 1,
            // average 2.
            AssertSummary(await Send("GET", $"v1/rates/by-object/{_object}"), 1, 2);
        }

        [Fact]
        public async Task ByUserGivesTheCallersOwnRating()
        {
            await Rate(Guid.NewGuid(), 1);
            await Rate(_user, 5);
            var result = await Send("GET", $"v1/rates/by-object/{_object}/by-user");
            Assert.Equal(5, result.GetProperty("data").GetProperty("ratePoint").GetInt32());
        }

        [Fact]
        public async Task ByObjectsGivesOneSummaryEach()
        {
            var other = Guid.NewGuid();
            await Rate(_user, 4);
            await Rate(Guid.NewGuid(), 2);
            await Rate(_user, 3, other);
            // Both routes must answer with summaries in request order. _object has two ratings and
            // other has one.
            foreach (var url in new[] { "v1/rates/by-objects/filter", "v1/rates/by-objects" })
            {
                var data = (await Send("POST", url, new[] { _object, other })).GetProperty("data");
                Assert.Equal(new[] { 2, 1 }, data.EnumerateArray().Select(x => x.GetProperty("count").GetInt32()));
                Assert.Equal(other, data[1].GetProperty("objectId").GetGuid());
            }
        }

        [Fact]
        public async Task GetAllPagesSortedDetails()
        {
            await Rate(_user, 3);
            await Rate(Guid.NewGuid(), 1);
            await Rate(Guid.NewGuid(), 2);
            // The points 3, 1 and 2 sorted descending are 3, 2, 1. Page 2 of size 1 holds only 2,
            // and total still counts all three.
            var result = await Send("GET", $"v1/rates/by-object?objectId={_object}&page=2&size=1&sort=-ratePoint");
            Assert.Equal(new[] { 2 }, Points(result));
            Assert.Equal(3, result.GetProperty("total").GetInt32());
        }

        [Fact]
        public async Task PutThenPatchChangesOnlyWhatIsSent()
        {
            var id = (await Rate(_user, 4)).GetProperty("id").GetGuid();
            await Send("PUT", $"v1/rates/{id}", new { objectId = _object, objectType = "product", ratePoint = 1 });
            // The PATCH sends only ratePoint, so the objectType set by the PUT must survive.
            await Send("PATCH", $"v1/rates/{id}", new { ratePoint = 5 });
            // Reads the row back by id on a path with no version prefix.
            var data = (await Send("GET", $"/{id}")).GetProperty("data");
            Assert.Equal("product", data.GetProperty("objectType").GetString());
            Assert.Equal(5, data.GetProperty("ratePoint").GetInt32());
            Assert.Equal(_object, data.GetProperty("objectId").GetGuid());
        }

        [Fact]
        public async Task PatchOfUnknownIdIsRefused()
        {
            // An id that was never stored must give 400 with the message RateDetailNotFound.
            var result = await Send("PATCH", $"v1/rates/{Guid.NewGuid()}", new { ratePoint = 5 }, status: HttpStatusCode.BadRequest);
            Assert.Equal("RateDetailNotFound", result.GetProperty("message").GetString());
        }

        [Fact]
        public async Task DeletesRemoveTheRating()
        {
            var other = Guid.NewGuid();
            var id = (await Rate(other, 4)).GetProperty("id").GetGuid();
            await Rate(_user, 2);
            // Deleting the other user's 4 by id leaves _user's 2, so the summary is count 1,
            // average 2.
            await Send("DELETE", $"v1/rates/{id}");
            AssertSummary(await Send("GET", $"v1/rates/by-object/{_object}"), 1, 2);
            // This delete names only the object; the caller comes from the header. Removing
            // _user's row leaves the empty case, count 0 and average 0.
            await Send("DELETE", $"v1/rates/by-object/{_object}");
            AssertSummary(await Send("GET", $"v1/rates/by-object/{_object}"), 0, 0);
        }

        [Fact]
        public async Task GetByIdGivesThatRateDetail()
        {
            var id = (await Rate(_user, 4)).GetProperty("id").GetGuid();
            // The same lookup is made through the api-prefixed route.
            var data = (await Send("GET", $"api/v1/rates/{id}")).GetProperty("data");
            Assert.Equal(4, data.GetProperty("ratePoint").GetInt32());
        }

        [Fact]
        public async Task UnversionedRoutesAnswer()
        {
            await Rate(_user, 4);
            await Rate(_user, 3, Guid.NewGuid());
            await Rate(Guid.NewGuid(), 2);
            // The filter is by user across objects: _user's 4 and 3 sorted descending, with the
            // other user's 2 excluded. The summary of _object averages 4 and 2 to 3.
            Assert.Equal(new[] { 4, 3 }, Points(await Send("GET", $"/RateObsoleted/GetFilter?userId={_user}&sort=-ratePoint")));
            AssertSummary(await Send("GET", $"/by-object/{_object}/summary"), 2, 3);
        }

        [Fact]
        public async Task OtherApplicationsRatingsAreNotCounted()
        {
            var other = Guid.NewGuid();
            await Rate(_user, 4);
            // The same user and object are rated under another application header. Each
            // application must count only its own row. The second GET selects that application
            // through the applicationId query parameter while the header still names _app.
            await Rate(_user, 2, app: other);
            AssertSummary(await Send("GET", $"v1/rates/by-object/{_object}"), 1, 4);
            AssertSummary(await Send("GET", $"v1/rates/by-object/{_object}?applicationId={other}"), 1, 2);
        }
    }
}
