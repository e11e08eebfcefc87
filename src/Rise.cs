/*
 * Keeps a 14-day trial and license state encrypted for the current Windows user, checks RSA-signed
 * activation codes tied to a hashed machine identifier, and supplies two-language text for Windows
 * Forms controls and menus. LicenseManager.Refresh loads the state through the store once, checks
 * any stored code with the verifier once, keeps time from running backwards, and saves at most
 * about once a minute unless something forces a save. TryActivate verifies a code before it saves
 * a copy of the state and adopts it. The store writes two identical encrypted copies and resolves
 * them on load. L10n holds one process-wide language and re-applies text to controls and menu
 * items tagged with table keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace Rise
{
    /// <summary>
    /// Each save encrypts JSON with DPAPI in CurrentUser scope and writes the same bytes to
    /// license.dat and license.bak, plus a one-byte license.started marker the first time.
    /// </summary>
    public sealed class ProtectedLicenseStore : ILicenseStore
    {
        /// <summary>
        /// Protect and Unprotect must get these same bytes, so changing them makes existing files
        /// fail with CryptographicException, which Load counts as an unreadable copy.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RiseReminder.CommercialPreview.State.v1");
        private readonly string folder;
        public ProtectedLicenseStore(string directory) { folder = directory; }
        private string FileAt(string name) { return Path.Combine(folder, name); }
        /// <summary>
        /// A missing file throws FileNotFoundException from FileInfo.Length, an IOException, so
        /// Load treats an absent copy like a corrupt one. Copies over 32 KiB are refused before
        /// decryption, and every result passes Validate before it is returned.
        /// </summary>
        private LicenseState Read(string path)
        {
            if (new FileInfo(path).Length > 32768L) throw new InvalidDataException("State is too large.");
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            using (var stream = new MemoryStream(plain))
            {
                var state = (LicenseState)new DataContractJsonSerializer(typeof(LicenseState)).ReadObject(stream);
                state.Validate();
                return state;
            }
        }
        /// <summary>
        /// Only these exception types mark one copy as unreadable so the other copy can be tried.
        /// Any other exception propagates out of Load.
        /// </summary>
        private static bool IsReadFailure(Exception error)
        {
            return error is IOException || error is UnauthorizedAccessException || error is CryptographicException || error is SerializationException || error is ArgumentException;
        }
        /// <summary>
        /// Returns null only when the folder is missing or has no entry matching license*.
        /// license.started also matches that pattern, so after the first save, deleting both data
        /// files makes Load throw instead of returning null, and the caller gets no fresh state.
        /// </summary>
        public LicenseState Load()
        {
            string[] entries;
            try { entries = Directory.GetFileSystemEntries(folder, "license*"); }
            catch (DirectoryNotFoundException)
            {
                // A file sitting at the folder path is reported as an error and not taken for a
                // fresh install.
                if (File.Exists(folder)) throw new IOException("Invalid state folder.");
                return null;
            }
            if (entries.Length == 0) return null;
            LicenseState primary = null;
            LicenseState backup = null;
            try { primary = Read(FileAt("license.dat")); }
            catch (Exception error) { if (!IsReadFailure(error)) throw; }
            try { backup = Read(FileAt("license.bak")); }
            catch (Exception error) { if (!IsReadFailure(error)) throw; }
            if (primary == null && backup == null) throw new InvalidDataException("Existing license state cannot be read. Restore the protected backup or activate a valid license.");
            // With one readable copy, that copy wins even if it is older.
            if (primary == null) return backup;
            if (backup == null) return primary;
            // Both copies come from the same Save, so InstallId and StartedAt must match, and only
            // LastSeen may differ. For example, dat seen at 10:05 and bak at 10:04 returns dat.
            if (primary.InstallId != backup.InstallId || primary.StartedAt != backup.StartedAt) throw new InvalidDataException("Conflicting license state.");
            return primary.LastSeen >= backup.LastSeen ? primary : backup;
        }
        /// <summary>
        /// Writes to a .tmp sibling, flushes it through to disk, then swaps it in with
        /// File.Replace, or File.Move when no target exists yet. A reader sees either the old file
        /// or the new one, never a partial one. FileMode.Create truncates any leftover .tmp from an
        /// earlier interrupted write.
        /// </summary>
        private void AtomicWrite(string name, byte[] bytes)
        {
            string target = FileAt(name);
            string temp = target + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(target)) { File.Replace(temp, target, null); return; }
            File.Move(temp, target);
        }
        /// <summary>
        /// Validate runs first so invalid state is never written. The data copy is written before
        /// the backup, so if the second write throws, the copies differ only in LastSeen and Load
        /// picks the newer one.
        /// </summary>
        public void Save(LicenseState state)
        {
            state.Validate();
            Directory.CreateDirectory(folder);
            // Written once and never rewritten, so it records that state has existed in this
            // folder.
            if (!File.Exists(FileAt("license.started"))) AtomicWrite("license.started", new byte[] { 1 });
            byte[] plain;
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(LicenseState)).WriteObject(stream, state);
                plain = stream.ToArray();
            }
            byte[] protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            AtomicWrite("license.dat", protectedBytes);
            AtomicWrite("license.bak", protectedBytes);
        }
    }
    /// <summary>
    /// Trusted keys are stored by a 64-character lowercase hex SHA-256 of their canonical public
    /// XML. A code is base64 payload, a dot, then a base64 signature over the payload.
    /// </summary>
    public sealed class LicenseVerifier
    {
        /// <summary>
        /// Caps both the length of a whole activation code and the length of each key's XML text.
        /// </summary>
        public const int MaximumCodeLength = 8192;
        public const int MaximumTrustedKeys = 8;
        private readonly Dictionary<string, string> publicKeys;
        public bool Configured { get { return publicKeys.Count != 0; } }
        /// <summary>
        /// A null or empty key gives an empty key set, so Verify reports unconfigured. Any other
        /// value must pass ValidateKeys or the constructor throws.
        /// </summary>
        public LicenseVerifier(string pinnedPublicKey)
        {
            publicKeys = string.IsNullOrEmpty(pinnedPublicKey) ? new Dictionary<string, string>(StringComparer.Ordinal) : ValidateKeys(new[] { pinnedPublicKey });
        }
        private LicenseVerifier(Dictionary<string, string> trustedKeys) { publicKeys = trustedKeys; }
        public static LicenseVerifier FromPublicKeys(string[] pinnedPublicKeys) { return new LicenseVerifier(ValidateKeys(pinnedPublicKeys)); }
        /// <summary>
        /// Accepts 1 to 8 keys. Each is parsed with DTDs and resolvers off and must have exactly
        /// the public RSAKeyValue shape. It must load as a public-only key of 2048 to 4096 bits. It
        /// is then re-serialised, so two texts of the same key, for example with different
        /// whitespace, get the same id and are rejected as duplicates.
        /// </summary>
        private static Dictionary<string, string> ValidateKeys(string[] keys)
        {
            if (keys == null || keys.Length < 1 || keys.Length > MaximumTrustedKeys) throw new ArgumentException("Expected 1..8 pinned public keys.", "keys");
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string key in keys)
            {
                if (string.IsNullOrEmpty(key) || key.Length > MaximumCodeLength) throw new ArgumentException("Invalid public key.", "keys");
                var document = new XmlDocument { XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(new StringReader(key), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    document.Load(reader);
                XmlElement root = document.DocumentElement;
                // Private-key XML carries extra elements such as D, P and Q, so requiring exactly
                // Modulus then Exponent rejects it before it reaches the RSA provider.
                if (root == null || root.Name != "RSAKeyValue" || root.Attributes.Count != 0 || root.ChildNodes.Count != 2 || root.ChildNodes[0].Name != "Modulus" || root.ChildNodes[1].Name != "Exponent")
                    throw new ArgumentException("Expected public-only RSA XML.", "keys");
                foreach (XmlNode component in root.ChildNodes)
                {
                    if (component.Attributes == null || component.Attributes.Count != 0 || component.ChildNodes.Count != 1 || component.FirstChild.NodeType != XmlNodeType.Text)
                        throw new ArgumentException("Invalid public RSA component.", "keys");
                }
                string canonical;
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(key);
                    if (!rsa.PublicOnly || rsa.KeySize < 2048 || rsa.KeySize > 4096) throw new ArgumentException("Expected a public 2048..4096 bit RSA key.", "keys");
                    canonical = rsa.ToXmlString(false);
                }
                string id;
                using (SHA256 sha = SHA256.Create())
                    id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical))).Replace("-", "").ToLowerInvariant();
                if (result.ContainsKey(id)) throw new ArgumentException("Duplicate public key identity.", "keys");
                result.Add(id, canonical);
            }
            return result;
        }
        /// <summary>
        /// A field passes only with 1 to 128 ASCII letters, digits, '-' or '_'. An empty field,
        /// such as the one a trailing newline creates, fails.
        /// </summary>
        private static bool SafeField(string field)
        {
            if (string.IsNullOrEmpty(field) || field.Length > 128) return false;
            foreach (char c in field)
            {
                bool allowed = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_';
                if (!allowed) return false;
            }
            return true;
        }
        /// <summary>
        /// Uppercase hex fails here, matching the lowercase ids ValidateKeys produces.
        /// </summary>
        private static bool IsKeyId(string id)
        {
            if (id.Length != 64) return false;
            foreach (char c in id)
            {
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }
        /// <summary>
        /// Uses a temporary provider that is not persisted in the key container. VerifyData on
        /// RSACryptoServiceProvider checks a PKCS#1 v1.5 signature over a SHA-256 hash of the
        /// payload.
        /// </summary>
        private static bool VerifySignature(string key, byte[] payload, byte[] signature)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key);
                return rsa.VerifyData(payload, (object)CryptoConfig.MapNameToOID("SHA256"), signature);
            }
        }
        /// <summary>
        /// error stays "invalid" for every format or signature failure, becomes "unconfigured" when
        /// no keys exist, and becomes null only on success.
        /// </summary>
        public bool Verify(string code, string deviceId, out string error)
        {
            error = "invalid";
            if (!Configured) { error = "unconfigured"; return false; }
            if (string.IsNullOrWhiteSpace(code) || code.Length > MaximumCodeLength) return false;
            try
            {
                string[] parts = code.Trim().Split('.');
                // The encoded length limits apply before decoding. 2048 base64 characters decode
                // to at most 1536 bytes, which the payload limit then cuts to 1024.
                if (parts.Length != 2 || parts[0].Length > 2048 || parts[1].Length > 1024) return false;
                byte[] payload = Convert.FromBase64String(parts[0]);
                byte[] signature = Convert.FromBase64String(parts[1]);
                // An RSA signature is as long as the modulus, so 256 to 512 bytes matches the
                // 2048- to 4096-bit keys ValidateKeys allows.
                if (payload.Length > 1024 || signature.Length < 256 || signature.Length > 512) return false;
                // The strict decoder throws on invalid UTF-8. That exception derives from
                // ArgumentException, so it is caught below and treated as invalid.
                string[] fields = new UTF8Encoding(false, true).GetString(payload).Split('\n');
                // RISE2 has six fields: tag, product, "1", key id, device id and a last field.
                // RISE1 has five, with no key id, so the device id moves to index 3.
                bool keyed = fields.Length == 6 && fields[0] == "RISE2";
                if (!keyed && (fields.Length != 5 || fields[0] != "RISE1")) return false;
                if (fields[1] != "RiseReminder" || fields[2] != "1" || fields[keyed ? 4 : 3] != deviceId) return false;
                if (keyed && !IsKeyId(fields[3])) return false;
                foreach (string field in fields) if (!SafeField(field)) return false;
                if (keyed)
                {
                    string key;
                    // A keyed code is checked only against the key its id names. An unknown id
                    // fails without trying the other keys.
                    if (!publicKeys.TryGetValue(fields[3], out key) || !VerifySignature(key, payload, signature)) return false;
                    error = null;
                    return true;
                }
                // An unkeyed code is tried against every trusted key in turn, and the first valid
                // signature accepts it.
                foreach (string key in publicKeys.Values)
                {
                    if (VerifySignature(key, payload, signature)) { error = null; return true; }
                }
                return false;
            }
            catch (FormatException) { return false; }
            catch (CryptographicException) { return false; }
            catch (ArgumentException) { return false; }
            catch (XmlException) { return false; }
        }
    }
    /// <summary>
    /// Turns stored state and the clock into a LicenseSnapshot. Current reads StorageError until
    /// Refresh or TryActivate runs.
    /// </summary>
    public sealed class LicenseManager
    {
        private const string UnconfiguredPreviewKey = null;
        private readonly ILicenseClock clock;
        private readonly ILicenseStore store;
        private readonly LicenseVerifier verifier;
        private LicenseState state;
        /// <summary>
        /// loaded makes the store load happen once per instance, and loadFailed keeps StorageError
        /// sticky until a successful TryActivate clears it.
        /// </summary>
        private bool loaded;
        private bool loadFailed;
        /// <summary>
        /// Set for a new state or after a failed save, so the next Refresh saves even inside the
        /// one-minute throttle.
        /// </summary>
        private bool needsSave;
        /// <summary>
        /// These cache the verification of the stored code, so signature checks run once and not on
        /// every Refresh.
        /// </summary>
        private bool grantChecked;
        private bool grantValid;
        /// <summary>
        /// The LastSeen value at the last successful load or save, used to decide when another save
        /// is due.
        /// </summary>
        private DateTimeOffset persistedAt;
        public string DeviceId { get; private set; }
        public string InstallId { get { return state != null ? state.InstallId : ""; } }
        public bool ActivationAvailable { get { return verifier.Configured; } }
        public LicenseSnapshot Current { get; private set; }
        public LicenseManager(ILicenseClock clock, ILicenseStore store, LicenseVerifier verifier, string deviceId)
        {
            this.clock = clock;
            this.store = store;
            this.verifier = verifier;
            DeviceId = deviceId;
            Current = new LicenseSnapshot { Status = LicenseStatus.StorageError };
        }
        /// <summary>
        /// The device id is the lowercase hex SHA-256 of a fixed prefix plus the registry
        /// MachineGuid, or the machine name when that is unavailable. That gives 64 characters,
        /// which fits the device field of a code.
        /// </summary>
        public static LicenseManager CreateDefault()
        {
            string machine;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                machine = key == null ? Environment.MachineName : Convert.ToString(key.GetValue("MachineGuid", Environment.MachineName));
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes("RiseReminder:v1:" + machine));
            string deviceId = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            return new LicenseManager(new SystemLicenseClock(), new ProtectedLicenseStore(AppIdentity.DataFolder), LicenseVerifier.FromPublicKeys(ProductionTrust.PublicKeys), deviceId);
        }
        /// <summary>
        /// EndsAt is StartedAt plus 14 days, and Remaining stops at zero. For example, 9.5 days
        /// after the start, Remaining is 4.5 days. Each call also replaces Current.
        /// </summary>
        private LicenseSnapshot Snapshot(LicenseStatus status, DateTimeOffset now)
        {
            var snapshot = new LicenseSnapshot { Status = status };
            if (state != null)
            {
                snapshot.EndsAt = state.StartedAt.AddDays(14d);
                snapshot.Remaining = snapshot.EndsAt > now ? snapshot.EndsAt - now : TimeSpan.Zero;
            }
            Current = snapshot;
            return snapshot;
        }
        public LicenseSnapshot Refresh()
        {
            DateTimeOffset now = clock.UtcNow.ToUniversalTime();
            if (!loaded)
            {
                loaded = true;
                try
                {
                    state = store.Load();
                    if (state != null)
                    {
                        // Validate runs again so a store implementation that skips it still cannot
                        // hand over invalid state.
                        state.Validate();
                        persistedAt = state.LastSeen;
                    }
                    else
                    {
                        // First run: the trial starts now under a new 32-character install id, and
                        // needsSave forces the first write.
                        state = new LicenseState { StartedAt = now, LastSeen = now, InstallId = Guid.NewGuid().ToString("N") };
                        needsSave = true;
                    }
                }
                catch
                {
                    loadFailed = true;
                    state = null;
                }
            }
            if (loadFailed) return Snapshot(LicenseStatus.StorageError, now);
            bool licensed = !string.IsNullOrEmpty(state.LicenseCode);
            if (licensed && !grantChecked)
            {
                string error;
                grantValid = verifier.Verify(state.LicenseCode, DeviceId, out error);
                grantChecked = true;
            }
            if (licensed && !grantValid) return Snapshot(LicenseStatus.InvalidLicense, now);
            // An unlicensed clock more than five minutes behind LastSeen yields ClockChanged,
            // computed at LastSeen. With LastSeen at 12:00, a clock reading 11:54 triggers it,
            // while 11:57 is clamped to 12:00 on the next line.
            if (!licensed && now < state.LastSeen.AddMinutes(-5d)) return Snapshot(LicenseStatus.ClockChanged, state.LastSeen);
            // Time never goes backwards for trial purposes, so small rewinds cannot add trial
            // time.
            if (now < state.LastSeen) now = state.LastSeen;
            if (now > state.LastSeen) state.LastSeen = now;
            DateTimeOffset trialEnd = state.StartedAt.AddDays(14d);
            bool expired = !licensed && now >= trialEnd;
            // The first Refresh at or after expiry saves once even within the throttle, so the
            // stored LastSeen reaches the trial end.
            bool expiryUnsaved = expired && persistedAt < trialEnd;
            // Throttles writes. With persistedAt at 10:00:00, a Refresh at 10:00:40 does not save,
            // but one at 10:01:00 does.
            if (needsSave || state.LastSeen - persistedAt >= TimeSpan.FromMinutes(1d) || expiryUnsaved)
            {
                try
                {
                    store.Save(state);
                    persistedAt = state.LastSeen;
                    needsSave = false;
                }
                catch
                {
                    // Keeps the save pending so the next Refresh retries it.
                    needsSave = true;
                    return Snapshot(LicenseStatus.StorageError, now);
                }
            }
            // A valid license outranks expiry, and a trial past its end reports Expired.
            return Snapshot(licensed ? LicenseStatus.Activated : expired ? LicenseStatus.Expired : LicenseStatus.Trial, now);
        }
        /// <summary>
        /// Bad codes are rejected before storage is touched. Refresh loads the state, and the copy
        /// keeps in-memory state unchanged if the save fails. When loading failed, a new state is
        /// created and replaces the unreadable one on save.
        /// </summary>
        public bool TryActivate(string code, out string error)
        {
            if (!verifier.Verify(code, DeviceId, out error)) return false;
            Refresh();
            DateTimeOffset now = clock.UtcNow.ToUniversalTime();
            LicenseState next = state == null ? new LicenseState { StartedAt = now, LastSeen = now, InstallId = Guid.NewGuid().ToString("N") } : state.Copy();
            // Stored trimmed, and Verify trims too, so the stored code verifies the same way on
            // later runs.
            next.LicenseCode = code.Trim();
            if (now > next.LastSeen) next.LastSeen = now;
            try
            {
                store.Save(next);
            }
            catch
            {
                needsSave = true;
                Snapshot(LicenseStatus.StorageError, now);
                error = "storage";
                return false;
            }
            // Only after the save succeeds is the copy adopted, any load failure cleared, and the
            // grant cached as valid, so Refresh skips re-verification.
            state = next;
            loaded = true;
            loadFailed = false;
            needsSave = false;
            grantChecked = true;
            grantValid = true;
            persistedAt = next.LastSeen;
            Snapshot(LicenseStatus.Activated, now);
            error = null;
            return true;
        }
    }
    /// <summary>
    /// Text is looked up by key in a table of Chinese and English pairs, and controls and menu
    /// items keep their key so text can be re-applied after Language changes.
    /// </summary>
    internal static class L10n
    {
        /// <summary>
        /// Process-wide and shared by every window. It is set from the UI culture at type
        /// initialisation.
        /// </summary>
        public static string Language = DefaultLanguage;
        /// <summary>
        /// Each entry holds the Chinese text first and the English text second. Entries with {0}
        /// are meant for F.
        /// </summary>
        private static readonly Dictionary<string, string[]> Values =
            new Dictionary<string, string[]> {
            {"app",new[]{"起身一下","Rise"}},{"window",new[]{"起身一下","Rise"}},
            {"commercialPreview",new[]{" · 商业预览版"," · Commercial preview"}},
            {"trialActivation",new[]{"试用与激活","Trial & activation"}},
            {"activationHint",new[]{"在「更多设置 → 试用与激活」中查看详情","See More settings → Trial & activation"}},
            {"tagline",new[]{"专注一会，活动一下。","A little movement. A better rhythm."}},
            {"timing",new[]{"节奏设置","Your rhythm"}},{"timingHint",new[]{"按你的习惯，安排工作与休息。","Set a pace that works for you."}},
            {"work",new[]{"办公时长","Focus time"}},{"rest",new[]{"休息时长","Break time"}},
            {"idle",new[]{"多久没动电脑算休息完成","Time away to count as a break"}},
            {"minutes",new[]{"分钟","min"}},{"moreSettings",new[]{"更多设置","More settings"}},
            {"expandSettings",new[]{"展开更多设置","Expand more settings"}},{"collapseSettings",new[]{"收起更多设置","Collapse more settings"}},
            {"idleExplanation",new[]{"键盘、鼠标都没动满 {0} 分钟，就算休息完成；\n提醒自动收起，回来操作时重新计时。","No keyboard or mouse use for {0} min counts as a break.\nReminders close; using the computer starts a fresh timer."}},
            {"workRange",new[]{"分钟 · 1–180","min · 1–180"}},{"range",new[]{"分钟 · 1–60","min · 1–60"}},
            {"preferences",new[]{"偏好设置","Preferences"}},{"settings",new[]{"设置","Settings"}},
            {"back",new[]{"返回","Back"}},{"more",new[]{"更多","More"}},
            {"language",new[]{"语言","Language"}},{"reset",new[]{"会议后重新计时","Fresh start after meetings"}},
            {"resetHint",new[]{"关闭后继续会议前剩余时间","Turn off to resume the remaining time."}},
            {"startup",new[]{"开机自动启动","Launch at sign-in"}},{"startupHint",new[]{"登录 Windows 后在托盘运行","Run quietly in the Windows tray."}},
            {"sound",new[]{"播放提示音","Reminder sound"}},{"soundHint",new[]{"活动提醒出现时播放一次","Play a sound when a reminder appears."}},
            {"widget",new[]{"悬浮倒计时","Floating timer"}},{"widgetHint",new[]{"仅显示数字，会议期间自动隐藏","Numbers only. Hidden during meetings."}},
            {"autoAway",new[]{"没动电脑时，自动算作休息","Count time away as a break"}},
            {"autoAwayHint",new[]{"键盘、鼠标连续没动满设定时长，就算休息完成并收起提醒；回来操作时重新计时。阅读时也可能触发。","Enough time without keyboard or mouse use completes a break and closes reminders. Using the computer starts a fresh timer. Reading may also count as a break."}},
            {"save",new[]{"保存设置","Save settings"}},
            {"saved",new[]{"已保存，新的办公计时已开始","Saved. A fresh focus timer has started."}},
            {"savedPaused",new[]{"设置已保存；计时与提醒仍暂停","Settings saved. Timers and reminders remain paused."}},
            {"savedDue",new[]{"已保存，当前提醒仍等待处理","Saved. Your reminder still needs attention."}},
            {"savedActive",new[]{"已保存，当前会议或休息继续","Saved. Your current session continues."}},
            {"saveError",new[]{"保存未完成，请重试。","Settings could not be saved. Please try again."}},
            {"prefError",new[]{"偏好未保存，请重试。","Preferences could not be saved. Please retry."}},
            {"loadError",new[]{"无法读取设置，已使用默认值。","Could not load settings. Defaults are in use."}},
            {"invalid",new[]{"请输入有效范围内的整数。","Enter a whole number within the shown range."}},
            {"invalidDuration",new[]{"请输入 1–{0} 之间的整数。","Enter a whole number from 1 to {0}."}},
            {"footer",new[]{"关闭窗口后继续运行 · 右键托盘可退出","Closing this window keeps Rise in the tray."}},
            {"breakNow",new[]{"现在休息","Take a break"}},{"meeting",new[]{"会议模式","Meeting mode"}},
            {"endMeeting",new[]{"结束会议","End meeting"}},{"restart",new[]{"重新计时","Restart timer"}},
            {"preview",new[]{"预览提醒","Preview reminder"}},{"open",new[]{"打开主窗口","Open Rise"}},
            {"exit",new[]{"退出","Quit Rise"}},{"showWidget",new[]{"显示悬浮倒计时","Show floating timer"}},
            {"hideWidget",new[]{"收起悬浮窗","Hide floating timer"}},
            {"pause30",new[]{"暂停 30 分钟","Pause for 30 minutes"}},{"pause60",new[]{"暂停 1 小时","Pause for 1 hour"}},
            {"pauseManual",new[]{"开会 / 投屏，直到手动结束","Meeting / sharing — until I resume"}},
            {"meetingHint",new[]{"投屏请选“直到手动结束”","Sharing your screen? Resume manually."}},
            {"focusing",new[]{"办公中","Focusing"}},{"focusNote",new[]{"距离下一次活动提醒","Until your next movement break"}},
            {"resting",new[]{"休息中","On a break"}},
            {"restNote",new[]{"走动一下，放松肩膀和眼睛","Move a little. Rest your shoulders and eyes."}},
            {"meetingState",new[]{"会议中","In a meeting"}},
            {"meetingManualNote",new[]{"提醒已暂停，手动结束后恢复","Reminders paused until you end the meeting."}},
            {"meetingTimedNote",new[]{"到期后自动恢复提醒与悬浮窗","Timer and widget resume when the pause ends."}},
            {"paused",new[]{"已暂停","Paused"}},{"away",new[]{"等待回来","Waiting for you"}},
            {"awayNote",new[]{"检测到离开或锁屏，回来重新计时","Idle or locked. A fresh timer starts on return."}},
            {"due",new[]{"该活动一下了","Time to move"}},{"dueNote",new[]{"提醒将保留，直到你手动处理","Your reminder stays until you respond."}},
            {"dueNoteAway",new[]{"提醒待处理；连续 {0} 分钟没动电脑也算休息","Respond, or take a {0}-min break away from the computer."}},
            {"reminderWindow",new[]{"起身一下 · 活动提醒","Rise · Movement reminder"}},
            {"widgetWindow",new[]{"起身一下 · 悬浮倒计时","Rise · Floating timer"}},
            {"reminderTitle",new[]{"起来，舒展一下","Time for a little stretch"}},
            {"reminderBody",new[]{"站起来走几步，喝口水，放松肩膀。","Stand up, take a few steps, and relax your shoulders."}},
            {"startBreak",new[]{"休息 {0} 分钟","Take a {0}-min break"}},
            {"snooze",new[]{"稍后 5 分钟","In 5 minutes"}},
            {"closeReminder",new[]{"关闭，5 分钟后提醒","Close and remind me in 5 minutes"}},
            {"meetingLink",new[]{"正在开会？暂停 30 分钟","In a meeting? Pause for 30 min"}},
            {"closeHint",new[]{"关闭后，5 分钟后再次提醒","Closing snoozes the reminder for 5 minutes."}},
            {"decrease",new[]{"减少","Decrease"}},{"increase",new[]{"增加","Increase"}}
        };
        /// <summary>
        /// Any Chinese UI culture selects "zh", and every other culture selects "en".
        /// </summary>
        public static string DefaultLanguage { get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? "zh" : "en"; } }
        public static string Normalize(string language) { return language == "zh" || language == "en" ? language : DefaultLanguage; }
        /// <summary>
        /// Any Language other than "en" selects the Chinese entry. An unknown key throws
        /// KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public static string T(string key) { return Values[key][Language == "en" ? 1 : 0]; }
        public static string F(string key, params object[] args) { return string.Format(T(key), args); }
        /// <summary>
        /// The "i18n:" prefix in Tag is what Apply looks for later. AccessibleName is kept equal to
        /// the visible text.
        /// </summary>
        public static void Bind(Control control, string key) { control.Tag = "i18n:" + key; control.Text = T(key); control.AccessibleName = T(key); }
        /// <summary>
        /// Walks the whole control tree depth-first and skips the five-character prefix to recover
        /// the key.
        /// </summary>
        public static void Apply(Control root)
        {
            var tag = root.Tag as string;
            if (tag != null && tag.StartsWith("i18n:")) { var text = T(tag.Substring(5)); root.Text = text; root.AccessibleName = text; }
            foreach (Control child in root.Controls) Apply(child);
        }
        /// <summary>
        /// Unlike Bind, the menu Tag holds the bare key with no prefix.
        /// </summary>
        public static ToolStripMenuItem Item(string key, EventHandler click)
        {
            return new ToolStripMenuItem(T(key), null, click) { Tag = key };
        }
        /// <summary>
        /// Every string Tag is treated as a table key, and nested drop-down menus are handled
        /// recursively.
        /// </summary>
        public static void ApplyMenu(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                if (item.Tag is string) item.Text = T((string)item.Tag);
                var menu = item as ToolStripMenuItem;
                if (menu != null) ApplyMenu(menu.DropDownItems);
            }
        }
    }
}
