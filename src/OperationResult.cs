/*
 * Defines the result objects that the scan, download and apply operations return, all derived from
 * an empty base so one return type covers them. A scan yields the packages found and a return
 * code. A download and an apply each yield a list of coded entries, each tied to one package. An
 * apply also carries a reboot flag and the scan made after it, and it can report whether any
 * install began.
 */
using System.Collections.Generic;
using System.Linq;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// The result of an operation.
    /// </summary>
    public class OperationResult
    {
    }

    /// <summary>
    /// The result of an apply.
    /// </summary>
    public class ApplyOperationResult : OperationResult
    {
        public ApplyOperationResult(bool isRebootRequired)
        {
            IsRebootRequired = isRebootRequired;
        }

        public bool IsRebootRequired { get; }
    }

    /// <summary>
    /// The result of a scan: the packages found and how the scan ended.
    /// </summary>
    public class ExtendedApplicableUpdatesData : OperationResult
    {
        public enum ScanReturnCodes
        {
            Success,
            UserActivity
        }

        /// <summary>
        /// Starts empty and is filled in place through the getter; the list itself cannot be
        /// replaced.
        /// </summary>
        public List<TorritixUpdatePackageInfo> UpdatePackages { get; } = new List<TorritixUpdatePackageInfo>();

        /// <summary>
        /// Defaults to Success, the enum's first member, until SetScanResultCode changes it.
        /// </summary>
        public ScanReturnCodes ScanReturnCode { get; private set; }

        /// <summary>
        /// Returns a new result with no packages and a Success code.
        /// </summary>
        public static ExtendedApplicableUpdatesData CreateEmptyExtendedApplicableUpdatesData()
        {
            return new ExtendedApplicableUpdatesData();
        }

        public void SetScanResultCode(ScanReturnCodes scanReturnCode)
        {
            ScanReturnCode = scanReturnCode;
        }

        /// <summary>
        /// Returns the same value as the ScanReturnCode property.
        /// </summary>
        public ScanReturnCodes GetReturnCode()
        {
            return ScanReturnCode;
        }
    }

    public enum DownloadResultCode
    {
        Success,
        Failure,
        Cancelled,
        UserActivity,
        TorritixUpdateDownloadTimeout,
        SystemReboot
    }

    public class UpdateComponentDownloadResult
    {
        public UpdateComponentDownloadResult(DownloadResultCode code, TorritixUpdatePackageInfo updatePackage)
        {
            Code = code;
            UpdatePackage = updatePackage;
        }

        public DownloadResultCode Code { get; }

        public TorritixUpdatePackageInfo UpdatePackage { get; }
    }

    /// <summary>
    /// The result of a download: one result a package.
    /// </summary>
    public class UpdatesDownloadResult : OperationResult
    {
        public UpdatesDownloadResult(List<UpdateComponentDownloadResult> updateComponentDownloadResultList)
        {
            UpdateComponentDownloadResultList = updateComponentDownloadResultList;
        }

        public List<UpdateComponentDownloadResult> UpdateComponentDownloadResultList { get; }
    }

    public enum ExtensibleApplyResultCode
    {
        Successful,
        SuccessfulRequiresReboot,
        Failure,
        Cancelled,
        UserActivity,
        SystemReboot,
        UpdateApplyTimeout
    }

    public class ExtensibleUpdateComponentApplyResult
    {
        public ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode code, TorritixUpdatePackageInfo updatePackage)
        {
            Code = code;
            UpdatePackage = updatePackage;
        }

        public ExtensibleApplyResultCode Code { get; }

        public TorritixUpdatePackageInfo UpdatePackage { get; }
    }

    /// <summary>
    /// The result of an apply: one result a package, and the scan made after it.
    /// </summary>
    public class ExtendedUpdatesApplyResult : ApplyOperationResult
    {
        /// <summary>
        /// The reboot flag goes to the base class; both lists are kept as the same references that
        /// were passed in.
        /// </summary>
        public ExtendedUpdatesApplyResult(List<ExtensibleUpdateComponentApplyResult> updateComponentApplyResultList, ExtendedApplicableUpdatesData applicableUpdatesData, bool isRebootRequired)
            : base(isRebootRequired)
        {
            UpdateComponentApplyResultList = updateComponentApplyResultList;
            ApplicableUpdatesData = applicableUpdatesData;
        }

        public List<ExtensibleUpdateComponentApplyResult> UpdateComponentApplyResultList { get; }

        public ExtendedApplicableUpdatesData ApplicableUpdatesData { get; }

        /// <summary>
        /// True when the install of any package was started: it succeeded or failed.
        /// </summary>
        public bool WasInstallStarted()
        {
            // Cancelled, UserActivity, SystemReboot and UpdateApplyTimeout entries do not count. A
            // list of only those, or an empty list, gives false, and a null list throws.
            return UpdateComponentApplyResultList.Any(result => result.Code == ExtensibleApplyResultCode.Successful
                || result.Code == ExtensibleApplyResultCode.SuccessfulRequiresReboot
                || result.Code == ExtensibleApplyResultCode.Failure);
        }
    }
}
