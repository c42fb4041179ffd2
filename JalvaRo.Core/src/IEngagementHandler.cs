/*
 * Contract for an object that supplies an EngagementsAvailable handler and can be attached to and
 * detached from a client.
 */
namespace JalvaRo
{
    internal interface IEngagementHandler
    {
        EngagementsAvailable Handler { get; }

        void AttachToLandaroClient(IJalvaRoClient client);

        void DetachFromJalvaRoClient(IJalvaRoClient client);
    }
}
