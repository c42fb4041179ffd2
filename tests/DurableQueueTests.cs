/*
 * Tests the durable queue at three levels. PersistentQueue sessions apply enqueues and dequeues
 * only on Flush, and hand dequeued items back when disposed without it. DiskStorage writes actions
 * through a pluggable IStorageEncryption and refuses a folder another queue holds. A client is
 * given a durable queue directory. Each test instance works in its own temp folder, removed by
 * Dispose.
 */
using JalvaRo.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static JalvaRo.Tests.Helpers;

namespace JalvaRo.Tests
{
    public class DurableQueueTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "jalvaro-tests-" + Guid.NewGuid());

        public void Dispose()
        {
            if (Directory.Exists(_directory))
            {
                Directory.Delete(_directory, true);
            }
        }

        private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// null passes through so an empty Dequeue can be checked with Assert.Null.
        /// </summary>
        private static string Text(byte[] bytes) => bytes == null ? null : Encoding.UTF8.GetString(bytes);

        [Fact]
        public void QueuedItemsSurviveAReopenAndAnUnflushedSessionHandsItsItemsBack()
        {
            using (var queue = new PersistentQueue(_directory, 8, false))
            using (var session = queue.OpenSession())
            {
                session.Enqueue(Bytes("first item"));
                session.Enqueue(Bytes("second item"));
                session.Enqueue(Bytes("third item"));
                // Enqueued items aren't counted until Flush commits them: 0 before, 3 after.
                Assert.Equal(0, queue.EstimatedCountOfItemsInQueue);
                session.Flush();
                Assert.Equal(3, queue.EstimatedCountOfItemsInQueue);
            }

            using (var queue = new PersistentQueue(_directory, 8, false))
            {
                // Disposed without Flush, this session hands both dequeued items back, so the next
                // session reads them again from the head.
                using (var session = queue.OpenSession())
                {
                    Assert.Equal("first item", Text(session.Dequeue()));
                    Assert.Equal("second item", Text(session.Dequeue()));
                }
                using (var session = queue.OpenSession())
                {
                    Assert.Equal("first item", Text(session.Dequeue()));
                    Assert.Equal("second item", Text(session.Dequeue()));
                    session.Flush();
                }
                // The flushed session removed two of the three items, leaving 1.
                Assert.Equal(1, queue.EstimatedCountOfItemsInQueue);
            }

            using (var queue = new PersistentQueue(_directory, 8, false))
            using (var session = queue.OpenSession())
            {
                Assert.Equal("third item", Text(session.Dequeue()));
                Assert.Null(session.Dequeue());
                session.Flush();
            }
            Assert.Single(Directory.GetFiles(_directory, "data.*"));
        }

        [Fact]
        public void AHeldFolderCannotBeOpenedAgainAndItsDiskStorageIsDisabled()
        {
            using (new PersistentQueue(_directory, 33554432, false))
            {
                // A folder held by a live PersistentQueue can't be opened by a second one.
                Assert.Throws<InvalidOperationException>(() => new PersistentQueue(_directory, 33554432, false));

                using (var storage = new DiskStorage(10, _directory, new StorageNoEncryption()))
                {
                    // DiskStorage on the held folder doesn't throw when built; it reports no queue
                    // and rejects actions with ComponentDisable.
                    Assert.False(storage.isQueueCreated);
                    Assert.Throws<LandaroActionException.ComponentDisable>(() => storage.AddAction(new Track("visitor", "blocked")));
                }
            }
        }

        [Fact]
        public void StoredActionsAreReadBackByANewDiskStorage()
        {
            var identify = new Identify("visitor", new User("user-1") { Email = "user@jalvaro.example" });
            var track = new Track("visitor", "saved", new Dictionary<string, object> { { "count", 2 } });
            var session = new SessionInit("visitor", "session-1");
            // Disposing this storage releases the folder for the second one, which the previous
            // test shows is otherwise refused.
            using (var storage = new DiskStorage(10, _directory, new StorageNoEncryption()))
            {
                storage.AddAction(identify);
                storage.AddAction(track);
                storage.AddAction(session);
            }

            using (var storage = new DiskStorage(10, _directory, new StorageNoEncryption()))
            {
                var actions = storage.GetActions(10);

                Assert.Equal(new[] { typeof(Identify), typeof(Track), typeof(SessionInit) }, actions.Select(action => action.GetType()));
                // Comparing JSON serializations checks every field without relying on the action
                // types' Equals.
                Assert.Equal(new BaseAction[] { identify, track, session }.Select(JsonConvert.SerializeObject), actions.Select(JsonConvert.SerializeObject));
                // Reading doesn't remove: the three actions are still counted after GetActions.
                Assert.Equal(3, storage.Count);
            }
        }

        /// <summary>
        /// A reversible encoding, so the test can predict the text on disk.
        /// </summary>
        private class Base64Encryption : IStorageEncryption
        {
            public string Encrypt(string input) => Convert.ToBase64String(Bytes(input));

            public string Decrypt(string input) => Text(Convert.FromBase64String(input));
        }

        [Fact]
        public void TheGivenEncryptionIsWhatIsStoredAndIsReversedOnReading()
        {
            using (var service = StartService())
            {
                var builder = Builder(service);
                builder.DurableQueueDirectoryName = _directory;
                builder.DurableQueueEncryption = new Base64Encryption();
                using (var client = Initialize(service, builder))
                {
                    client.Track("encrypted_event");

                    // The track is already on disk before Flush; subfolders are searched because
                    // the client's cache is a landaro_cache_ folder, as the last test finds.
                    var stored = string.Concat(Directory.GetFiles(_directory, "data.*", SearchOption.AllDirectories).Select(File.ReadAllText));
                    Assert.DoesNotContain("encrypted_event", stored);
                    // The stored text must begin with the encoding of {"apiKey":. Base64 maps each
                    // 3 bytes to 4 characters, so the first 12 characters come from the first 9
                    // bytes alone and don't depend on what follows.
                    Assert.StartsWith(new Base64Encryption().Encrypt("{\"apiKey\":").Substring(0, 12), stored);

                    client.Flush();

                    // The service gets the plain name, so the stored text is decrypted before
                    // sending.
                    Assert.Equal("encrypted_event", (string)MessagesOfType(service, "custom").Single()["payload"]["customEventName"]);
                }
            }
        }

        [Fact]
        public void ACacheLeftByAnEarlierRunIsSentAndDeleted()
        {
            // Named like the client's cache folders, inside the directory the client will be
            // given.
            string leftover = Path.Combine(_directory, "landaro_cache_earlier");
            using (var storage = new DiskStorage(10, leftover, new StorageNoEncryption()))
            {
                storage.AddAction(new Track("visitor", "left_over") { ProductKey = ApiKey });
            }

            using (var service = StartService())
            {
                var builder = Builder(service);
                builder.DurableQueueDirectoryName = _directory;
                using (var client = Initialize(service, builder))
                {
                    // The leftover is sent and its folder deleted without any Flush, so the test
                    // polls until it is gone.
                    WaitUntil(() => !Directory.Exists(leftover));

                    Assert.Equal("left_over", (string)MessagesOfType(service, "custom").Single()["payload"]["customEventName"]);
                    Assert.Single(Directory.GetDirectories(_directory, "landaro_cache_*"));
                }
            }
        }
    }
}
