/*
 * Tests BizClient against a fake HTTP server. A good answer gives signature and time and is
 * requested with CrmId 1001. An error answer gives null and logs every PosUpdateError field, and
 * an answer without utcTimeToUpdate gives null.
 */
using System;
using System.Net;
using System.Threading;
using Brarovo.Front.Api.LoyaltyPosAssistant.Models;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos;
using Xunit;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Tests
{
    public class BizClientTests : TestBase
    {
        private PosUpdateInfo GetPosUpdateInfo(FakeServer server) =>
            new BizClient(Logger<BizClient>(), server, HostContext(), Endpoint()).GetPosUpdateInfoAsync(CancellationToken.None).Result;

        [Fact]
        public void GetPosUpdateInfo_OkAnswer_GivesSignatureAndTime()
        {
            var server = new FakeServer(_ => FakeServer.UpdateInfo("abc", new DateTime(2026, 12, 13, 9, 30, 0)));

            PosUpdateInfo info = GetPosUpdateInfo(server);

            Assert.Equal(("abc", new DateTime(2026, 12, 13, 9, 30, 0)), (info.Signature, info.UtcTimeToUpdate.ToUniversalTime()));
            // The expected URL fixes both the request path and the crmId query value the client
            // sends.
            Assert.Equal("https://loyalty.talrodex.live/api/0/synchronize/getPosUpdateInfo?crmId=1001", server.Requests[0].RequestUri.ToString());
        }

        [Fact]
        public void GetPosUpdateInfo_HttpError_GivesNullAndLogsErrorFields()
        {
            var server = new FakeServer(_ => FakeServer.Json(
                "{\"errorCode\":\"UnknownCrmId\",\"message\":\"Unknown\",\"description\":\"crmId=1001\",\"httpStatusCode\":404,\"isIntegrationError\":true}",
                HttpStatusCode.NotFound));

            Assert.Null(GetPosUpdateInfo(server));
            // The fields are logged comma-separated in JSON order, with the bool written by .NET
            // as True.
            Assert.Contains("errorCode=UnknownCrmId, message=Unknown, description=crmId=1001, httpStatusCode=404, isIntegrationError=True", LogText);
        }

        [Fact]
        public void GetPosUpdateInfo_NoUpdateTime_GivesNull()
        {
            // Only a signature is sent, so UtcTimeToUpdate stays at the default DateTime, and the
            // client is expected to reject the answer.
            Assert.Null(GetPosUpdateInfo(new FakeServer(_ => FakeServer.Json("{\"signature\":\"abc\"}"))));
            Assert.Contains("PosUpdateInfo is missing utcTimeToUpdate", LogText);
        }
    }
}
