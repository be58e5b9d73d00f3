/*
 * Checks a license key against a hash of its option list, an optional machine identity and a
 * protect key, and records the options it grants. Initialize must run before HasValidLicense and
 * the Is…Licensed queries, which only read the set it fills. A key that has no '-' or does not
 * match leaves the set empty, so every query returns false. LastInvocation is a separate
 * timestamp, set only by UpdateLastInvocation.
 */
using System;
using System.Collections.Generic;

namespace ZalriTra.Caldavio.License
{
    /// <summary>
    /// ライセンスの検証
    /// ライセンスキーは「オプション,オプション,...-HEX」の形式で、HEX は CryptHash.Hash(オプション + マシン識別 + プロテクトキー) の16進表記
    /// </summary>
    internal class CaldavioLicense
    {
        private string LicenseKey { get; }
        private string ProtectKey { get; }
        private ISet<LicenseOption> GrantedOptions { get; } = new HashSet<LicenseOption>();
        /// <summary>
        /// Null until UpdateLastInvocation first runs; it holds local time from DateTime.Now.
        /// </summary>
        internal DateTime? LastInvocation { get; private set; }

        internal CaldavioLicense(string licenseKey, string protectKey)
        {
            LicenseKey = licenseKey;
            ProtectKey = protectKey;
        }

        /// <summary>
        /// マシン識別を求め、ダイジェストが一致すればキーのオプションを許可する
        /// </summary>
        /// <param name="bios">BIOS のメーカーとシリアル番号に縛るか</param>
        /// <param name="os">OS のシリアル番号に縛るか</param>
        internal void Initialize(bool bios, bool os)
        {
            // Clearing first means a failed check also drops options that an earlier call granted.
            GrantedOptions.Clear();
            // The last '-' splits the options from the hex digest, so "Base,Skills-<hex>" gives
            // the options "Base,Skills". A null key or one without '-' gives -1 and grants
            // nothing.
            var separator = LicenseKey?.LastIndexOf('-') ?? -1;
            if (separator < 0)
            {
                return;
            }
            var options = LicenseKey.Substring(0, separator);
            var wmi = new Wmi();
            // WMI is queried only when a binding is asked for. Unbound parts use wmi.DontCare
            // instead, so that part of the key matches on any machine.
            if (bios || os)
            {
                wmi.Initialize();
            }
            var machine = (bios ? wmi.BiosManufacturer + wmi.BiosSerialNumber : wmi.DontCare) + (os ? wmi.OsSerialNumber : wmi.DontCare);
            // The hash input uses the option text exactly as it stands in the key, with its commas
            // and order, so the key must have been made with the same bios and os flags.
            var digest = Convert.ToHexString(CryptHash.Hash(options + machine + ProtectKey));
            // ToHexString gives uppercase digits, and OrdinalIgnoreCase also accepts a key written
            // in lowercase hex.
            if (!string.Equals(digest, LicenseKey.Substring(separator + 1), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            foreach (var name in options.Split(','))
            {
                // Names that do not parse as a LicenseOption are skipped, and a repeated name adds
                // nothing to the set.
                if (Enum.TryParse(name, out LicenseOption option))
                {
                    GrantedOptions.Add(option);
                }
            }
        }

        internal void UpdateLastInvocation()
        {
            LastInvocation = DateTime.Now;
        }

        /// <summary>
        /// Options are checked one by one, so a key granting Skills without Base passes
        /// IsSkillsScheduleLicensed but fails this check.
        /// </summary>
        internal bool HasValidLicense() => GrantedOptions.Contains(LicenseOption.Base);

        internal bool IsSkillsScheduleLicensed() => GrantedOptions.Contains(LicenseOption.Skills);

        internal bool IsWorkContentsScheduleLicensed() => GrantedOptions.Contains(LicenseOption.WorkContents);

        internal bool IsSoftLogicLicensed() => GrantedOptions.Contains(LicenseOption.SoftLogic);

        internal bool IsSplitLicensed() => GrantedOptions.Contains(LicenseOption.Split);
    }
}
