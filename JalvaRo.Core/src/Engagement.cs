namespace JalvaRo
{
    /// <summary>
    /// The engagement an engagement event is about.
    /// </summary>
    public class Engagement
    {
        public string EngagementId { get; set; }

        public string EngagementName { get; set; }

        public string EngagementType { get; set; }
    }
}
