/*
 * Describes a build pipeline by its kind, classic or YAML, and its revision number.
 */
namespace DiscoveryUtilityUI.Model
{
    class PipelineDetail
    {
        /// <summary>
        /// Defaults to 0, which matches no named PipelineType member until Type is set.
        /// </summary>
        PipelineType type;
        int revision;

        public PipelineDetail() { }

        public PipelineType Type { get => type; set => type = value; }
        public int Revision { get => revision; set => revision = value; }
    }

    public enum PipelineType
    {
        Classic = 1,
        Yaml
    }
}
