using System;
using System.IO;

namespace JalvaRo
{
    internal class PersistentQueueFactory : IQueueFatory
    {
        /// <summary>
        /// Makes at most two attempts. Returns null when both fail, or at once when the folder
        /// appears to be held by another process.
        /// </summary>
        public IPersistentQueue CreateQueue(string path)
        {
            IPersistentQueue queue = null;

            // The loop ends as soon as a queue is created.
            for (var i = 0; queue == null & i < 2; i++)
            {
                try
                {
                    queue = new PersistentQueue(path, 33554432, false);
                }
                catch (Exception e)
                {
                    /* if directory still exists, it means the file is being used by a different process
                     * else it is something else that was deleted (delete in catch not for file in use because I don't know it's reasons
                     * or this is not intentional because can be some security) */
                    if (e is InvalidOperationException && Directory.Exists(path))
                    {
                        var message = $"Unable to disk queue at \"{path}\". File is used on different process. Error:\"{e.Message}\"";

                        Logger.Warn(message);
                        ServerLog.InternalLogger.LogError(ServerLog.InternalLogger.Flow.CONFIGURATION, ServerLog.InternalLogger.ErrorType.FILE_SYSTEM_ERROR, e, new ServerLog.InternalLogger.ConfigurationErrorDataApi(message));
                        break;
                    }
                    else
                    {
                        // On the first failure of any other kind, the folder is removed and
                        // creation is retried once. A second failure is reported and null is
                        // returned.
                        if (i == 0)
                        {
                            Logger.Warn($"Unable to create disk queue at \"{path}\", clearing and retrying. Error:\"{e.Message}\"");
                            try
                            {
                                if (Directory.Exists(path))
                                {
                                    Directory.Delete(path, true);
                                }
                            }
                            catch (Exception deleteError)
                            {
                                // Creation is still retried once, and a failure of that is reported below.
                                Logger.Warn($"Unable to clear \"{path}\". Error:\"{deleteError.Message}\"");
                            }
                        }
                        else
                        {
                            Logger.Error($"Unable to create disk queue at \"{path}\" Error:\"{e.Message}\"");

                            ServerLog.InternalLogger.LogError(ServerLog.InternalLogger.ErrorType.FILE_SYSTEM_ERROR, $"Unable to create disk queue at \"{path}\" Error:\"{e.Message}\"");
                        }
                    }
                }
            }

            return queue;
        }
    }
}
