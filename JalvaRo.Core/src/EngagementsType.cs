/*
 * Public string constants naming engagement event types, such as opened, closed and link.
 */
namespace JalvaRo
{
    public static class EngagementsType
    {
        public const string ENGAGEMENT_OPENED = "engagement_opened";
        public const string ENGAGEMENT_CLOSED = "engagement_closed";
        public const string ENGAGEMENT_LINK = "engagement_link";
    }
}
