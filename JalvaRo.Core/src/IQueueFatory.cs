/*
 * Contract that creates a persistent queue for a given path.
 */
namespace JalvaRo
{
    internal interface IQueueFatory
    {
        IPersistentQueue CreateQueue(string path);
    }
}
