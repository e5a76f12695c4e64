namespace AldeNor
{
    /// <summary>
    /// A single inline image extracted from an HTML fragment. Carries the
    /// decoded image bytes alongside its metadata.
    /// </summary>
    public class InlineImage
    {
        /// <summary>MIME type, e.g. "image/png" or "image/jpeg".</summary>
        public string ContentType { get; set; } = "image/png";

        /// <summary>Hosted-content id of the image in its source, when present.</summary>
        public string SourceHostedContentId { get; set; }

        /// <summary>Decoded image bytes.</summary>
        public byte[] Bytes { get; set; }
    }
}
