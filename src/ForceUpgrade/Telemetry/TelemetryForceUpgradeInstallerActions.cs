/*
 * Each member of this flags enum owns one distinct bit, from bit 0 to bit 40, so any set of steps
 * and outcomes fits in one ulong combined with |. Bits 41 to 63 are still free for new members.
 */
using System;

namespace ForceUpgrade.Telemetry
{
    /// <summary>
    /// One bit for each step or outcome of a force upgrade run; the set is sent as a ulong.
    /// </summary>
    [Flags]
    public enum TelemetryForceUpgradeInstallerActions : ulong
    {
        /// <summary>
        /// Zero sets no bit, and Enum.HasFlag(None) is true for every value, so membership is
        /// tested with (value &amp; flag) != 0 on a real flag.
        /// </summary>
        None = 0,
        /// <summary>
        /// The 1UL operand matters. With an int 1, the shift count is masked to five bits, so 1
        /// &lt;&lt; 32 gives 1, and 1 &lt;&lt; 31 gives a negative number.
        /// </summary>
        MutexAcquired = 1UL << 0,
        ForceUpgradeAlreadyRunningTimeout = 1UL << 1,
        ForceUpgradeAlreadyRunningException = 1UL << 2,
        FoundRunningInstallersBefore = 1UL << 3,
        FoundRunningInstallersDuring = 1UL << 4,
        KillProcessFailedBefore = 1UL << 5,
        KillProcessFailedDuring = 1UL << 6,
        KillProcessFailedBeforeOther = 1UL << 7,
        KillProcessFailedDuringOther = 1UL << 8,
        KillProcessPartialBefore = 1UL << 9,
        KillProcessPartialDuring = 1UL << 10,
        KillProcessCompleteBefore = 1UL << 11,
        KillProcessCompleteDuring = 1UL << 12,
        /// <summary>
        /// The attempt and its outcome are separate bits, so both can be set in one value. For
        /// example, UpgradeCodeLookupUninstall | UpgradeCodeLookupUninstallSucceeded is 0x2000 |
        /// 0x8000 = 0xA000.
        /// </summary>
        UpgradeCodeLookupUninstall = 1UL << 13,
        UpgradeCodeLookupUninstallFailed = 1UL << 14,
        UpgradeCodeLookupUninstallSucceeded = 1UL << 15,
        UpgradeCodeSearchUninstall = 1UL << 16,
        UpgradeCodeSearchUninstallFailed = 1UL << 17,
        UpgradeCodeSearchUninstallSucceeded = 1UL << 18,
        DisplayNameSearchUninstall = 1UL << 19,
        DisplayNameSearchUninstallFailed = 1UL << 20,
        DisplayNameSearchUninstallSucceeded = 1UL << 21,
        OrphanDisplayNameSearchUninstall = 1UL << 22,
        OrphanDisplayNameSearchUninstallFailed = 1UL << 23,
        OrphanDisplayNameSearchUninstallSucceeded = 1UL << 24,
        DependentOrphanDisplayNameSearchUninstall = 1UL << 25,
        DependentOrphanDisplayNameSearchUninstallFailed = 1UL << 26,
        DependentOrphanDisplayNameSearchUninstallSucceeded = 1UL << 27,
        InstallCleanupFailure = 1UL << 28,
        UninstallServiceSuccess = 1UL << 29,
        UninstallServiceFailure = 1UL << 30,
        UninstallUpdateServiceSuccess = 1UL << 31,
        UninstallUpdateServiceFailure = 1UL << 32,
        UninstallServicesFailure = 1UL << 33,
        ProgramFilesDirExists = 1UL << 34,
        OldProgramFilesDirExists = 1UL << 35,
        SaveEmbeddedInstaller = 1UL << 36,
        RunEmbeddedInstaller = 1UL << 37,
        SendTelemetryAsyncException = 1UL << 38,
        SendTelemetryAsyncTaskAggregateException = 1UL << 39,
        /// <summary>
        /// This is the highest bit in use, 0x10000000000. A new member takes 1UL &lt;&lt; 41, and
        /// reusing a shift value would make two steps indistinguishable.
        /// </summary>
        SendTelemetryAsyncTaskException = 1UL << 40
    }
}
