/*
 * The update metadata that UpdateManager reads: the signed envelope served as updates/latest.json
 * (base64 payload and its base64 RSA SHA-256 signature) and the manifest that the payload decodes
 * to (version, installer path, size, SHA-256 and release notes).
 */
namespace ZentaTra
{
    internal sealed class UpdateEnvelope
    {
        public string payload { get; set; }
        public string signature { get; set; }
    }

    internal sealed class UpdateManifest
    {
        public string version { get; set; }
        public string url { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public string notes { get; set; }
    }
}
