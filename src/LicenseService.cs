/*
 * Keeps the local license record and decides whether it still permits use. Init loads the JSON
 * record, pins its machine fingerprint and starts a timer that re-verifies every VerifyPeriod.
 * ActivateAsync and ActivateOffline build new records, and VerifyWithOutcomeAsync refreshes online
 * ones from the server. All three save through Store, which writes the file, replaces _current and
 * re-pins the fingerprint. EffectiveToday, DaysLeft and IsExpiredBlocked derive expiry from the
 * record's dates and its last server-confirmed date, while Deactivate deletes the file and clears
 * the shared state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System.Threading;
using System.Threading.Tasks;

namespace ZalleVel
{
    [DataContract]
    public class LicenseInfo
    {
        /// <summary>
        /// LicenseInfo is the record persisted in license.json; DataMember Order fixes the order of
        /// the serialized fields.
        /// </summary>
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

    [DataContract]
    internal class LicenseBlock
    {
        /// <summary>
        /// LicenseBlock is the license part of server replies, mapped by JSON key names; Apply
        /// copies its fields onto a LicenseInfo.
        /// </summary>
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
        /// ActivateAsync accepts this reply only when Success is true and License is present.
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
        /// A false or missing Valid is treated by VerifyWithOutcomeAsync as server-side revocation.
        /// </summary>
        [DataMember(Name = "valid")] public bool Valid;
        [DataMember(Name = "license")] public LicenseBlock License;
    }

    /// <summary>ABN:Verify 的结论（LISP 拿到的是其数值）。</summary>
    public enum VerifyOutcome
    {
        Valid = 0,
        Refused = 1,
        /// <summary>
        /// Unreachable leaves _revoked unchanged, so a network failure alone does not lock use.
        /// </summary>
        Unreachable = 2,
    }

    /// <summary>
    /// 本机授权：记录存于 LocalApplicationData\阿滨工具箱\license.json（与离线 nonce 同目录），
    /// 启动时载入并钉定其指纹，之后定时向服务器校验。
    /// </summary>
    public static class LicenseService
    {
        /// <summary>在线授权多少天没有得到服务器确认即锁定。</summary>
        public const int OnlineGraceDays = 7;
        /// <summary>定时校验的间隔。</summary>
        private static readonly TimeSpan VerifyPeriod = TimeSpan.FromHours(4);

        /// <summary>
        /// Replaced as a whole object by Init, Store and Deactivate; getters copy it into a local
        /// first so each one reads a single consistent record.
        /// </summary>
        private static volatile LicenseInfo _current;
        /// <summary>
        /// Set by a 4xx reply or an invalid verify result, cleared only by a successful online
        /// verify or Deactivate; CmdVault checks it before anything else.
        /// </summary>
        private static volatile bool _revoked;
        private static volatile string _lastVerifyError;
        /// <summary>
        /// Fires immediately and then every VerifyPeriod; Init creates it at most once until
        /// Shutdown clears it.
        /// </summary>
        private static Timer _timer;

        private static string LicensePath
        {
            get
            {
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "阿滨工具箱"), "license.json");
            }
        }

        public static LicenseInfo CurrentLicense { get { return _current; } }
        public static bool Revoked { get { return _revoked; } }
        public static string LastVerifyError { get { return _lastVerifyError; } }

        public static void Init()
        {
            try
            {
                // A missing file leaves _current unchanged, while a read or parse error sets it to
                // null.
                if (File.Exists(LicensePath))
                    _current = ElrinoHttp.Deserialize<LicenseInfo>(File.ReadAllText(LicensePath, Encoding.UTF8));
            }
            catch { _current = null; }
            if (_current != null) MachineIdentity.Pin(_current.MachineFingerprint);
            if (_timer == null)
            {
                _timer = new Timer(delegate
                {
                    // The callback blocks its pool thread on the async verify and ignores any
                    // exception; it does nothing while no license is loaded.
                    if (_current != null) { try { VerifyWithOutcomeAsync().Wait(); } catch { } }
                }, null, TimeSpan.Zero, VerifyPeriod);
            }
        }

        public static void Shutdown()
        {
            // Clearing _timer before disposing lets a later Init create a fresh timer.
            Timer t = _timer;
            _timer = null;
            if (t != null) t.Dispose();
        }

        /// <summary>今天；服务器给过更晚的日期时取那一天（把时钟往回拨不会延长授权）。</summary>
        public static DateTime EffectiveToday
        {
            get
            {
                DateTime today = DateTime.Today;
                LicenseInfo fx = _current;
                DateTime server;
                // If the clock is set two days behind the last server date, the server date is
                // used, so DaysLeft does not grow.
                if (fx != null && TryDate(fx.LastServerDate, out server) && server > today) return server;
                return today;
            }
        }

        /// <summary>到期日：ExpiresAt，其次 TrialExpiresAt；没有则 null。</summary>
        private static DateTime? ExpireDate
        {
            get
            {
                LicenseInfo fx = _current;
                if (fx == null) return null;
                DateTime d;
                // ExpiresAt wins when it parses; TrialExpiresAt is used only when ExpiresAt is
                // missing or unparsable.
                if (TryDate(fx.ExpiresAt, out d) || TryDate(fx.TrialExpiresAt, out d)) return d;
                return null;
            }
        }

        public static int? DaysLeft
        {
            get
            {
                DateTime? exp = ExpireDate;
                if (!exp.HasValue) return null;
                // TimeSpan.Days counts whole days, so expiry on the effective today gives 0 and
                // the day after gives -1, which IsExpiredBlocked treats as blocked.
                return (exp.Value - EffectiveToday).Days;
            }
        }

        public static string ExpireYmd
        {
            get
            {
                DateTime? exp = ExpireDate;
                return exp.HasValue ? exp.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : null;
            }
        }

        public static bool IsExpiredBlocked
        {
            get
            {
                LicenseInfo fx = _current;
                if (fx == null) return false;
                int? d = DaysLeft;
                if (fx.TrialExpired || (d.HasValue && d.Value < 0)) return true;
                DateTime server;
                // Online records lock once more than OnlineGraceDays have passed since the last
                // server-confirmed date, measured by the local clock: 8 days blocks and 7 does
                // not; a record without LastServerDate never locks this way.
                return fx.Type != "offline" && TryDate(fx.LastServerDate, out server)
                    && (DateTime.Today - server).Days > OnlineGraceDays;
            }
        }

        public static async Task<string> ActivateAsync(string code, string wechat, string bindType)
        {
            // The same fingerprint is sent, stored and pinned, so later verify calls present the
            // value the server bound.
            string fp = MachineIdentity.Current;
            ActivateResponse r;
            try
            {
                r = await ElrinoHttp.PostJsonAsync<ActivateResponse>("/license/activate",
                    new { code = code, fingerprint = fp, wechat = wechat, bindType = bindType }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return "激活失败：" + ex.Message;
            }
            if (r == null || !r.Success || r.License == null) return "激活失败：服务端响应异常。";
            LicenseInfo fx = new LicenseInfo();
            // When the server omits the code, the code the user typed is kept.
            fx.Code = r.License.Code ?? code;
            fx.Credential = r.Credential;
            fx.MachineFingerprint = fp;
            fx.ActivatedAt = r.ActivatedAt;
            Apply(fx, r.License);
            // Activation counts as a server confirmation, so the grace period starts from today.
            fx.LastServerDate = Ymd(DateTime.Today);
            Store(fx);
            return "激活成功：L" + fx.PermissionLevel.ToString() + "（" + fx.Code + "）";
        }

        public static string ActivateOffline(string code)
        {
            OfflineLicense.OfflineCode oc;
            string err = OfflineLicense.TryActivate(code, out oc);
            if (err != null) return err;
            // 回退检测：用过、但不是最近一次的码不能再用
            System.Collections.Generic.List<string> used = OfflineLicense.ReadNonces();
            // A nonce seen before is accepted only if it is the last one recorded, so re-entering
            // the current code works but an older code is refused.
            if (used.Contains(oc.Nonce) && used[used.Count - 1] != oc.Nonce)
                return "该离线授权码已被更新的授权码取代，不能再次使用。";
            OfflineLicense.RecordNonce(oc.Nonce);
            LicenseInfo fx = new LicenseInfo();
            fx.Code = oc.Raw;
            fx.Type = "offline";
            fx.PermissionLevel = oc.Level;
            fx.MachineFingerprint = MachineIdentity.Current;
            fx.ActivatedAt = Ymd(DateTime.Today);
            fx.ExpiresAt = Ymd(oc.ExpiresOn);
            Store(fx);
            return "离线激活成功：L" + oc.Level.ToString() + "，有效期至 " + fx.ExpiresAt + "。";
        }

        public static async Task<VerifyOutcome> VerifyWithOutcomeAsync()
        {
            LicenseInfo fx = _current;
            if (fx == null)
            {
                _lastVerifyError = "未激活";
                return VerifyOutcome.Refused;
            }
            // Offline records are never sent to the server; the outcome depends only on the local
            // dates.
            if (fx.Type == "offline")
            {
                bool expired = IsExpiredBlocked;
                _lastVerifyError = expired ? "离线授权已到期" : null;
                return expired ? VerifyOutcome.Refused : VerifyOutcome.Valid;
            }
            VerifyResponse r;
            try
            {
                r = await ElrinoHttp.PostJsonAsync<VerifyResponse>("/license/verify",
                    new { code = fx.Code, credential = fx.Credential, fingerprint = fx.MachineFingerprint }).ConfigureAwait(false);
            }
            catch (ElrinoHttpException ex) when (ex.HttpStatus >= 400 && ex.HttpStatus < 500)
            {
                _revoked = true;
                _lastVerifyError = ex.Message;
                return VerifyOutcome.Refused;
            }
            catch (Exception ex)
            {
                _lastVerifyError = "无法连接授权服务器：" + ex.Message;
                return VerifyOutcome.Unreachable;
            }
            if (r == null || !r.Valid)
            {
                _revoked = true;
                _lastVerifyError = "授权已被服务端停用";
                return VerifyOutcome.Refused;
            }
            // Server fields overwrite the same object _current already points to; Store then
            // persists it and re-pins, and revocation is cleared.
            if (r.License != null) Apply(fx, r.License);
            fx.LastServerDate = Ymd(DateTime.Today);
            Store(fx);
            _revoked = false;
            _lastVerifyError = null;
            return VerifyOutcome.Valid;
        }

        public static void Deactivate()
        {
            // A failed delete is ignored; the in-memory state is still cleared and the fingerprint
            // unpinned.
            try { File.Delete(LicensePath); } catch { }
            _current = null;
            _revoked = false;
            _lastVerifyError = null;
            MachineIdentity.Unpin();
        }

        private static void Apply(LicenseInfo fx, LicenseBlock b)
        {
            fx.Type = b.Type;
            fx.PermissionLevel = b.PermissionLevel;
            fx.ExpiresAt = b.ExpiresAt;
            fx.TrialExpired = b.TrialExpired;
            fx.TrialExpiresAt = b.TrialExpiresAt;
            fx.TrialDaysLeft = b.TrialDaysLeft;
        }

        private static void Store(LicenseInfo fx)
        {
            // Creates the folder on first save; UTF8Encoding(false) writes the file without a
            // byte-order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(LicensePath));
            File.WriteAllText(LicensePath, ElrinoHttp.Serialize(fx), new UTF8Encoding(false));
            _current = fx;
            MachineIdentity.Pin(fx.MachineFingerprint);
        }

        /// <summary>日期字段形如 yyyy-MM-dd…，只看前 10 位。</summary>
        private static bool TryDate(string s, out DateTime d)
        {
            d = DateTime.MinValue;
            // Only the first 10 characters are parsed, so a value with a time part still yields
            // its date; shorter or differently shaped values return false with DateTime.MinValue.
            return s != null && s.Length >= 10 && DateTime.TryParseExact(s.Substring(0, 10), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        private static string Ymd(DateTime d)
        {
            // Produces the same yyyy-MM-dd shape that TryDate reads, using the invariant culture
            // so stored dates do not depend on locale.
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
