/*
 * Tests for CommunicationsClass.SendJsonDataAsync against a loopback server. Failed sends are
 * queued in Constants.QueueFilePath and flushed after the next good send, a 401 is reported
 * without retry, and queue entries older than a day are dropped. A queue of plain strings, with no
 * timestamps, is still read.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Valmevo.MonitorAgent.Core;
using Xunit;

namespace Valmevo.MonitorAgent.Tests
{
    public class CoreCommunicationsTests : AgentFilesTest
    {
        [Fact]
        public async Task ServerErrorQueuesThePayloadAndTheNextGoodSendFlushesIt()
        {
            using (var server = new LoopbackServer { PostStatus = 500 })
            {
                Assert.False(await CommunicationsClass.SendJsonDataAsync(server.Url, new { n = 1 }, "key"));
                Assert.Equal(500, CommunicationsClass.LastStatusCode);
                // A 500 is tried three times in all before the payload is queued. The queue stores
                // the payload as an escaped JSON string, hence the backslashes.
                Assert.Equal(3, server.Posts.Count);
                Assert.Contains("{\\\"n\\\":1}", File.ReadAllText(Constants.QueueFilePath));

                server.PostStatus = 200;
                Assert.True(await CommunicationsClass.SendJsonDataAsync(server.Url, new { n = 2 }, "key"));

                // The new payload goes first and the queued one follows, both to
                // /api/RemoteSiteStatus.
                Assert.Equal(new[] { "{\"n\":2}", "{\"n\":1}" }, server.Posts.Skip(3).Select(p => p.Body));
                Assert.All(server.Posts, p => Assert.Equal("/api/RemoteSiteStatus", p.Path));
                // Flushing leaves an empty JSON array in the queue file rather than deleting the
                // file.
                Assert.Equal("[]", File.ReadAllText(Constants.QueueFilePath));
            }
        }

        [Fact]
        public async Task UnauthorizedIsNotRetried()
        {
            using (var server = new LoopbackServer { PostStatus = 401 })
            {
                Assert.False(await CommunicationsClass.SendJsonDataAsync(server.Url, new { n = 1 }, "wrong"));

                Assert.Equal("wrong", Assert.Single(server.Posts).ApiKey);
                Assert.Equal(401, CommunicationsClass.LastStatusCode);
                Assert.Equal("Unauthorized - check API key", CommunicationsClass.LastError);
            }
        }

        [Fact]
        public async Task QueuedEntriesOlderThanADayAreDroppedAndALegacyQueueIsMigrated()
        {
            Directory.CreateDirectory(Constants.ConfigDirectory);
            // Round-trip ISO timestamps: one 30 hours old, past the one-day limit, and one an hour
            // old that must still be sent.
            var queue = new[]
            {
                new { Timestamp = DateTime.UtcNow.AddHours(-30).ToString("o"), Payload = "{\"stale\":1}" },
                new { Timestamp = DateTime.UtcNow.AddHours(-1).ToString("o"), Payload = "{\"fresh\":1}" }
            };
            using (var server = new LoopbackServer())
            {
                File.WriteAllText(Constants.QueueFilePath, JsonConvert.SerializeObject(queue));
                Assert.True(await CommunicationsClass.SendJsonDataAsync(server.Url, new { n = 1 }, "key"));

                // Bare payload strings with no timestamps; the entry is still sent, right after
                // the new payload.
                File.WriteAllText(Constants.QueueFilePath, "[\"{\\\"legacy\\\":1}\"]");
                Assert.True(await CommunicationsClass.SendJsonDataAsync(server.Url, new { n = 2 }, "key"));

                Assert.Equal(new[] { "{\"n\":1}", "{\"fresh\":1}", "{\"n\":2}", "{\"legacy\":1}" }, server.Posts.Select(p => p.Body));
                Assert.Equal("[]", File.ReadAllText(Constants.QueueFilePath));
            }
        }
    }
}
