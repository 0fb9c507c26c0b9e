/*
 * Data-contract classes that map lowercase JSON field names onto fields when deserializing version
 * responses; PayloadVersionResponse reads only the version field.
 */
using System;
using System.Runtime.Serialization;

namespace ZalleVel
{
    /// <summary>
    /// Carries the version, file name and size, release notes, minimum AutoCAD version and bundle
    /// size.
    /// </summary>
    [DataContract]
    internal class VersionResponse
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "fileName")] public string FileName;
        [DataMember(Name = "fileSize")] public long FileSize;
        [DataMember(Name = "releaseNotes")] public string ReleaseNotes;
        [DataMember(Name = "minAutocad")] public string MinAutocad;
        [DataMember(Name = "bundleSize")] public long BundleSize;
    }

    /// <summary>GET /payload/version 的回应。</summary>
    [DataContract]
    internal class PayloadVersionResponse
    {
        [DataMember(Name = "version")] public string Version;
    }
}
