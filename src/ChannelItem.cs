/*
 * One channel's values as settable properties with no logic; strings start null and Num starts at
 * zero.
 */
namespace VelnoRio
{
    public class ChannelItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Group { get; set; }
        public int Num { get; set; }
        /// <summary>
        /// Nothing here keeps DisplayNum in step with Num.
        /// </summary>
        public string DisplayNum { get; set; }
        public string Url { get; set; }
        public string FallbackUrl { get; set; }
        public string StarChar { get; set; }
        public string StarBrush { get; set; }
    }
}
