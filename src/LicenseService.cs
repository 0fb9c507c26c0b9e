using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ZalleVel
{
    /// <summary>
    /// Stored licence record. Order fixes the order of members when serialized.
    /// </summary>
    [DataContract]
    public class LicenseInfo
    {
        [DataMember(Order = 1)] public string Code;
        [DataMember(Order = 2)] public string Credential;
        [DataMember(Order = 3)] public string MachineFingerprint;
        [DataMember(Order = 4)] public string ActivatedAt;
        [DataMember(Order = 5)] public string Type;
        [DataMember(Order = 6)] public int PermissionLevel;
        [DataMember(Order = 7)] public string ExpiresAt;
        [DataMember(Order = 8)] public bool TrialExpired;
        [DataMember(Order = 9)] public string TrialExpiresAt;
        // 体验码剩余天数
        [DataMember(Order = 10)] public Nullable<int> TrialDaysLeft;
        // 最近一次"服务器时间"快照。
        // 老字段(无 LastServerDate)反序列化时默认 null,向后兼容。
        [DataMember(Order = 11)] public string LastServerDate;
    }

    /// <summary>
    /// The license object in server replies. The names must match the server's JSON keys exactly,
    /// and missing keys leave null, 0 or false.
    /// </summary>
    [DataContract]
    internal class LicenseBlock
    {
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "type")] public string Type;
        [DataMember(Name = "permissionLevel")] public int PermissionLevel;
        [DataMember(Name = "maxDevices")] public int MaxDevices;
        [DataMember(Name = "trialExpired")] public bool TrialExpired;
        [DataMember(Name = "trialExpiresAt")] public string TrialExpiresAt;
        // 体验码剩余天数
        [DataMember(Name = "trialDaysLeft")] public Nullable<int> TrialDaysLeft;
        [DataMember(Name = "expiresAt")] public string ExpiresAt;
    }

    [DataContract]
    internal class ActivateResponse
    {
        /// <summary>
        /// A reply without this key reads as false.
        /// </summary>
        [DataMember(Name = "success")] public bool Success;
        [DataMember(Name = "credential")] public string Credential;
        [DataMember(Name = "license")] public LicenseBlock License;
        [DataMember(Name = "activatedAt")] public string ActivatedAt;
    }

    [DataContract]
    internal class VerifyResponse
    {
        /// <summary>
        /// A reply without this key reads as not valid.
        /// </summary>
        [DataMember(Name = "valid")] public bool Valid;
        [DataMember(Name = "license")] public LicenseBlock License;
    }
}
