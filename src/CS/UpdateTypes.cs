using System;
using System.Collections.Generic;

namespace OnlineScanner.Core
{
    public sealed class UpdateResult
    {
        public string PackageVersion;
        public DateTime BasesDate;
        public int UpToDate;
        public int Downloaded;
        public bool SelfUpdateRequired;
        public string SelfUpdateStaged;
    }

    public sealed class UpdateProgress
    {
        public UpdatePhase Phase;
        public string Detail;
        public int Percent;
    }

    public sealed class VariantManifest
    {
        public string Variant;
        public string Version;
        public readonly List<ManifestFile> Files = new List<ManifestFile>();
    }

    public sealed class ManifestFile
    {
        public string Path;
        public string Sha256;
        public long Size;
        public string Blob;
        public string Comp;
    }
}
